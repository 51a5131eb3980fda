/*
 * Checks the invoice register's search filters, its per-document financial impact, and its
 * payment, archive and delete actions against one original invoice, its correction and a draft.
 * Search and Ids are local helpers that each open their own scope; Ids sorts results so
 * comparisons ignore ordering.
 */
using QuadeRa.Application.Invoices;
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;

namespace QuadeRa.Tests.Infrastructure;

public sealed class RegisterJobTests
{
    [Fact]
    public async Task Register_filters_shows_correction_impact_marks_paid_archives_and_deletes_drafts_only()
    {
        using var app = await TestApp.StartAsync();
        var original = await app.IssuedInvoiceAsync(("Okno", 2, 1000));
        var correction = await app.RunAsync<IInvoiceCorrectionService, Invoice>(x => x.CreateCorrectionDraftAsync(original.Id));
        // The correction's lines are replaced with one Okno at 1000 against the original two,
        // giving an impact of 1000 − 2000 = −1000.
        correction.ClearItems();
        correction.AddItem(new InvoiceItem { NameSnapshot = "Okno", Quantity = 1, UnitPrice = 1000 });
        await app.RunAsync<IInvoiceDraftService>(x => x.SaveDraftAsync(correction));
        await app.IssueAsync(correction.Id);
        var draft = await app.DraftAsync(original.CustomerId!.Value, ("Drzwi", 1, 10));
        var today = DateOnly.FromDateTime(DateTime.Today);

        Task<IReadOnlyList<InvoiceRegisterItem>> Search(InvoiceRegisterFilter filter) => app.RunAsync<IInvoiceRegisterService, IReadOnlyList<InvoiceRegisterItem>>(x => x.SearchAsync(filter));
        async Task<Guid[]> Ids(InvoiceRegisterFilter filter) => (await Search(filter)).Select(x => x.Id).Order().ToArray();

        var all = await Search(new InvoiceRegisterFilter());
        Assert.Equal(3, all.Count);
        // Impacts are 2000 for the original, −1000 for the correction and 0 for the draft.
        Assert.Equal((2000m, -1000m, 0m), (all.Single(x => x.Id == original.Id).FinancialImpact, all.Single(x => x.Id == correction.Id).FinancialImpact, all.Single(x => x.Id == draft.Id).FinancialImpact));
        Assert.Equal([correction.Id], await Ids(new InvoiceRegisterFilter(Text: "korekta")));
        // All three documents are dated today, so an upper bound of yesterday finds none.
        Assert.Empty(await Search(new InvoiceRegisterFilter(DateTo: today.AddDays(-1))));
        Assert.Equal(3, (await Search(new InvoiceRegisterFilter(DateFrom: today, DateTo: today))).Count);
        Assert.Equal([correction.Id], await Ids(new InvoiceRegisterFilter(DocumentType: InvoiceDocumentType.Correction)));
        // The Invoice type matches the original and the draft, not the correction.
        Assert.Equal(2, (await Search(new InvoiceRegisterFilter(DocumentType: InvoiceDocumentType.Invoice))).Count);
        Assert.Equal([draft.Id], await Ids(new InvoiceRegisterFilter(Status: InvoiceStatus.Draft)));
        // The second customer keeps the default name and gets a different tax id, so the filter
        // must work by customer id and not by name; this draft is deleted right away to keep the
        // later counts unchanged.
        var namesake = await app.DraftAsync((await app.CustomerAsync(nip: "5260001246")).Id, ("Okno", 1, 10));
        Assert.Equal([namesake.Id], await Ids(new InvoiceRegisterFilter(CustomerId: namesake.CustomerId)));
        await app.RunAsync<IInvoiceRegisterService>(x => x.DeleteDraftAsync(namesake.Id));

        // These calls share one scope, unlike the single calls around them.
        await app.RunAsync<IInvoiceRegisterService>(async register =>
        {
            await register.MarkPaymentStatusAsync(original.Id, InvoicePaymentStatus.Paid);
            await register.ArchiveAsync(correction.Id);
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => register.DeleteDraftAsync(original.Id));
            Assert.Equal("Wystawionego dokumentu nie można usunąć. Możesz przenieść go do archiwum.", refused.Message);
            await register.DeleteDraftAsync(draft.Id);
        });

        Assert.Equal([original.Id], await Ids(new InvoiceRegisterFilter(PaymentStatus: InvoicePaymentStatus.Paid)));
        // The default filter leaves out the archived correction and the deleted draft, leaving
        // only the original.
        Assert.Equal([original.Id], await Ids(new InvoiceRegisterFilter()));
        Assert.Equal([correction.Id], await Ids(new InvoiceRegisterFilter(ArchivedOnly: true)));
        // Including archived documents brings back the correction, which makes two.
        Assert.Equal(2, (await Search(new InvoiceRegisterFilter(IncludeArchived: true))).Count);
        Assert.Null(await app.RunAsync<IInvoiceRegisterService, Invoice?>(x => x.GetAsync(draft.Id)));
    }
}
