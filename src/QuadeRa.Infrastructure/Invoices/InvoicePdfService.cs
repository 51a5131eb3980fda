/*
 * Renders invoice PDFs with QuestPDF from the seller, customer and item snapshots stored on the
 * invoice, combined with the company profile, the footer and accent settings and a payment
 * summary. GenerateAsync loads the invoice. For an issued document it either reuses the PDF
 * already in the PDF directory or renders it there first, and ExportArchived then copies that file
 * to any other requested path. A non-issued proforma is rendered straight to the requested path.
 * For corrections, GetCorrectionSummaryAsync supplies before, after and difference amounts.
 * GenerateSampleAsync renders an unsaved sample invoice, BuildSnapshotText gives a plain-text form
 * of the same data, and the nested InvoicePdfDocument lays out the page.
 */
using QuadeRa.Application.Abstractions;
using QuadeRa.Application.Configuration;
using QuadeRa.Application.Invoices;
using QuadeRa.Application.Payments;
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;
using QuadeRa.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.IO;

namespace QuadeRa.Infrastructure.Invoices;

/// <summary>Generuje PDF z zapisanego snapshotu, a nie z aktualnych danych klienta/towaru.</summary>
public sealed class InvoicePdfService : IInvoicePdfService
{
    /// <summary>
    /// Used only for read-only queries (AsNoTracking), both here and in GetCorrectionSummaryAsync,
    /// because nothing is saved back.
    /// </summary>
    private readonly InvoiceDbContext dbContext;
    private readonly IAppPathService paths;
    private readonly IConfigurationService configuration;
    private readonly ICustomerPaymentService payments;
    public InvoicePdfService(InvoiceDbContext dbContext, IAppPathService pathService, IConfigurationService configurationService, ICustomerPaymentService paymentService) { this.dbContext = dbContext; paths = pathService; configuration = configurationService; payments = paymentService; }
    /// <summary>
    /// The static constructor sets the QuestPDF license before this type is first used, so every
    /// GeneratePdf call below runs with it set.
    /// </summary>
    static InvoicePdfService() => QuestPDF.Settings.License = LicenseType.Community;
    /// <summary>Finalny PDF jest w pełni zapisany i więcej się nie zmienia.</summary>
    public async Task<InvoicePdfResult> GenerateAsync(Guid invoiceId, string? targetPath = null, CancellationToken cancellationToken = default)
    {
        // Items are loaded eagerly because the table and the snapshot text enumerate them. An
        // unknown id throws instead of returning a result.
        var invoice = await dbContext.Invoices.AsNoTracking().Include(x => x.Items).FirstOrDefaultAsync(x => x.Id == invoiceId, cancellationToken) ?? throw new InvalidOperationException("Nie znaleziono dokumentu.");
        // An issued document of any type passes, and a proforma passes in any status. A draft
        // invoice or draft correction throws.
        if (invoice.Status != InvoiceStatus.Issued && invoice.DocumentType != InvoiceDocumentType.Proforma)
            throw new InvalidOperationException("PDF jest dostępny po wystawieniu dokumentu.");
        var directory = paths.PdfDirectory;
        Directory.CreateDirectory(directory);
        // The file name comes from the displayed number. For example, "FV 3/A-004211" becomes "FV
        // 3/A" and then "FV-3-A.pdf".
        var fileName = SafeFileName(DisplayInvoiceNumber(invoice.InvoiceNumber) + ".pdf");
        // defaultPath is the archive location for issued documents. The reuse check that follows
        // compares the file's last write time with IssuedAt in UTC, and a null IssuedAt becomes
        // DateTime.MinValue, so any existing file is reused. An issued document is always written
        // here; a proforma goes to targetPath when one is given.
        var defaultPath = Path.Combine(directory, fileName);
        // Pełny dokument fiskalny utrwala pierwszy PDF. Kolejne eksporty tylko go kopiują,
        // dzięki czemu zmiana logo nie rozjeżdża archiwum. Plik starszy niż wystawienie (np. po przywróceniu kopii) należy do innego dokumentu.
        if (invoice.Status == InvoiceStatus.Issued && File.Exists(defaultPath) && File.GetLastWriteTimeUtc(defaultPath) >= (invoice.IssuedAt?.UtcDateTime ?? DateTime.MinValue))
            return ExportArchived(defaultPath, targetPath);
        // Wystawiony dokument zawsze trafia najpierw do archiwum, a eksport pod inną ścieżkę jest jego kopią.
        var path = invoice.Status == InvoiceStatus.Issued ? defaultPath : targetPath ?? defaultPath;
        var company = await configuration.GetCompanyProfileAsync(cancellationToken);
        // A missing setting falls back to the fixed thank-you text, which Footer prints only when
        // the invoice's PrintFooter is set.
        var footerText = await configuration.GetSettingAsync("InvoiceFooterText", cancellationToken) ?? "Dziękujemy za współpracę.";
        var accent = NormalizeAccent(await configuration.GetSettingAsync("InvoiceAccentColor", cancellationToken));
        // The paid and remaining amounts come from the payment service rather than from the
        // invoice entity.
        var paymentSummary = await payments.GetInvoicePaymentSummaryAsync(invoice.Id, cancellationToken);
        // This is null for anything other than a correction that has a loadable original.
        var correctionSummary = await GetCorrectionSummaryAsync(invoice, cancellationToken);
        new InvoicePdfDocument(invoice, company, paths.RootDirectory, footerText, accent, paymentSummary, correctionSummary).GeneratePdf(path);
        // Whenever rendering went to defaultPath (every issued document, and a proforma with no
        // target), ExportArchived adds the copy to targetPath. A proforma rendered to its own
        // target is returned as is.
        return path == defaultPath ? ExportArchived(defaultPath, targetPath) : new InvoicePdfResult(path, Path.GetFileName(path));
    }
    private static InvoicePdfResult ExportArchived(string defaultPath, string? targetPath)
    {
        // Full paths are compared ignoring case, so a relative or differently cased target that
        // names the archive file itself is not copied onto itself. A blank target returns the
        // archive path.
        if (!string.IsNullOrWhiteSpace(targetPath) && !Path.GetFullPath(defaultPath).Equals(Path.GetFullPath(targetPath), StringComparison.OrdinalIgnoreCase))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            // With overwrite enabled, repeated exports to the same target replace the earlier
            // copy.
            File.Copy(defaultPath, targetPath, overwrite: true);
            return new InvoicePdfResult(targetPath, Path.GetFileName(targetPath));
        }
        return new InvoicePdfResult(defaultPath, Path.GetFileName(defaultPath));
    }
    public async Task<InvoicePdfResult> GenerateSampleAsync(string? targetPath = null, CancellationToken cancellationToken = default)
    {
        var directory = paths.PdfDirectory;
        Directory.CreateDirectory(directory);
        // The sample is written to a fixed preview name in the PDF directory unless a target is
        // given. Nothing is read from or saved to the database.
        var path = targetPath ?? Path.Combine(directory, "_podglad-faktury.pdf");
        var company = await configuration.GetCompanyProfileAsync(cancellationToken);
        var footerText = await configuration.GetSettingAsync("InvoiceFooterText", cancellationToken) ?? "Dziękujemy za współpracę.";
        var accent = NormalizeAccent(await configuration.GetSettingAsync("InvoiceAccentColor", cancellationToken));
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Each seller field falls back to its demo value on its own when the profile or that field
        // is null. Status Issued makes the sample render like a final invoice.
        var invoice = new Invoice {
            Id = Guid.NewGuid(), DocumentType = InvoiceDocumentType.Invoice, InvoiceNumber = "Inv 2026/230", IssueDate = today, ServiceDate = today, PaymentDueDate = today.AddDays(7), CurrencyCode = "PLN", Status = InvoiceStatus.Issued,
            SellerSnapshot = new SellerSnapshot { Name = company?.Name ?? "Firma Demo Sp. z o.o.", Address = company?.Address ?? "ul. Testowa 1", PostalCode = company?.PostalCode ?? "15-001", City = company?.City ?? "Białystok", TaxIdentifier = company?.TaxIdentifier ?? "5420000000" },
            CustomerSnapshot = new CustomerSnapshot { Name = "Przykładowy klient Sp. z o.o.", Address = "ul. Przykładowa 10", PostalCode = "15-001", City = "Białystok", TaxIdentifier = "5421111111" },
            PaymentMethodSnapshot = "Przelew", PaymentAccountSnapshot = "PL00 0000 0000 0000 0000 0000 0000",
            PrintFooter = await configuration.IsInvoiceFooterEnabledAsync(cancellationToken)
        };
        invoice.AddItem(new InvoiceItem { LineNumber = 1, NameSnapshot = "Usługa przykładowa", UnitSnapshot = "szt.", Quantity = 1, UnitPrice = 2500m });
        // The sample has nothing paid, so the whole total is shown as remaining, and there is no
        // correction summary.
        new InvoicePdfDocument(invoice, company, paths.RootDirectory, footerText, accent, new InvoicePaymentSummary(invoice.Total, 0, invoice.Total, invoice.CurrencyCode), null).GeneratePdf(path);
        return new InvoicePdfResult(path, Path.GetFileName(path));
    }
    /// <summary>
    /// A static plain-text counterpart of the PDF. A null payment summary defaults to unpaid, and
    /// blank entries are removed at the end, so the correction-only lines disappear for other
    /// document types.
    /// </summary>
    public static string BuildSnapshotText(Invoice invoice, InvoicePaymentSummary? paymentSummary = null)
    {
        paymentSummary ??= new InvoicePaymentSummary(invoice.Total, 0m, invoice.Total, invoice.CurrencyCode);
        var lines = new List<string> {
            invoice.DocumentType == InvoiceDocumentType.Correction ? "KOREKTA" : invoice.DocumentType == InvoiceDocumentType.Proforma ? "PROFORMA" : "FAKTURA",
            $"Numer: {DisplayInvoiceNumber(invoice.InvoiceNumber)}",
            invoice.DocumentType == InvoiceDocumentType.Correction ? $"Korekta do faktury {DisplayInvoiceNumber(invoice.OriginalInvoiceNumber ?? string.Empty)} z dnia {invoice.OriginalIssueDate:dd.MM.yyyy}" : string.Empty,
            string.IsNullOrWhiteSpace(invoice.CorrectionReason) ? string.Empty : "Powód korekty: " + invoice.CorrectionReason,
            "Sprzedawca: " + (invoice.SellerSnapshot?.Name ?? string.Empty), $"Sprzedawca adres: {invoice.SellerSnapshot?.Address} {invoice.SellerSnapshot?.PostalCode} {invoice.SellerSnapshot?.City}",
            "Nabywca: " + (invoice.CustomerSnapshot?.Name ?? string.Empty), $"Nabywca adres: {invoice.CustomerSnapshot?.Address} {invoice.CustomerSnapshot?.PostalCode} {invoice.CustomerSnapshot?.City}",
            "Lp | Produkt/usługa | Ilość | J.m. | Cena | Wartość"};
        // Items are sorted by LineNumber, the same order the PDF table uses.
        foreach (var item in invoice.Items.OrderBy(x => x.LineNumber))
            lines.Add($"{item.LineNumber}. {item.NameSnapshot} | {item.Quantity:N2} | {item.UnitSnapshot} | {item.UnitPrice:N2} | {item.LineTotal:N2} {invoice.CurrencyCode}");
        lines.Add($"RAZEM: {invoice.Total:N2} {invoice.CurrencyCode}");
        // The paid line appears only when something was paid; DO ZAPŁATY always appears.
        if (paymentSummary.PaidAmount > 0) lines.Add($"WPŁACONO WCZEŚNIEJ: {paymentSummary.PaidAmount:N2} {invoice.CurrencyCode}");
        lines.Add($"DO ZAPŁATY: {paymentSummary.RemainingAmount:N2} {invoice.CurrencyCode}");
        lines.Add("Forma płatności: " + (invoice.PaymentMethodSnapshot ?? string.Empty));
        lines.Add("Rachunek/BLIK/PayPal: " + (invoice.PaymentAccountSnapshot ?? string.Empty));
        if (!string.IsNullOrWhiteSpace(invoice.PrintedNotes)) lines.Add("Uwagi: " + invoice.PrintedNotes);
        // This line always uses the fixed thank-you text. The configured footer setting is read
        // only on the PDF path.
        if (invoice.PrintFooter) lines.Add("Stopka: Dziękujemy za współpracę.");
        return string.Join("\n", lines.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    /// <summary>
    /// Before is the total of the previous state, After is the correction's own total, and
    /// Difference is After minus Before.
    /// </summary>
    private sealed record CorrectionPdfSummary(decimal Before, decimal After, decimal Difference);

    /// <summary>
    /// A QuestPDF document holding everything it needs from its constructor. Compose defines a
    /// single A4 page layout whose header and footer repeat on each rendered page.
    /// </summary>
    private sealed class InvoicePdfDocument : IDocument
    {
        private readonly Invoice invoice; private readonly CompanyProfile? company; private readonly string rootDirectory; private readonly string footerText; private readonly string accent; private readonly InvoicePaymentSummary paymentSummary; private readonly CorrectionPdfSummary? correctionSummary;
        public InvoicePdfDocument(Invoice invoice, CompanyProfile? company, string rootDirectory, string footerText, string accent, InvoicePaymentSummary paymentSummary, CorrectionPdfSummary? correctionSummary = null) { this.invoice = invoice; this.company = company; this.rootDirectory = rootDirectory; this.footerText = footerText; this.accent = accent; this.paymentSummary = paymentSummary; this.correctionSummary = correctionSummary; }
        public DocumentMetadata GetMetadata() => DocumentMetadata.Default;
        public void Compose(IDocumentContainer container) => container.Page(page => { page.Size(PageSizes.A4); page.Margin(38); page.DefaultTextStyle(x => x.FontFamily("Segoe UI").FontSize(9).FontColor(Colors.Grey.Darken3));
            page.Header().Element(Header); page.Content().PaddingTop(22).Element(Content); page.Footer().Element(Footer); });
        private void Header(IContainer container) => container.Column(column => {
            column.Item().Row(row => {
                row.RelativeItem().Column(left => {
                    // The logo is used only when ResolveLogoPath finds an existing file. Otherwise
                    // the seller name is shown in the accent color.
                    var logoPath = ResolveLogoPath(company, rootDirectory);
                    if (logoPath is null)
                        left.Item().Text(invoice.SellerSnapshot?.Name ?? "Sprzedawca").FontSize(13).SemiBold().FontColor(accent);
                    else
                    {
                        // QuestPDF renderuje obraz punktami PDF (1/72 cala), a ustawienie w aplikacji
                        // oznacza szerokość na ekranie. Konwersja pozostaje po stronie PDF,
                        // bez rozciągania zapisanej proporcji logo.
                        var logoWidth = Math.Clamp(company?.LogoWidth ?? 100, 20, 200) * 1.2f;
                        var alignedLogo = (company?.LogoAlignment ?? LogoAlignment.Left) switch
                        {
                            LogoAlignment.Center => left.Item().AlignCenter(),
                            LogoAlignment.Right => left.Item().AlignRight(),
                            _ => left.Item().AlignLeft()
                        };
                        // The width is the stored value clamped to 20–200 and then multiplied by
                        // 1.2. For example, 100 gives 120 points, 300 gives 240, and a missing
                        // profile gives 120. FitWidth scales the image to that width.
                        alignedLogo.Width(logoWidth).Image(logoPath).FitWidth();
                    }
                });
                // A fixed 210-point column on the right holds the document type and number; the
                // left part takes the rest of the row.
                row.ConstantItem(210).AlignRight().Column(right => {
                    right.Item().AlignRight().Text(invoice.DocumentType == InvoiceDocumentType.Correction ? "KOREKTA" : invoice.DocumentType == InvoiceDocumentType.Proforma ? "PROFORMA" : "FAKTURA").FontSize(18).Bold().FontColor(accent);
                    right.Item().AlignRight().Text(DisplayInvoiceNumber(invoice.InvoiceNumber)).FontSize(10).SemiBold();
                    if (invoice.DocumentType == InvoiceDocumentType.Correction) right.Item().AlignRight().Text("do " + DisplayInvoiceNumber(invoice.OriginalInvoiceNumber ?? string.Empty)).FontSize(9);
                });
            });
            column.Item().PaddingTop(14).LineHorizontal(1).LineColor(accent);
        });
        private void Content(IContainer container) => container.Column(column => {
            // Only corrections get this shaded box, and the amounts appear only when a summary
            // exists. The RÓŻNICA format always writes a sign: −150 prints as "-150.00", 25.5 as
            // "+25.50", and zero as "0.00".
            if (invoice.DocumentType == InvoiceDocumentType.Correction) column.Item().PaddingBottom(12).Background(Colors.Grey.Lighten4).Padding(10).Column(c => { c.Item().Text($"Korekta do faktury {DisplayInvoiceNumber(invoice.OriginalInvoiceNumber ?? string.Empty)} z dnia {invoice.OriginalIssueDate:dd.MM.yyyy}").SemiBold(); c.Item().Text("Powód korekty: " + (invoice.CorrectionReason ?? string.Empty)); if (correctionSummary is { }) { c.Item().PaddingTop(6).Text($"PRZED: {correctionSummary.Before:N2} {invoice.CurrencyCode}"); c.Item().Text($"PO: {correctionSummary.After:N2} {invoice.CurrencyCode}"); c.Item().Text($"RÓŻNICA: {correctionSummary.Difference:+0.00;-0.00;0.00} {invoice.CurrencyCode}").SemiBold(); } });
            column.Item().Row(row => {
                row.RelativeItem().Element(e => Party(e, "SPRZEDAWCA", invoice.SellerSnapshot?.Name, invoice.SellerSnapshot?.Address, invoice.SellerSnapshot?.PostalCode, invoice.SellerSnapshot?.City, invoice.SellerSnapshot?.TaxIdentifier));
                // An empty 24-point item acts as the gutter between the seller and buyer blocks.
                row.ConstantItem(24);
                row.RelativeItem().Element(e => Party(e, "NABYWCA", invoice.CustomerSnapshot?.Name, invoice.CustomerSnapshot?.Address, invoice.CustomerSnapshot?.PostalCode, invoice.CustomerSnapshot?.City, invoice.CustomerSnapshot?.TaxIdentifier));
            });
            column.Item().PaddingTop(18).Row(row => { row.RelativeItem().Text($"Data wystawienia: {invoice.IssueDate:dd.MM.yyyy}"); row.RelativeItem().Text($"Data sprzedaży: {invoice.ServiceDate:dd.MM.yyyy}"); row.RelativeItem().Text($"Termin płatności: {invoice.PaymentDueDate:dd.MM.yyyy}"); });
            column.Item().PaddingTop(18).Element(ItemsTable);
            // The totals block is fixed at 230 points wide and pushed to the right edge.
            column.Item().PaddingTop(18).AlignRight().Width(230).Element(Summary);
            column.Item().PaddingTop(18).Element(Payment);
            if (!string.IsNullOrWhiteSpace(invoice.PrintedNotes)) column.Item().PaddingTop(12).Text("Uwagi: " + invoice.PrintedNotes);
        });
        /// <summary>
        /// Postal code and city are joined and trimmed, so a missing one leaves no stray space. The
        /// NIP line is shown only for a non-blank tax identifier.
        /// </summary>
        private void Party(IContainer container, string title, string? name, string? address, string? postal, string? city, string? tax) => container.Column(c => { c.Item().Text(title).FontSize(9).Bold().FontColor(accent); c.Item().PaddingTop(5).Text(name ?? string.Empty).SemiBold(); c.Item().Text(address ?? string.Empty); c.Item().Text(((postal ?? string.Empty) + " " + (city ?? string.Empty)).Trim()); if (!string.IsNullOrWhiteSpace(tax)) c.Item().Text("NIP: " + tax); });
        private void ItemsTable(IContainer container) => container.Table(table => {
            // Six columns; only the product name column is relative and takes the remaining width.
            table.ColumnsDefinition(columns => { columns.ConstantColumn(28); columns.RelativeColumn(3); columns.ConstantColumn(54); columns.ConstantColumn(42); columns.ConstantColumn(76); columns.ConstantColumn(82); });
            table.Header(header => { foreach (var title in new[] { "Lp", "Produkt/usługa", "Ilość", "J.m.", "Cena", "Wartość" }) header.Cell().Background(accent).Padding(5).Text(title).FontColor(Colors.White).SemiBold(); });
            // Each item adds exactly six cells in header order. Adding or removing one here
            // without changing ColumnsDefinition and the header would shift every later row.
            foreach (var item in invoice.Items.OrderBy(x => x.LineNumber)) { table.Cell().BorderBottom(.5f).BorderColor(Colors.Grey.Lighten2).Padding(5).Text(item.LineNumber.ToString()); table.Cell().BorderBottom(.5f).BorderColor(Colors.Grey.Lighten2).Padding(5).Text(item.NameSnapshot); table.Cell().BorderBottom(.5f).BorderColor(Colors.Grey.Lighten2).Padding(5).AlignRight().Text(item.Quantity.ToString("N2")); table.Cell().BorderBottom(.5f).BorderColor(Colors.Grey.Lighten2).Padding(5).Text(item.UnitSnapshot); table.Cell().BorderBottom(.5f).BorderColor(Colors.Grey.Lighten2).Padding(5).AlignRight().Text(item.UnitPrice.ToString("N2")); table.Cell().BorderBottom(.5f).BorderColor(Colors.Grey.Lighten2).Padding(5).AlignRight().Text($"{item.LineTotal:N2} {invoice.CurrencyCode}"); }
        });
        /// <summary>
        /// RAZEM is the invoice total, while DO ZAPŁATY is the remaining amount from the payment
        /// summary, not computed here. The paid line appears only when it is positive.
        /// </summary>
        private void Summary(IContainer container) => container.Column(c => { c.Item().Row(r => { r.RelativeItem().Text("RAZEM:"); r.ConstantItem(120).AlignRight().Text($"{invoice.Total:N2} {invoice.CurrencyCode}").SemiBold(); }); if (paymentSummary.PaidAmount > 0) c.Item().Row(r => { r.RelativeItem().Text("WPŁACONO WCZEŚNIEJ:"); r.ConstantItem(120).AlignRight().Text($"{paymentSummary.PaidAmount:N2} {invoice.CurrencyCode}"); }); c.Item().PaddingTop(5).BorderTop(1).BorderColor(accent).PaddingTop(6).Row(r => { r.RelativeItem().Text("DO ZAPŁATY:").Bold(); r.ConstantItem(120).AlignRight().Text($"{paymentSummary.RemainingAmount:N2} {invoice.CurrencyCode}").FontSize(12).Bold().FontColor(accent); }); if (invoice.DocumentType == InvoiceDocumentType.Correction) c.Item().PaddingTop(8).Text("Różnica korekty wynika ze zmian wartości pozycji względem faktury pierwotnej.").FontSize(8); });
        private void Payment(IContainer container) => container.Column(c => { c.Item().Text("FORMA PŁATNOŚCI").Bold().FontColor(accent); foreach (var line in PaymentLines(invoice)) c.Item().Text(line); });
        /// <summary>
        /// The separator line is always drawn; the text is empty when PrintFooter is off.
        /// </summary>
        private void Footer(IContainer container) => container.Column(c => { c.Item().LineHorizontal(.5f).LineColor(Colors.Grey.Lighten2); c.Item().PaddingTop(6).AlignCenter().Text(invoice.PrintFooter ? footerText : string.Empty).FontSize(8).FontColor(Colors.Grey.Darken1); });

        /// <summary>Ograniczamy logo do istniejącego pliku profilu firmy.</summary>
        private static string? ResolveLogoPath(CompanyProfile? profile, string rootDirectory)
        {
            // No profile or a blank LogoPath means no logo.
            if (profile is null || string.IsNullOrWhiteSpace(profile.LogoPath)) return null;
            // Relative paths are resolved against the application root directory; rooted paths are
            // used as they are.
            var fullPath = Path.IsPathRooted(profile.LogoPath) ? profile.LogoPath : Path.Combine(rootDirectory, profile.LogoPath);
            // A missing file yields null, so the header falls back to the seller name instead of
            // failing on the image.
            return File.Exists(fullPath) ? fullPath : null;
        }

        private static IReadOnlyList<string> PaymentLines(Invoice invoice)
        {
            var method = invoice.PaymentMethodSnapshot?.Trim();
            var account = invoice.PaymentAccountSnapshot?.Trim();
            // With neither value there is no line; with only one of them, that value is shown
            // alone.
            if (string.IsNullOrWhiteSpace(method) && string.IsNullOrWhiteSpace(account)) return [];
            if (string.IsNullOrWhiteSpace(method)) return [account!];
            if (string.IsNullOrWhiteSpace(account)) return [method];
            // Rachunki bankowe mogły być zapisywane z dopiskiem metody i waluty.
            // Faktura pokazuje je bez tych dopisków.
            var value = account;
            // For example, method "Przelew", account "przelew: PL12 3456 (PLN)" and currency PLN:
            // the case-insensitive prefix is removed, then "(PLN)" is removed, giving "Przelew ·
            // PL12 3456".
            if (value.StartsWith(method + ":", StringComparison.OrdinalIgnoreCase))
                value = value[(method.Length + 1)..].Trim();
            value = value.Replace("(" + invoice.CurrencyCode + ")", string.Empty, StringComparison.OrdinalIgnoreCase).Trim();
            return [method + " · " + value];
        }
    }
    /// <summary>
    /// Liczy różnicę względem poprzedniego stanu: faktury pierwotnej albo ostatniej
    /// wcześniejszej wystawionej korekty tej samej faktury.
    /// </summary>
    private async Task<CorrectionPdfSummary?> GetCorrectionSummaryAsync(Invoice invoice, CancellationToken cancellationToken)
    {
        // Non-corrections, and corrections without an original id, get no summary, so the
        // correction box shows no amounts.
        if (invoice.DocumentType != InvoiceDocumentType.Correction || invoice.OriginalInvoiceId is null) return null;
        var original = await dbContext.Invoices.AsNoTracking().Include(x => x.Items).FirstOrDefaultAsync(x => x.Id == invoice.OriginalInvoiceId.Value, cancellationToken);
        // An original that cannot be found also yields no summary.
        if (original is null) return null;
        var previous = original.Total;
        // This loads every other issued correction of the same original, excluding the document
        // being rendered.
        var existing = await dbContext.Invoices.AsNoTracking().Include(x => x.Items)
            .Where(x => x.Id != invoice.Id && x.Status == InvoiceStatus.Issued && x.DocumentType == InvoiceDocumentType.Correction && x.OriginalInvoiceId == invoice.OriginalInvoiceId)
            .ToListAsync(cancellationToken);
        // The time key is IssuedAt, then CorrectionCreatedAt, then UpdatedAt. Ties are broken by
        // number and then id, so the order stays the same between runs.
        foreach (var correction in existing.OrderBy(x => x.IssuedAt ?? x.CorrectionCreatedAt ?? x.UpdatedAt).ThenBy(x => x.InvoiceNumber).ThenBy(x => x.Id))
        {
            // The walk stops at the first correction not earlier than this one, so previous ends
            // as the total of the latest earlier correction. For example: original 1000, earlier
            // corrections 900 then 950, this total 800 gives before 950 and difference −150.
            if ((invoice.IssuedAt ?? invoice.CorrectionCreatedAt ?? invoice.UpdatedAt) <= (correction.IssuedAt ?? correction.CorrectionCreatedAt ?? correction.UpdatedAt)) break;
            previous = correction.Total;
        }
        return new(previous, invoice.Total, invoice.Total - previous);
    }
    /// <summary>
    /// Invalid file-name characters, '/' and spaces all become '-', so "FV 3/A" becomes "FV-3-A".
    /// </summary>
    private static string SafeFileName(string value) => string.Concat(value.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '-' : ch)).Replace('/', '-').Replace(' ', '-');
    private static string NormalizeAccent(string? value)
    {
        // Ustawienia użytkownika mogą zawierać inny format lub literówkę.
        // Fakturę wówczas renderujemy w bezpiecznym kolorze domyślnym Fakturzysty.
        var hex = (value ?? "#315F9F").Trim().TrimStart('#');
        // Accepts "#1A2B3C" or "1a2b3c" after trimming and returns it without the '#'. Values such
        // as "#12345", "blue" or null fall back to the default.
        return hex.Length == 6 && hex.All(Uri.IsHexDigit) ? hex : "315F9F";
    }
    private static string DisplayInvoiceNumber(string invoiceNumber)
    {
        // Sufiks złożony z myślnika i sześciu cyfr nie jest pokazywany na dokumencie.
        var value = invoiceNumber.Trim();
        var separator = value.LastIndexOf('-');
        // separator <= 0 covers no dash or a leading dash. The length test requires exactly six
        // characters after the dash. "FV/12-004211" becomes "FV/12", while "FV-12" and "A-1234567"
        // are returned unchanged.
        if (separator <= 0 || value.Length - separator != 7 || !value[(separator + 1)..].All(char.IsDigit)) return value;
        return value[..separator];
    }
}
