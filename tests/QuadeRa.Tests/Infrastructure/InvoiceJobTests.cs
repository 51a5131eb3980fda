/*
 * Follows invoices through IInvoiceDraftService and IInvoiceCorrectionService on a TestApp. It
 * covers draft defaults, snapshots taken when customer, product and payment data are applied, and
 * saving and reopening drafts. Issuing takes the next number from the per-type sequence, which
 * restarts when the issue date falls in a new year, and an issued document rejects further saves
 * or reissue. Corrections are drafted from an issued invoice and numbered in their own sequence.
 * Required payment accounts depend on the payment method. TestApp helpers create the company, bank
 * account, customer, drafts and issued invoices that each scenario starts from.
 */
using QuadeRa.Application.Configuration;
using QuadeRa.Application.Invoices;
using QuadeRa.Application.Products;
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;

namespace QuadeRa.Tests.Infrastructure;

public sealed class InvoiceJobTests
{
    /// <summary>
    /// Read once per test class, so the expected numbers match the year that issue dates default
    /// to.
    /// </summary>
    private static readonly int Year = DateTime.Today.Year;

    [Fact]
    public async Task Draft_is_created_with_defaults_filled_from_a_product_saved_listed_and_opened()
    {
        using var app = await TestApp.StartAsync();
        await app.CompanyAndBankAccountAsync();
        var customer = await app.CustomerAsync();
        var product = await app.RunAsync<IProductServiceCatalog, ProductService>(x => x.SaveAsync(new ProductService { Name = "Montaż", DefaultUnit = "godz.", DefaultUnitPrice = 120.5m }));

        var saved = await app.RunAsync<IInvoiceDraftService, Invoice>(async drafts =>
        {
            var defaults = await drafts.GetDefaultsAsync();
            // Defaults preview the next invoice number without consuming it; the first issued
            // invoice in the next test also gets 230.
            Assert.Equal(($"Inv {Year}/230", "PLN", InvoicePaymentStatus.Unpaid), (defaults.NumberPreview, defaults.CurrencyCode, defaults.PaymentStatus));
            // The due date follows the default of 7 payment days from the settings.
            Assert.Equal(defaults.IssueDate.AddDays(7), defaults.PaymentDueDate);

            var invoice = await drafts.CreateNewDraftAsync();
            Assert.Equal((InvoiceDocumentType.Invoice, InvoiceStatus.Draft, "Branofen Sp. z o.o."), (invoice.DocumentType, invoice.Status, invoice.SellerSnapshot!.Name));
            Assert.Equal((defaults.PaymentMethodId, defaults.PaymentAccountId), (invoice.PaymentMethodId, invoice.PaymentAccountId));
            await drafts.ApplyCustomerSnapshotAsync(invoice, customer.Id);
            // The item is built from the saved product with quantity 2 and the PLN currency, then
            // added like any other item.
            invoice.AddItem((await drafts.CreateItemFromProductAsync(product.Id, 2, "PLN"))!);
            invoice.AddItem(new InvoiceItem { NameSnapshot = "Dojazd", Quantity = 1, UnitPrice = 50 });
            return await drafts.SaveDraftAsync(invoice);
        });

        saved.ClearItems();
        // Replacing all items after a save tests that the stored items are replaced. 3 × 10.005 =
        // 30.015, which the list shows as 30.02.
        saved.AddItem(new InvoiceItem { NameSnapshot = "Projekt", Quantity = 3, UnitPrice = 10.005m });
        saved.PrintedNotes = "Płatne z góry";
        await app.RunAsync<IInvoiceDraftService>(x => x.SaveDraftAsync(saved));

        await app.RunAsync<IInvoiceDraftService>(async drafts =>
        {
            var listed = Assert.Single(await drafts.GetDraftsAsync());
            Assert.Equal((saved.Id, "Żabka Łódź S.A.", 30.02m), (listed.Id, listed.CustomerName, listed.Total));
            var opened = await drafts.GetDraftAsync(saved.Id);
            Assert.Equal(("Projekt", 1, "Płatne z góry", "7740001454"), (Assert.Single(opened!.Items).NameSnapshot, opened.Items.First().LineNumber, opened.PrintedNotes, opened.CustomerSnapshot!.TaxIdentifier));
            // The account snapshot is a text summary of type, currency and IBAN.
            Assert.StartsWith("Bank · PLN · PL61", opened.PaymentAccountSnapshot);
        });
    }

    [Fact]
    public async Task Issue_gives_the_next_number_from_the_sequence_restarts_it_in_a_new_year_snapshots_and_locks_the_document()
    {
        using var app = await TestApp.StartAsync();
        var first = await app.IssuedInvoiceAsync(("Okno", 2, 999.99m));
        var customerId = first.CustomerId!.Value;
        // The second document is drafted for the same customer and issued, taking 231 right after
        // 230.
        var second = await app.IssueAsync((await app.DraftAsync(customerId, ("Drzwi", 1, 10))).Id);

        Assert.Equal(($"Inv {Year}/230", $"Inv {Year}/231"), (first.InvoiceNumber, second.InvoiceNumber));
        Assert.Equal((InvoiceStatus.Issued, "Branofen Sp. z o.o.", "Żabka Łódź S.A."), (first.Status, first.SellerSnapshot!.Name, first.CustomerSnapshot!.Name));
        Assert.Equal(("Przelew", $"Rachunek główny: {Seed.Iban} (PLN)"), (first.PaymentMethodSnapshot, first.PaymentAccountSnapshot));
        Assert.NotNull(first.IssuedAt);
        // Issuing advances the stored sequence, so LastNumber is 231 after two issues.
        Assert.Equal(231, (await app.RunAsync<IConfigurationService, InvoiceSequence>(x => x.GetInvoiceSequenceAsync())).LastNumber);
        var nextYear = await app.DraftAsync(customerId, ("Rama", 1, 10));
        // An issue date in January of next year makes the sequence restart, so that invoice gets
        // number 1.
        nextYear.IssueDate = new DateOnly(Year + 1, 1, 4);
        await app.RunAsync<IInvoiceDraftService>(x => x.SaveDraftAsync(nextYear));
        Assert.Equal($"Inv {Year + 1}/1", (await app.IssueAsync(nextYear.Id)).InvoiceNumber);

        var again = await Assert.ThrowsAsync<InvalidOperationException>(() => app.IssueAsync(first.Id));
        Assert.Equal("Dokument został już wystawiony.", again.Message);
        // An issued document is locked, so saving it again as a draft throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.RunAsync<IInvoiceDraftService>(x => x.SaveDraftAsync(first)));
        var empty = await app.DraftAsync(customerId);
        // A draft without items cannot be issued.
        Assert.Equal("Dodaj przynajmniej jedną pozycję.", (await Assert.ThrowsAsync<InvalidOperationException>(() => app.IssueAsync(empty.Id))).Message);
    }

    [Fact]
    public async Task Correction_of_an_issued_invoice_is_drafted_from_it_and_issued_in_its_own_sequence()
    {
        using var app = await TestApp.StartAsync();
        var original = await app.IssuedInvoiceAsync(("Okno", 2, 1000));
        // An id that matches no invoice is refused as well.
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.RunAsync<IInvoiceCorrectionService>(x => x.CreateCorrectionDraftAsync(Guid.NewGuid())));
        var draft = await app.DraftAsync(original.CustomerId!.Value, ("Drzwi", 1, 10));
        Assert.Equal("Korektę można wystawić tylko do wystawionej faktury.", (await Assert.ThrowsAsync<InvalidOperationException>(() => app.RunAsync<IInvoiceCorrectionService>(x => x.CreateCorrectionDraftAsync(draft.Id)))).Message);

        var correction = await app.RunAsync<IInvoiceCorrectionService, Invoice>(x => x.CreateCorrectionDraftAsync(original.Id));
        // The correction draft copies the original's items, 2 × 1000 = 2000, and links its id and
        // number.
        Assert.Equal((InvoiceDocumentType.Correction, InvoiceStatus.Draft, original.Id, original.InvoiceNumber, 2000m), (correction.DocumentType, correction.Status, correction.OriginalInvoiceId, correction.OriginalInvoiceNumber, correction.Total));
        // While a draft, the correction carries a provisional number that begins with the next
        // correction number followed by "-".
        Assert.StartsWith($"Korekta {Year}/1-", correction.InvoiceNumber);

        correction.ClearItems();
        correction.AddItem(new InvoiceItem { NameSnapshot = "Okno", Quantity = 1, UnitPrice = 1000 });
        correction.CorrectionReason = "Zwrot jednego okna";
        await app.RunAsync<IInvoiceDraftService>(x => x.SaveDraftAsync(correction));
        var issued = await app.IssueAsync(correction.Id);
        // On issue the provisional suffix is dropped and the correction sequence's own first
        // number is used; the total reflects the edited single item, 1000.
        Assert.Equal(($"Korekta {Year}/1", InvoiceStatus.Issued, 1000m), (issued.InvoiceNumber, issued.Status, issued.Total));
    }

    [Fact]
    public async Task Card_invoice_needs_no_account_and_a_paypal_invoice_needs_a_paypal_account()
    {
        using var app = await TestApp.StartAsync();
        await app.CompanyAndBankAccountAsync();
        var paypal = new PaymentAccount { Type = PaymentAccountType.PayPal, Label = "PayPal", AccountEmail = "kasa@branofen.pl" };
        await app.RunAsync<IConfigurationService>(x => x.SavePaymentAccountAsync(paypal));
        var customer = await app.CustomerAsync();
        var methods = await app.RunAsync<IConfigurationService, IReadOnlyList<PaymentMethod>>(x => x.GetPaymentMethodsAsync());
        // Each call creates a fresh draft, sets its method and account together, and saves it
        // before returning the id for issuing.
        async Task<Guid> DraftPaidByAsync(PaymentMethodType type, Guid? accountId)
        {
            var draft = await app.DraftAsync(customer.Id, ("Okno", 1, 100));
            (draft.PaymentMethodId, draft.PaymentAccountId) = (methods.Single(x => x.Type == type).Id, accountId);
            return (await app.RunAsync<IInvoiceDraftService, Invoice>(x => x.SaveDraftAsync(draft))).Id;
        }

        // A card-paid draft without an account issues normally.
        Assert.Equal(InvoiceStatus.Issued, (await app.IssueAsync(await DraftPaidByAsync(PaymentMethodType.Card, null))).Status);
        // The same draft paid by PayPal without an account is refused only at issue time.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(async () => await app.IssueAsync(await DraftPaidByAsync(PaymentMethodType.PayPal, null)));
        Assert.Equal("Wybierz rachunek/dane płatnicze dla tej formy płatności.", refused.Message);
        var issued = await app.IssueAsync(await DraftPaidByAsync(PaymentMethodType.PayPal, paypal.Id));
        // The snapshot text is built from the account's label, email and the invoice currency.
        Assert.Equal(("PayPal", "PayPal: kasa@branofen.pl (PLN)"), (issued.PaymentMethodSnapshot, issued.PaymentAccountSnapshot));
    }
}
