/*
 * Appends diagnostic entries to a log file under local application data, one timestamped block per
 * call: either an exception with its inner chain, or an action with free-text details. Any failure
 * while logging is swallowed, and appends within the process are serialised by a shared lock.
 */
using System.Text;

namespace RenveDex;

internal static class WinUiRuntimeErrorLogger
{
    private static readonly object Sync = new();

    /// <summary>
    /// Recomputed on every access; the folder is created before each write if missing.
    /// </summary>
    public static string LogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "QuadeRa",
        "Logs",
        "WinUI-runtime-errors.log");

    public static void Log(Exception exception, string action)
    {
        try
        {
            var directory = Path.GetDirectoryName(LogPath);

            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var builder = new StringBuilder();
            // The "O" round-trip format keeps fractional seconds and the UTC offset in each entry.
            builder.AppendLine($"[{DateTimeOffset.Now:O}] {action}");
            AppendException(builder, exception, 0);
            builder.AppendLine();

            // Only the file write is locked; the text is built beforehand, so the lock is held
            // briefly.
            lock (Sync)
            {
                File.AppendAllText(LogPath, builder.ToString());
            }
        }
        catch
        {
            // Nie wolno, aby zapis logu sam powoduje awarię aplikacji.
        }
    }

    public static void LogInfo(string action, string details)

    {
        try
        {
            var directory = Path.GetDirectoryName(LogPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            lock (Sync)
            {
                File.AppendAllText(
                    LogPath,
                    $"[{DateTimeOffset.Now:O}] {action}{Environment.NewLine}{details}{Environment.NewLine}{Environment.NewLine}");
            }
        }
        catch
        {
            // Diagnostyka nie może przerwać pracy użytkownika.
        }
    }

    /// <summary>
    /// Walks the inner-exception chain recursively. The outer exception has no prefix, and nested
    /// ones are labelled "Inner exception 1", "Inner exception 2", and so on.
    /// </summary>
    private static void AppendException(StringBuilder builder, Exception exception, int level)
    {
        var prefix = level == 0 ? string.Empty : $"Inner exception {level} ";

        builder.AppendLine($"{prefix}type: {exception.GetType().FullName}");
        builder.AppendLine($"{prefix}message: {exception.Message}");
        builder.AppendLine($"{prefix}stack: {exception.StackTrace}");

        if (exception.InnerException is not null)
        {
            AppendException(builder, exception.InnerException, level + 1);
        }
    }
}
