/*
 * Integration tests that drive the invoice PDF service through a fresh TestApp and read each
 * generated file back as plain text with PdfPig. Each test seeds its data through the Seed
 * extensions, runs every service call in its own scope, and then checks either the extracted text
 * or the files on disk. Together they cover where the stored copy goes and what it prints, the
 * refusal of drafts except proformas, the footer setting, cancelled prepayments, and reuse of
 * numbers after a backup restore.
 */
using QuadeRa.Application.Backup;
using QuadeRa.Application.Configuration;
using QuadeRa.Application.Invoices;
using QuadeRa.Application.Payments;
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;
using UglyToad.PdfPig;

namespace QuadeRa.Tests.Infrastructure;

public sealed class PdfJobTests
{
    /// <summary>
    /// Words on a page are joined with single spaces and pages with newlines, so a multi-word
    /// phrase in an assertion only matches if all its words fall on one page.
    /// </summary>
    public static string TextOf(string pdfPath)
    {
        using var pdf = PdfDocument.Open(pdfPath);
        return string.Join("\n", pdf.GetPages().Select(page => string.Join(" ", page.GetWords().Select(word => word.Text))));
    }

    [Fact]
    public async Task Issued_invoice_pdf_carries_number_customer_lines_and_total_and_is_kept_for_later_exports_even_when_first_exported_elsewhere()
    {
        using var app = await TestApp.StartAsync();
        var invoice = await app.IssuedInvoiceAsync(("Okno dachowe", 2, 1000), ("Montaż", 3, 150.5m));

        var pdf = await app.RunAsync<IInvoicePdfService, InvoicePdfResult>(x => x.GenerateAsync(invoice.Id));

        // The stored copy's file name uses dashes where the printed number (checked below) has a
        // space and a slash.
        Assert.Equal(Path.Combine(app.Root, "Pdf", $"Inv-{DateTime.Today.Year}-230.pdf"), pdf.FilePath);
        var text = TextOf(pdf.FilePath);
        Assert.Contains($"Inv {DateTime.Today.Year}/230", text);
        Assert.Contains("Żabka Łódź S.A.", text);
        Assert.Contains("Okno dachowe", text);
        Assert.Contains("Montaż", text);
        // The total is 2 × 1000 + 3 × 150.5 = 2451.5, formatted with N2 in the current culture so
        // it matches however the PDF renders it.
        Assert.Contains($"{2451.5m:N2} PLN", text);

        var copy = Path.Combine(app.Root, "eksport", "faktura.pdf");
        // Passing a target path writes an export copy there, and identical bytes show the copy is
        // the same document that was stored under Pdf.
        var exported = await app.RunAsync<IInvoicePdfService, InvoicePdfResult>(x => x.GenerateAsync(invoice.Id, copy));
        Assert.Equal("faktura.pdf", exported.FileName);
        Assert.Equal(File.ReadAllBytes(pdf.FilePath), File.ReadAllBytes(copy));

        // The second invoice is only ever exported to a custom path, yet its numbered copy under
        // Pdf must still appear.
        var second = await app.IssueAsync((await app.DraftAsync(invoice.CustomerId!.Value, ("Drzwi", 1, 10))).Id);
        await app.RunAsync<IInvoicePdfService, InvoicePdfResult>(x => x.GenerateAsync(second.Id, Path.Combine(app.Root, "eksport", "drzwi.pdf")));
        Assert.True(File.Exists(Path.Combine(app.Root, "Pdf", $"Inv-{DateTime.Today.Year}-231.pdf")));
    }

    [Fact]
    public async Task Draft_pdf_is_refused_except_for_a_proforma_and_the_sample_needs_no_data()
    {
        using var app = await TestApp.StartAsync();
        await app.CompanyAndBankAccountAsync();
        var customer = await app.CustomerAsync();
        var draft = await app.DraftAsync(customer.Id, ("Okno", 1, 100));

        // An unissued draft is rejected with this exact message.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => app.RunAsync<IInvoicePdfService>(x => x.GenerateAsync(draft.Id)));
        Assert.Equal("PDF jest dostępny po wystawieniu dokumentu.", refused.Message);

        // Changing only the document type to Proforma and saving is enough to make the same draft
        // printable.
        draft.DocumentType = InvoiceDocumentType.Proforma;
        await app.RunAsync<IInvoiceDraftService>(x => x.SaveDraftAsync(draft));
        var proforma = await app.RunAsync<IInvoicePdfService, InvoicePdfResult>(x => x.GenerateAsync(draft.Id));
        Assert.Contains("PROFORMA", TextOf(proforma.FilePath));

        // The sample takes no invoice id and prints its own placeholder line.
        var sample = await app.RunAsync<IInvoicePdfService, InvoicePdfResult>(x => x.GenerateSampleAsync());
        Assert.Equal("_podglad-faktury.pdf", sample.FileName);
        Assert.Contains("Usługa przykładowa", TextOf(sample.FilePath));
    }

    private static Task<InvoicePdfResult> PdfAsync(TestApp app, Guid invoiceId) => app.RunAsync<IInvoicePdfService, InvoicePdfResult>(x => x.GenerateAsync(invoiceId));

    [Fact]
    public async Task Footer_switched_off_in_the_settings_is_left_out_of_a_new_invoice_and_of_its_correction()
    {
        using var app = await TestApp.StartAsync();
        // The setting is stored as a string, here bool.ToString() of false.
        await app.RunAsync<IConfigurationService>(x => x.SaveSettingAsync("InvoiceFooterEnabled", false.ToString()));
        var invoice = await app.IssuedInvoiceAsync(("Okno", 2, 100));
        // The correction is issued unchanged, so both PDFs come from the same settings.
        var correction = await app.RunAsync<IInvoiceCorrectionService, Invoice>(x => x.CreateCorrectionDraftAsync(invoice.Id));
        await app.IssueAsync(correction.Id);

        Assert.DoesNotContain("Dziękujemy za współpracę.", TextOf((await PdfAsync(app, invoice.Id)).FilePath));
        Assert.DoesNotContain("Dziękujemy za współpracę.", TextOf((await PdfAsync(app, correction.Id)).FilePath));
    }

    [Fact]
    public async Task Pdf_leaves_a_cancelled_prepayment_out_of_the_paid_amount()
    {
        using var app = await TestApp.StartAsync();
        await app.CompanyAndBankAccountAsync();
        var customer = await app.CustomerAsync();
        var methodId = (await app.RunAsync<IConfigurationService, IReadOnlyList<PaymentMethod>>(x => x.GetPaymentMethodsAsync()))[0].Id;
        var draft = await app.DraftAsync(customer.Id, ("Regał", 1, 4100));
        var payments = new List<CustomerPayment>();
        // Each pair is (payment amount, amount allocated to the draft): 2000 fully allocated, and
        // 500 with only 300 allocated.
        foreach (var (amount, allocated) in new[] { (2000m, 2000m), (500m, 300m) })
        {
            var payment = await app.RunAsync<ICustomerPaymentService, CustomerPayment>(x => x.SaveAsync(new CustomerPayment { CustomerId = customer.Id, PaymentMethodId = methodId, Date = new DateOnly(2026, 12, 1), Amount = amount }));
            await app.RunAsync<ICustomerPaymentService, PaymentAllocation>(x => x.AllocatePaymentToDraftAsync(draft.Id, payment.Id, allocated));
            payments.Add(payment);
        }
        // Cancelling the second payment after allocation means its 300 must not count as paid.
        payments[1].CancelledAtUtc = DateTimeOffset.UtcNow;
        await app.RunAsync<ICustomerPaymentService>(x => x.SaveAsync(payments[1]));
        await app.IssueAsync(draft.Id);

        var text = TextOf((await PdfAsync(app, draft.Id)).FilePath);
        // Paid is 2000 from the first payment only, and the remaining 4100 − 2000 = 2100 must
        // appear as well.
        Assert.Contains($"{2000m:N2} PLN", text);
        Assert.Contains($"{2100m:N2} PLN", text);
    }

    [Fact]
    public async Task Pdf_left_from_before_a_restore_is_not_reused_for_the_next_invoice_with_its_number()
    {
        using var app = await TestApp.StartAsync();
        await app.CompanyAndBankAccountAsync();
        var customer = await app.CustomerAsync();
        // The backup is taken before any invoice exists, so restoring it brings numbering back and
        // the next invoice takes the same number.
        var backup = await app.RunAsync<IBackupService, BackupInfo>(x => x.CreateBackupAsync());
        var first = await app.IssueAsync((await app.DraftAsync(customer.Id, ("Regał", 1, 900))).Id);
        await PdfAsync(app, first.Id);
        await app.RunAsync<IBackupService>(x => x.RestoreAsync(backup.FilePath));

        var next = await app.IssueAsync((await app.DraftAsync(customer.Id, ("Krzesło", 1, 450))).Id);
        // A PDF stored under this number from before the restore is still on disk, so the check
        // below proves it was regenerated and not reused.
        Assert.Equal(first.InvoiceNumber, next.InvoiceNumber);
        var text = TextOf((await PdfAsync(app, next.Id)).FilePath);
        Assert.Contains("Krzesło", text);
        Assert.DoesNotContain("Regał", text);
    }
}
