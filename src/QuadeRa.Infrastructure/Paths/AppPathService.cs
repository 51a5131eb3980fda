/*
 * Picks one root folder for the application and derives fixed subfolders and a database file path
 * from it once, in the constructor. EnsureDirectories creates those folders, so it should run
 * before anything writes there.
 */
using QuadeRa.Application.Abstractions;

namespace QuadeRa.Infrastructure.Paths;

public sealed class AppPathService : IAppPathService
{
    private const string AppFolderName = "QuadeRa";

    public AppPathService(string? rootDirectory = null)
    {
        // An explicit argument wins, then the QUADERA_ROOT environment variable, then a QuadeRa
        // folder under local application data.
        RootDirectory = rootDirectory
                        ?? Environment.GetEnvironmentVariable("QUADERA_ROOT")
                        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppFolderName);

        DataDirectory = Path.Combine(RootDirectory, "Data");
        PdfDirectory = Path.Combine(RootDirectory, "Pdf");
        BackupDirectory = Path.Combine(RootDirectory, "Backups");
        LogsDirectory = Path.Combine(RootDirectory, "Logs");
        AssetsDirectory = Path.Combine(RootDirectory, "Assets");
        // The database file sits inside DataDirectory, so changing the root moves it too.
        DatabasePath = Path.Combine(DataDirectory, "branofen.db");
    }

    public string RootDirectory { get; }

    public string DataDirectory { get; }

    public string DatabasePath { get; }

    public string PdfDirectory { get; }

    public string BackupDirectory { get; }

    public string LogsDirectory { get; }

    public string AssetsDirectory { get; }

    public void EnsureDirectories()
    {
        // CreateDirectory skips folders that already exist and creates missing parents, so
        // repeated calls are harmless.
        Directory.CreateDirectory(RootDirectory);
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(PdfDirectory);
        Directory.CreateDirectory(BackupDirectory);
        Directory.CreateDirectory(LogsDirectory);
        Directory.CreateDirectory(AssetsDirectory);
    }
}
