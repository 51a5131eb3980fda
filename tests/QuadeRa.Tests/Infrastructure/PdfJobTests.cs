using QuadeRa.Application.Invoices;
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;
using UglyToad.PdfPig;

namespace QuadeRa.Tests.Infrastructure;

public sealed class PdfJobTests
{
    public static string TextOf(string pdfPath)
    {
        using var pdf = PdfDocument.Open(pdfPath);
        return string.Join("\n", pdf.GetPages().Select(page => string.Join(" ", page.GetWords().Select(word => word.Text))));
    }

    [Fact]
    public async Task Issued_invoice_pdf_carries_number_customer_lines_and_total_and_is_kept_for_later_exports()
    {
        using var app = await TestApp.StartAsync();
        var invoice = await app.IssuedInvoiceAsync(("Okno dachowe", 2, 1000), ("Montaż", 3, 150.5m));

        var pdf = await app.RunAsync<IInvoicePdfService, InvoicePdfResult>(x => x.GenerateAsync(invoice.Id));

        Assert.Equal(Path.Combine(app.Root, "Pdf", $"Inv-{DateTime.Today.Year}-230.pdf"), pdf.FilePath);
        var text = TextOf(pdf.FilePath);
        Assert.Contains($"Inv {DateTime.Today.Year}/230", text);
        Assert.Contains("Żabka Łódź S.A.", text);
        Assert.Contains("Okno dachowe", text);
        Assert.Contains("Montaż", text);
        Assert.Contains($"{2451.5m:N2} PLN", text);

        var copy = Path.Combine(app.Root, "eksport", "faktura.pdf");
        var exported = await app.RunAsync<IInvoicePdfService, InvoicePdfResult>(x => x.GenerateAsync(invoice.Id, copy));
        Assert.Equal("faktura.pdf", exported.FileName);
        Assert.Equal(File.ReadAllBytes(pdf.FilePath), File.ReadAllBytes(copy));
    }

    [Fact]
    public async Task Draft_pdf_is_refused_except_for_a_proforma_and_the_sample_needs_no_data()
    {
        using var app = await TestApp.StartAsync();
        await app.CompanyAndBankAccountAsync();
        var customer = await app.CustomerAsync();
        var draft = await app.DraftAsync(customer.Id, ("Okno", 1, 100));

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => app.RunAsync<IInvoicePdfService>(x => x.GenerateAsync(draft.Id)));
        Assert.Equal("PDF jest dostępny po wystawieniu dokumentu.", refused.Message);

        draft.DocumentType = InvoiceDocumentType.Proforma;
        await app.RunAsync<IInvoiceDraftService>(x => x.SaveDraftAsync(draft));
        var proforma = await app.RunAsync<IInvoicePdfService, InvoicePdfResult>(x => x.GenerateAsync(draft.Id));
        Assert.Contains("PROFORMA", TextOf(proforma.FilePath));

        var sample = await app.RunAsync<IInvoicePdfService, InvoicePdfResult>(x => x.GenerateSampleAsync());
        Assert.Equal("_podglad-faktury.pdf", sample.FileName);
        Assert.Contains("Usługa przykładowa", TextOf(sample.FilePath));
    }
}
