/*
 * Contract that exposes the application's storage locations as path strings, plus a call that
 * creates the directories.
 */
namespace QuadeRa.Application.Abstractions;

public interface IAppPathService
{
    string RootDirectory { get; }

    string DataDirectory { get; }

    string DatabasePath { get; }

    string PdfDirectory { get; }

    string BackupDirectory { get; }

    string LogsDirectory { get; }

    string AssetsDirectory { get; }

    void EnsureDirectories();
}
