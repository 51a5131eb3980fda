/*
 * Builds and restores zip backups of the application's SQLite database and assets folder. A backup
 * takes a live copy of the database through SQLite's backup API into a temporary file, then zips
 * it with the assets and a metadata entry. A restore checks the archive and the required tables,
 * takes a fresh backup of the current state, then swaps the validated copy in as the live database
 * and copies the assets back. Connection pools are cleared around every file operation, so pooled
 * handles don't keep database files open.
 */
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using QuadeRa.Application.Abstractions;
using QuadeRa.Application.Backup;

namespace QuadeRa.Infrastructure.Backup;

public sealed class BackupService : IBackupService
{
    private readonly IAppPathService _paths;
    public BackupService(IAppPathService paths) => _paths = paths;
    public string BackupDirectory => _paths.BackupDirectory;
    public async Task<BackupInfo> CreateBackupAsync(CancellationToken cancellationToken = default)
    {
        _paths.EnsureDirectories();
        var timestamp = DateTimeOffset.Now;
        var suffix = Guid.NewGuid().ToString("N")[..8];
        // The millisecond timestamp plus eight hex characters from a new GUID keeps two backups
        // made in the same millisecond from sharing a name.
        var filePath = Path.Combine(_paths.BackupDirectory, $"branofen-backup-{timestamp:yyyyMMdd-HHmmss-fff}-{suffix}.zip");
        var tempDb = Path.Combine(_paths.BackupDirectory, $"db-copy-{Guid.NewGuid():N}.sqlite");
        try
        {
            await CopySqliteAsync(tempDb, cancellationToken);
            // Pooled connections from the copy step would otherwise keep the temporary database
            // open while it is zipped and later deleted.
            SqliteConnection.ClearAllPools();
            using (var archive = ZipFile.Open(filePath, ZipArchiveMode.Create))
            {
                archive.CreateEntryFromFile(tempDb, "Data/branofen.db", CompressionLevel.Optimal);
                if (Directory.Exists(_paths.AssetsDirectory)) AddDirectory(archive, _paths.AssetsDirectory, "Assets");
                var meta = archive.CreateEntry("metadata.txt", CompressionLevel.Optimal);
                // These writers are disposed at the end of the block, before the archive itself,
                // so the metadata is flushed into its entry before the zip is finalised.
                await using var s = meta.Open();
                await using var w = new StreamWriter(s);
                await w.WriteLineAsync($"CreatedAt={timestamp:O}");
                await w.WriteLineAsync("Format=SydaZa.Invoice.Backup.v1");
            }
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            if (File.Exists(tempDb)) File.Delete(tempDb);
        }
        return new BackupInfo(filePath, timestamp, new FileInfo(filePath).Length);
    }
    public Task<IReadOnlyList<BackupInfo>> GetBackupsAsync(CancellationToken cancellationToken = default)
    {
        _paths.EnsureDirectories();
        // Lists every zip in the folder, newest first by UTC creation time, even archives this
        // service did not create.
        return Task.FromResult<IReadOnlyList<BackupInfo>>(Directory.GetFiles(_paths.BackupDirectory, "*.zip")
            .Select(x => new FileInfo(x))
            .OrderByDescending(x => x.CreationTimeUtc)
            .Select(x => new BackupInfo(x.FullName, x.CreationTime, x.Length)).ToList());
    }
    public async Task RestoreAsync(string backupPath, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(backupPath)) throw new FileNotFoundException("Nie znaleziono kopii bezpieczeństwa.", backupPath);
        // Checks that the database entry exists before anything is extracted, so a wrong file
        // fails early.
        ValidateBackupArchive(backupPath);
        var temp = Path.Combine(_paths.BackupDirectory, $"restore-{Guid.NewGuid():N}");
        Directory.CreateDirectory(temp);
        try
        {
            ZipFile.ExtractToDirectory(backupPath, temp);
            var db = Path.Combine(temp, "Data", "branofen.db");
            if (!File.Exists(db)) throw new InvalidOperationException("Kopia nie zawiera bazy danych.");
            await ValidateSqliteBackupAsync(db, cancellationToken);
            // Saves the current state first, so a restore can itself be undone from the backup
            // list.
            await CreateBackupAsync(cancellationToken);
            Directory.CreateDirectory(_paths.DataDirectory);
            // The candidate is staged inside the data folder so that File.Replace works on files
            // in the same folder. Its GUID name means the non-overwriting copy cannot collide.
            var restoreCandidate = Path.Combine(_paths.DataDirectory, $"restore-candidate-{Guid.NewGuid():N}.db");
            File.Copy(db, restoreCandidate, false);
            // Checked again after the copy so that a truncated copy is never swapped in.
            await ValidateSqliteBackupAsync(restoreCandidate, cancellationToken);
            SqliteConnection.ClearAllPools();
            ReplaceDatabase(restoreCandidate);
            var assets = Path.Combine(temp, "Assets");
            // Backed-up asset files overwrite same-named files, and assets missing from the backup
            // stay in place.
            if (Directory.Exists(assets)) CopyDirectory(assets, _paths.AssetsDirectory);
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
        }
    }

    private static void ValidateBackupArchive(string backupPath)
    {
        try
        {
            using var archive = ZipFile.OpenRead(backupPath);
            if (archive.GetEntry("Data/branofen.db") is null) throw new InvalidOperationException("Kopia nie zawiera bazy danych.");
        }
        catch (InvalidDataException ex)
        {
            // A corrupt or non-zip file raises InvalidDataException, which is turned into the same
            // exception type as a missing database entry.
            throw new InvalidOperationException("Plik kopii bezpieczeństwa jest uszkodzony albo nie jest archiwum ZIP.", ex);
        }
    }

    private static async Task ValidateSqliteBackupAsync(string dbPath, CancellationToken cancellationToken)
    {
        // Read-only mode lets validation run without changing the file being checked.
        await using var connection = new SqliteConnection($"Data Source={dbPath};Mode=ReadOnly");
        await connection.OpenAsync(cancellationToken);
        foreach (var table in new[] { "Invoices", "InvoiceItems", "Customers", "CompanyProfiles", "PaymentAccounts" })
        {
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $name";
            command.Parameters.AddWithValue("$name", table);
            // The count is zero when the table is missing, so one absent table rejects the whole
            // backup.
            if (Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken)) <= 0)
                throw new InvalidOperationException($"Kopia nie zawiera wymaganej tabeli: {table}.");
        }
    }

    private void ReplaceDatabase(string restoreCandidate)
    {
        // Only kept when a live database exists. The time has second precision, so two restores in
        // the same second would share this name.
        var preRestoreSnapshot = Path.Combine(_paths.DataDirectory, $"pre-replace-current-{DateTimeOffset.Now:yyyyMMdd-HHmmss}.db");
        if (File.Exists(_paths.DatabasePath))
        {
            // Swaps in the candidate and keeps the old database under the snapshot name. Either
            // branch uses up the candidate file.
            File.Replace(restoreCandidate, _paths.DatabasePath, preRestoreSnapshot, true);
        }
        else
        {
            File.Move(restoreCandidate, _paths.DatabasePath);
        }
    }
    private async Task CopySqliteAsync(string targetPath, CancellationToken cancellationToken)
    {
        await using var source = new SqliteConnection($"Data Source={_paths.DatabasePath}");
        await source.OpenAsync(cancellationToken);
        await using var target = new SqliteConnection($"Data Source={targetPath}");
        await target.OpenAsync(cancellationToken);
        // SQLite's online backup copies a consistent snapshot even while the app has the database
        // open, which a plain file copy can't do safely.
        source.BackupDatabase(target);
    }
    private static void AddDirectory(ZipArchive archive, string source, string entryRoot)
    {
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            // Zip entry names use forward slashes, so for example img\logo.png under the assets
            // folder becomes Assets/img/logo.png.
            var relative = Path.GetRelativePath(source, file).Replace('\\', '/');
            archive.CreateEntryFromFile(file, entryRoot + "/" + relative, CompressionLevel.Optimal);
        }
    }
    private static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        // Creating every subdirectory first keeps empty folders and gives each file copy an
        // existing target folder.
        foreach (var dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories)) Directory.CreateDirectory(Path.Combine(target, Path.GetRelativePath(source, dir)));
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories)) File.Copy(file, Path.Combine(target, Path.GetRelativePath(source, file)), true);
    }
}
