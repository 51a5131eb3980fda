/*
 * Brings the SQLite database up to the expected schema at startup. InitializeAsync ensures the app
 * directories, applies EF Core migrations, then runs repairs: it adds missing Invoices columns,
 * backfills payment account snapshots, creates an issued-invoice index and rebuilds the
 * PaymentAllocations table if it is absent. Each repair checks the live schema, filters on blank
 * values or uses IF NOT EXISTS, so repeating it adds nothing that already exists.
 */
using QuadeRa.Application.Abstractions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace QuadeRa.Infrastructure.Persistence;

public sealed class DatabaseInitializer(
    InvoiceDbContext dbContext,
    IAppPathService appPathService,
    ILogger<DatabaseInitializer> logger) : IDatabaseInitializer
{
    /// <summary>
    /// Directories are ensured before the database is touched. The repairs follow MigrateAsync so
    /// they see the migrated schema and only fill the gaps it left.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        appPathService.EnsureDirectories();
        logger.LogInformation("Applying database migrations.");
        await dbContext.Database.MigrateAsync(cancellationToken);
        await EnsureInvoiceColumnsAsync(cancellationToken);
        await EnsurePaymentAllocationsTableAsync(cancellationToken);
    }

    private async Task EnsureInvoiceColumnsAsync(CancellationToken cancellationToken)
    {
        var invoiceColumns = await dbContext.Database
            .SqlQueryRaw<string>("SELECT name AS Value FROM pragma_table_info('Invoices')")
            .ToListAsync(cancellationToken);

        // Matching ignores case, as SQLite column names do. Existing rows get the default
        // 'Polish', which lets a NOT NULL column be added to a table that already has rows.
        if (!invoiceColumns.Any(x => string.Equals(x, "Language", StringComparison.OrdinalIgnoreCase)))
        {
            logger.LogWarning("Repairing missing column Language in Invoices.");
            await dbContext.Database.ExecuteSqlRawAsync(
                "ALTER TABLE \"Invoices\" ADD COLUMN \"Language\" TEXT NOT NULL DEFAULT 'Polish';",
                cancellationToken);
        }

        if (!invoiceColumns.Any(x => string.Equals(x, "PaymentMethodSnapshot", StringComparison.OrdinalIgnoreCase)))
        {
            logger.LogWarning("Repairing missing column PaymentMethodSnapshot in Invoices.");
            await dbContext.Database.ExecuteSqlRawAsync(
                "ALTER TABLE \"Invoices\" ADD COLUMN \"PaymentMethodSnapshot\" TEXT NULL;",
                cancellationToken);
        }

        if (!invoiceColumns.Any(x => string.Equals(x, "PaymentAccountSnapshot", StringComparison.OrdinalIgnoreCase)))
        {
            logger.LogWarning("Repairing missing column PaymentAccountSnapshot in Invoices.");
            await dbContext.Database.ExecuteSqlRawAsync(
                "ALTER TABLE \"Invoices\" ADD COLUMN \"PaymentAccountSnapshot\" TEXT NULL;",
                cancellationToken);
        }

        // SQLite has no boolean type, so IsArchived is an integer and every existing row starts at
        // 0.
        if (!invoiceColumns.Any(x => string.Equals(x, "IsArchived", StringComparison.OrdinalIgnoreCase)))
        {
            logger.LogWarning("Repairing missing column IsArchived in Invoices.");
            await dbContext.Database.ExecuteSqlRawAsync(
                "ALTER TABLE \"Invoices\" ADD COLUMN \"IsArchived\" INTEGER NOT NULL DEFAULT 0;",
                cancellationToken);
        }

        // OriginalInvoiceId stands for the whole group of six correction columns. If it exists,
        // none of the six are added; if it is missing, all six are added in turn.
        if (!invoiceColumns.Any(x => string.Equals(x, "OriginalInvoiceId", StringComparison.OrdinalIgnoreCase)))
        {
            logger.LogWarning("Repairing missing correction columns in Invoices.");
            await dbContext.Database.ExecuteSqlRawAsync(
                "ALTER TABLE \"Invoices\" ADD COLUMN \"OriginalInvoiceId\" TEXT NULL;",
                cancellationToken);
            await dbContext.Database.ExecuteSqlRawAsync(
                "ALTER TABLE \"Invoices\" ADD COLUMN \"OriginalInvoiceNumber\" TEXT NULL;",
                cancellationToken);
            await dbContext.Database.ExecuteSqlRawAsync(
                "ALTER TABLE \"Invoices\" ADD COLUMN \"OriginalIssueDate\" TEXT NULL;",
                cancellationToken);
            await dbContext.Database.ExecuteSqlRawAsync(
                "ALTER TABLE \"Invoices\" ADD COLUMN \"OriginalKsefNumber\" TEXT NULL;",
                cancellationToken);
            await dbContext.Database.ExecuteSqlRawAsync(
                "ALTER TABLE \"Invoices\" ADD COLUMN \"CorrectionReason\" TEXT NULL;",
                cancellationToken);
            await dbContext.Database.ExecuteSqlRawAsync(
                "ALTER TABLE \"Invoices\" ADD COLUMN \"CorrectionCreatedAt\" TEXT NULL;",
                cancellationToken);
        }

        // Backfills PaymentAccountSnapshot for issued invoices that reference an account but have
        // a null or blank snapshot. It builds the form 'Label: detail (Currency)', where the
        // detail is the Iban, PhoneNumber or AccountEmail depending on the account Type. For a
        // Blik account labelled Main with phone 123 and currency EUR, the result is 'Main: 123
        // (EUR)'. If the account row is missing, the fallbacks 'Rachunek' and 'PLN' give 'Rachunek
        // (PLN)'. This must run after the column repair above.
        await dbContext.Database.ExecuteSqlRawAsync("""
            UPDATE "Invoices"
            SET "PaymentAccountSnapshot" =
                COALESCE((SELECT "Label" FROM "PaymentAccounts" WHERE "PaymentAccounts"."Id" = "Invoices"."PaymentAccountId"), 'Rachunek') ||
                CASE
                    WHEN (SELECT "Type" FROM "PaymentAccounts" WHERE "PaymentAccounts"."Id" = "Invoices"."PaymentAccountId") = 'Bank'
                        THEN ': ' || COALESCE((SELECT "Iban" FROM "PaymentAccounts" WHERE "PaymentAccounts"."Id" = "Invoices"."PaymentAccountId"), '')
                    WHEN (SELECT "Type" FROM "PaymentAccounts" WHERE "PaymentAccounts"."Id" = "Invoices"."PaymentAccountId") = 'Blik'
                        THEN ': ' || COALESCE((SELECT "PhoneNumber" FROM "PaymentAccounts" WHERE "PaymentAccounts"."Id" = "Invoices"."PaymentAccountId"), '')
                    WHEN (SELECT "Type" FROM "PaymentAccounts" WHERE "PaymentAccounts"."Id" = "Invoices"."PaymentAccountId") = 'PayPal'
                        THEN ': ' || COALESCE((SELECT "AccountEmail" FROM "PaymentAccounts" WHERE "PaymentAccounts"."Id" = "Invoices"."PaymentAccountId"), '')
                    ELSE ''
                END ||
                ' (' || COALESCE((SELECT "CurrencyCode" FROM "PaymentAccounts" WHERE "PaymentAccounts"."Id" = "Invoices"."PaymentAccountId"), 'PLN') || ')'
            WHERE "Status" = 'Issued'
              AND "PaymentAccountId" IS NOT NULL
              AND ("PaymentAccountSnapshot" IS NULL OR TRIM("PaymentAccountSnapshot") = '');
            """, cancellationToken);

        // A partial index on InvoiceNumber and Status that covers only issued rows. It is not
        // unique, so it speeds up lookups but does not reject duplicate numbers.
        await dbContext.Database.ExecuteSqlRawAsync("""
            CREATE INDEX IF NOT EXISTS "IX_Invoices_InvoiceNumber_Status_Issued"
            ON "Invoices" ("InvoiceNumber", "Status")
            WHERE Status = 'Issued';
            """, cancellationToken);
    }

    /// <summary>
    /// Counts the sqlite_master entries named PaymentAllocations. A count above zero means
    /// migrations already created the table, and the method returns without creating anything, the
    /// indexes included.
    /// </summary>
    private async Task EnsurePaymentAllocationsTableAsync(CancellationToken cancellationToken)
    {
        var allocationsTableExists = await dbContext.Database
            .SqlQueryRaw<int>("SELECT COUNT(*) AS Value FROM sqlite_master WHERE type = 'table' AND name = 'PaymentAllocations'")
            .SingleAsync(cancellationToken);

        if (allocationsTableExists > 0)
        {
            return;
        }

        logger.LogWarning("Repairing missing PaymentAllocations table after migrations.");

        // The table and its three indexes are built here only when the table is absent.
        // AppliedAmount and the timestamps are stored as TEXT, and no foreign keys are declared.
        await dbContext.Database.ExecuteSqlRawAsync("""
            CREATE TABLE IF NOT EXISTS "PaymentAllocations" (
                "Id" TEXT NOT NULL CONSTRAINT "PK_PaymentAllocations" PRIMARY KEY,
                "CustomerPaymentId" TEXT NOT NULL,
                "InvoiceId" TEXT NOT NULL,
                "AppliedAmount" TEXT NOT NULL,
                "State" TEXT NOT NULL,
                "CommittedAt" TEXT NULL,
                "CreatedAt" TEXT NOT NULL,
                "UpdatedAt" TEXT NOT NULL
            );
            """, cancellationToken);

        await dbContext.Database.ExecuteSqlRawAsync("""
            CREATE INDEX IF NOT EXISTS "IX_PaymentAllocations_CustomerPaymentId"
            ON "PaymentAllocations" ("CustomerPaymentId");
            """, cancellationToken);

        await dbContext.Database.ExecuteSqlRawAsync("""
            CREATE INDEX IF NOT EXISTS "IX_PaymentAllocations_InvoiceId"
            ON "PaymentAllocations" ("InvoiceId");
            """, cancellationToken);

        await dbContext.Database.ExecuteSqlRawAsync("""
            CREATE INDEX IF NOT EXISTS "IX_PaymentAllocations_CustomerPaymentId_InvoiceId_State"
            ON "PaymentAllocations" ("CustomerPaymentId", "InvoiceId", "State");
            """, cancellationToken);
    }
}
