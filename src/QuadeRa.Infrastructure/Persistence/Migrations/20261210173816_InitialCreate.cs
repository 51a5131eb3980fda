/*
 * Creates the first SQLite schema: one table per entity, the owned invoice snapshots flattened
 * into Invoices columns, a cascading foreign key from InvoiceItems to Invoices, and the lookup and
 * uniqueness indexes. Column types follow SQLite storage classes. Guid, decimal, DateOnly,
 * DateTimeOffset and enum values are TEXT, and bool and int are INTEGER. Down drops every table,
 * removing InvoiceItems before Invoices so the foreign key never points at a missing table.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace QuadeRa.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Key and Value have no declared length. Key's uniqueness comes from
            // IX_AppSettings_Key, created later in Up, so a duplicate key fails on insert and not
            // at table creation.
            migrationBuilder.CreateTable(
                name: "AppSettings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Key = table.Column<string>(type: "TEXT", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Every table keys on a Guid Id stored as TEXT with no database default. EF
                    // generates Guid key values on the client when an entity is added.
                    table.PrimaryKey("PK_AppSettings", x => x.Id);
                });

            // The declared lengths (Name 300, Address 500, PostalCode 32, City 160, CountryCode 2,
            // Email 254, LogoPath 1000) are model metadata that SQLite does not enforce, so longer
            // text is stored as is. VatStatus and LogoAlignment hold enum member names, and
            // LogoWidth is a nullable INTEGER, so no width is a valid state.
            migrationBuilder.CreateTable(
                name: "CompanyProfiles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    Address = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    PostalCode = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    City = table.Column<string>(type: "TEXT", maxLength: 160, nullable: true),
                    CountryCode = table.Column<string>(type: "TEXT", maxLength: 2, nullable: false),
                    Phone = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                    Email = table.Column<string>(type: "TEXT", maxLength: 254, nullable: true),
                    Website = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    RegistrationNumber = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                    TaxIdentifier = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                    VatStatus = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    LogoPath = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    LogoWidth = table.Column<int>(type: "INTEGER", nullable: true),
                    LogoAlignment = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CompanyProfiles", x => x.Id);
                });

            // CustomerId and PaymentMethodId are plain TEXT columns with no foreign key, so
            // deleting a customer or payment method leaves its payments in place. Amount is a
            // decimal held as TEXT, CurrencyCode has no length limit, and Status holds a
            // PaymentRecordStatus member name. CancelledAtUtc is nullable, with null standing for
            // a payment with no cancellation time.
            migrationBuilder.CreateTable(
                name: "CustomerPayments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CustomerId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    CurrencyCode = table.Column<string>(type: "TEXT", nullable: false),
                    PaymentMethodId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ProjectOrService = table.Column<string>(type: "TEXT", nullable: true),
                    Note = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    CancelledAtUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CustomerPayments", x => x.Id);
                });

            // IsActive is an INTEGER holding 0 or 1. Name, TaxIdentifier, RegistrationNumber and
            // IsActive get non-unique indexes below, so two customers may share a tax id or name.
            // PrivateNote has no length limit, unlike the address and contact columns.
            migrationBuilder.CreateTable(
                name: "Customers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Type = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    Address = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    PostalCode = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    City = table.Column<string>(type: "TEXT", maxLength: 160, nullable: true),
                    CountryCode = table.Column<string>(type: "TEXT", maxLength: 2, nullable: false),
                    Phone = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                    Email = table.Column<string>(type: "TEXT", maxLength: 254, nullable: true),
                    TaxIdentifier = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                    RegistrationNumber = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                    PrivateNote = table.Column<string>(type: "TEXT", nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastUsedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Customers", x => x.Id);
                });

            // Only the key and timestamps, matching the field-less FooterTemplate entity;
            // Invoices.FooterTemplateId refers to it without a foreign key.
            migrationBuilder.CreateTable(
                name: "FooterTemplates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FooterTemplates", x => x.Id);
                });

            // Both owned snapshots become nullable prefixed columns (CustomerSnapshot_*,
            // SellerSnapshot_*), so an invoice row may have no snapshot, e.g. a draft before Issue
            // fills the seller one. CustomerId, PaymentMethodId, PaymentAccountId,
            // FooterTemplateId and OriginalInvoiceId carry no foreign keys, so the rows they name
            // can be deleted without touching invoices. The correction fields are all nullable for
            // ordinary invoices, and PrintFooter and IsArchived are 0/1 INTEGER columns.
            migrationBuilder.CreateTable(
                name: "Invoices",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    InvoiceNumber = table.Column<string>(type: "TEXT", nullable: false),
                    DocumentType = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    PaymentStatus = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    Language = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    IssueDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    ServiceDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    PaymentDueDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    CurrencyCode = table.Column<string>(type: "TEXT", nullable: false),
                    CustomerId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CustomerSnapshot_CustomerId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CustomerSnapshot_Type = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    CustomerSnapshot_Name = table.Column<string>(type: "TEXT", nullable: true),
                    CustomerSnapshot_Address = table.Column<string>(type: "TEXT", nullable: true),
                    CustomerSnapshot_PostalCode = table.Column<string>(type: "TEXT", nullable: true),
                    CustomerSnapshot_City = table.Column<string>(type: "TEXT", nullable: true),
                    CustomerSnapshot_CountryCode = table.Column<string>(type: "TEXT", nullable: true),
                    CustomerSnapshot_TaxIdentifier = table.Column<string>(type: "TEXT", nullable: true),
                    CustomerSnapshot_RegistrationNumber = table.Column<string>(type: "TEXT", nullable: true),
                    SellerSnapshot_Name = table.Column<string>(type: "TEXT", nullable: true),
                    SellerSnapshot_Address = table.Column<string>(type: "TEXT", nullable: true),
                    SellerSnapshot_PostalCode = table.Column<string>(type: "TEXT", nullable: true),
                    SellerSnapshot_City = table.Column<string>(type: "TEXT", nullable: true),
                    SellerSnapshot_CountryCode = table.Column<string>(type: "TEXT", nullable: true),
                    SellerSnapshot_Phone = table.Column<string>(type: "TEXT", nullable: true),
                    SellerSnapshot_Email = table.Column<string>(type: "TEXT", nullable: true),
                    SellerSnapshot_Website = table.Column<string>(type: "TEXT", nullable: true),
                    SellerSnapshot_RegistrationNumber = table.Column<string>(type: "TEXT", nullable: true),
                    SellerSnapshot_TaxIdentifier = table.Column<string>(type: "TEXT", nullable: true),
                    SellerSnapshot_VatStatus = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    PaymentMethodId = table.Column<Guid>(type: "TEXT", nullable: true),
                    PaymentAccountId = table.Column<Guid>(type: "TEXT", nullable: true),
                    PaymentMethodSnapshot = table.Column<string>(type: "TEXT", nullable: true),
                    PaymentAccountSnapshot = table.Column<string>(type: "TEXT", nullable: true),
                    PrintedNotes = table.Column<string>(type: "TEXT", nullable: true),
                    PrivateNote = table.Column<string>(type: "TEXT", nullable: true),
                    PrintFooter = table.Column<bool>(type: "INTEGER", nullable: false),
                    FooterTemplateId = table.Column<Guid>(type: "TEXT", nullable: true),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false),
                    IssuedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    OriginalInvoiceId = table.Column<Guid>(type: "TEXT", nullable: true),
                    OriginalInvoiceNumber = table.Column<string>(type: "TEXT", nullable: true),
                    OriginalIssueDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    OriginalKsefNumber = table.Column<string>(type: "TEXT", nullable: true),
                    CorrectionReason = table.Column<string>(type: "TEXT", nullable: true),
                    CorrectionCreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Issued-number uniqueness is not part of the table; it comes from the
                    // filtered index created later in Up.
                    table.PrimaryKey("PK_Invoices", x => x.Id);
                });

            // LastNumber is a non-null INTEGER, while Year and Month are nullable, so a continuous
            // sequence can exist without a period. DocumentType and Mode hold enum member names,
            // and DocumentType becomes unique through IX_InvoiceSequences_DocumentType below.
            migrationBuilder.CreateTable(
                name: "InvoiceSequences",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    DocumentType = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    Prefix = table.Column<string>(type: "TEXT", nullable: true),
                    Format = table.Column<string>(type: "TEXT", nullable: true),
                    Mode = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    LastNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    Year = table.Column<int>(type: "INTEGER", nullable: true),
                    Month = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InvoiceSequences", x => x.Id);
                });

            // Iban and NormalizedIban are separate columns with no index or uniqueness, so the
            // same account can be stored twice. IsDefault is a plain 0/1 flag, and the schema does
            // not limit defaults to one row. Type holds a PaymentAccountType member name.
            migrationBuilder.CreateTable(
                name: "PaymentAccounts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Type = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    Label = table.Column<string>(type: "TEXT", nullable: false),
                    BankName = table.Column<string>(type: "TEXT", nullable: true),
                    Iban = table.Column<string>(type: "TEXT", nullable: true),
                    NormalizedIban = table.Column<string>(type: "TEXT", nullable: true),
                    Bic = table.Column<string>(type: "TEXT", nullable: true),
                    CurrencyCode = table.Column<string>(type: "TEXT", nullable: false),
                    PhoneNumber = table.Column<string>(type: "TEXT", nullable: true),
                    AccountEmail = table.Column<string>(type: "TEXT", nullable: true),
                    IsDefault = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PaymentAccounts", x => x.Id);
                });

            // CustomerPaymentId and InvoiceId are indexed below but carry no foreign keys, so the
            // schema does not cascade deletes of payments or invoices to their allocations.
            // AppliedAmount is a decimal as TEXT, and CommittedAt stays null while State is Draft
            // under the domain's Commit.
            migrationBuilder.CreateTable(
                name: "PaymentAllocations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CustomerPaymentId = table.Column<Guid>(type: "TEXT", nullable: false),
                    InvoiceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AppliedAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    State = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    CommittedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PaymentAllocations", x => x.Id);
                });

            // SortOrder is an INTEGER with no uniqueness, so equal positions are allowed, and
            // IsDefault has no single-row constraint.
            migrationBuilder.CreateTable(
                name: "PaymentMethods",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Type = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsDefault = table.Column<bool>(type: "INTEGER", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PaymentMethods", x => x.Id);
                });

            // VatRate is free TEXT rather than a number, and DefaultUnitPrice is a decimal held as
            // TEXT. DefaultUnit and DefaultCurrencyCode are non-null, matching the "szt." and
            // "PLN" defaults on the entity.
            migrationBuilder.CreateTable(
                name: "ProductServices",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    DefaultUnit = table.Column<string>(type: "TEXT", nullable: false),
                    DefaultUnitPrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    DefaultCurrencyCode = table.Column<string>(type: "TEXT", nullable: false),
                    VatRate = table.Column<string>(type: "TEXT", nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastUsedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProductServices", x => x.Id);
                });

            // Created after Invoices because its foreign key refers to that table. LineTotal is
            // stored alongside Quantity and UnitPrice, so the saved value is whatever Recalculate
            // last produced.
            migrationBuilder.CreateTable(
                name: "InvoiceItems",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    InvoiceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LineNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    ProductServiceId = table.Column<Guid>(type: "TEXT", nullable: true),
                    NameSnapshot = table.Column<string>(type: "TEXT", nullable: false),
                    DescriptionSnapshot = table.Column<string>(type: "TEXT", nullable: true),
                    UnitSnapshot = table.Column<string>(type: "TEXT", nullable: false),
                    Quantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    UnitPrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    LineTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InvoiceItems", x => x.Id);
                    // Deleting an invoice row deletes its item rows in the database, matching the
                    // Cascade set in InvoiceConfiguration.
                    table.ForeignKey(
                        name: "FK_InvoiceItems_Invoices_InvoiceId",
                        column: x => x.InvoiceId,
                        principalTable: "Invoices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Unique: inserting a second setting with an existing Key fails.
            migrationBuilder.CreateIndex(
                name: "IX_AppSettings_Key",
                table: "AppSettings",
                column: "Key",
                unique: true);

            // The four Customers indexes are non-unique and serve filtering and lookups by active
            // flag, name and identifiers.
            migrationBuilder.CreateIndex(
                name: "IX_Customers_IsActive",
                table: "Customers",
                column: "IsActive");

            migrationBuilder.CreateIndex(
                name: "IX_Customers_Name",
                table: "Customers",
                column: "Name");

            migrationBuilder.CreateIndex(
                name: "IX_Customers_RegistrationNumber",
                table: "Customers",
                column: "RegistrationNumber");

            migrationBuilder.CreateIndex(
                name: "IX_Customers_TaxIdentifier",
                table: "Customers",
                column: "TaxIdentifier");

            // Supports loading an invoice's lines by InvoiceId; non-unique, as one invoice has
            // many lines.
            migrationBuilder.CreateIndex(
                name: "IX_InvoiceItems_InvoiceId",
                table: "InvoiceItems",
                column: "InvoiceId");

            // A partial index that checks only rows whose Status text is 'Issued', which relies on
            // InvoiceStatus being stored by name. Drafts may repeat a number.
            migrationBuilder.CreateIndex(
                name: "IX_Invoices_InvoiceNumber_Status_Issued",
                table: "Invoices",
                columns: new[] { "InvoiceNumber", "Status" },
                unique: true,
                filter: "\"Status\" = 'Issued'");

            // Unique: one sequence row per document type name.
            migrationBuilder.CreateIndex(
                name: "IX_InvoiceSequences_DocumentType",
                table: "InvoiceSequences",
                column: "DocumentType",
                unique: true);

            // Non-unique, for finding every allocation of one payment.
            migrationBuilder.CreateIndex(
                name: "IX_PaymentAllocations_CustomerPaymentId",
                table: "PaymentAllocations",
                column: "CustomerPaymentId");

            // Non-unique composite for filtering by payment, invoice and state at once.
            migrationBuilder.CreateIndex(
                name: "IX_PaymentAllocations_CustomerPaymentId_InvoiceId_State",
                table: "PaymentAllocations",
                columns: new[] { "CustomerPaymentId", "InvoiceId", "State" });

            // Non-unique, for finding every allocation applied to one invoice.
            migrationBuilder.CreateIndex(
                name: "IX_PaymentAllocations_InvoiceId",
                table: "PaymentAllocations",
                column: "InvoiceId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // SQLite removes a table's indexes along with the table, so Down has no separate index
            // drops.
            migrationBuilder.DropTable(
                name: "AppSettings");

            migrationBuilder.DropTable(
                name: "CompanyProfiles");

            migrationBuilder.DropTable(
                name: "CustomerPayments");

            migrationBuilder.DropTable(
                name: "Customers");

            migrationBuilder.DropTable(
                name: "FooterTemplates");

            // Dropped before Invoices, whose rows its foreign key references.
            migrationBuilder.DropTable(
                name: "InvoiceItems");

            migrationBuilder.DropTable(
                name: "InvoiceSequences");

            migrationBuilder.DropTable(
                name: "PaymentAccounts");

            migrationBuilder.DropTable(
                name: "PaymentAllocations");

            migrationBuilder.DropTable(
                name: "PaymentMethods");

            migrationBuilder.DropTable(
                name: "ProductServices");

            // Dropped last, once no remaining table refers to it.
            migrationBuilder.DropTable(
                name: "Invoices");
        }
    }
}
