/*
 * Describes one backup file by its path, creation time and size in bytes.
 */
namespace QuadeRa.Application.Backup;

public sealed record BackupInfo(string FilePath, DateTimeOffset CreatedAt, long SizeBytes);
