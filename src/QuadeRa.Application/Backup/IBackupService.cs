/*
 * Contract for creating, listing and restoring backups; the backups it creates and lists are
 * described by BackupInfo, and restore takes a file path.
 */
namespace QuadeRa.Application.Backup;

public interface IBackupService
{
    string BackupDirectory { get; }

    Task<BackupInfo> CreateBackupAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<BackupInfo>> GetBackupsAsync(CancellationToken cancellationToken = default);

    Task RestoreAsync(string backupPath, CancellationToken cancellationToken = default);
}
