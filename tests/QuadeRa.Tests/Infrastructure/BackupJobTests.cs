/*
 * An end-to-end test on a started test application. It backs up the database and asset files, then
 * changes both. It restores the backup and checks that the earlier state is back. Finally it
 * passes restore a file that is not a real archive and expects a refusal.
 */
using System.IO.Compression;
using QuadeRa.Application.Backup;
using QuadeRa.Application.Customers;

namespace QuadeRa.Tests.Infrastructure;

public sealed class BackupJobTests
{
    [Fact]
    public async Task Backup_zips_database_and_assets_is_listed_and_restored_and_a_foreign_file_is_refused()
    {
        using var app = await TestApp.StartAsync();
        var kept = await app.CustomerAsync("Przed kopią");
        File.WriteAllText(Path.Combine(app.Root, "Assets", "logo.png"), "logo");

        var backup = await app.RunAsync<IBackupService, BackupInfo>(x => x.CreateBackupAsync());
        // Entries are sorted before comparing, so the test does not depend on the order in which
        // the archive stores them. The database, the asset and a metadata file must all be
        // present.
        using (var zip = ZipFile.OpenRead(backup.FilePath))
            Assert.Equal(["Assets/logo.png", "Data/branofen.db", "metadata.txt"], zip.Entries.Select(x => x.FullName).Order());
        Assert.Equal(backup.FilePath, Assert.Single(await app.RunAsync<IBackupService, IReadOnlyList<BackupInfo>>(x => x.GetBackupsAsync())).FilePath);

        // Changes made after the backup, which the restore must undo: a new customer and a deleted
        // logo.
        await app.CustomerAsync("Po kopii", "5260250274");
        File.Delete(Path.Combine(app.Root, "Assets", "logo.png"));
        await app.RunAsync<IBackupService>(x => x.RestoreAsync(backup.FilePath));

        var names = (await app.RunAsync<ICustomerService, IReadOnlyList<CustomerListItem>>(x => x.SearchAsync(new CustomerSearchOptions()))).Select(x => x.Name);
        Assert.Equal([kept.Name], names);
        Assert.True(File.Exists(Path.Combine(app.Root, "Assets", "logo.png")));

        var notBackup = Path.Combine(app.Root, "notatki.zip");
        File.WriteAllText(notBackup, "to nie jest kopia");
        // The file ends in .zip but holds plain text, so restore must inspect the content and fail
        // with this message.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => app.RunAsync<IBackupService>(x => x.RestoreAsync(notBackup)));
        Assert.Equal("Plik kopii bezpieczeństwa jest uszkodzony albo nie jest archiwum ZIP.", refused.Message);
    }
}
