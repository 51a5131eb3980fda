/*
 * Tests ICustomerPaymentService over a TestApp prepared with a company, bank account and customer.
 * Payments are saved, validated, searched and offered per customer and currency, then allocated to
 * invoice drafts. The amount each allocation may take is limited by both what remains of the
 * payment and what remains of the invoice. Issuing the draft turns reserved allocations into
 * settled ones, after which the payment can no longer be deleted, reduced below its settled sum,
 * or have those allocations removed.
 */
using QuadeRa.Application.Configuration;
using QuadeRa.Application.Payments;
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;

namespace QuadeRa.Tests.Infrastructure;

public sealed class PaymentJobTests
{
    /// <summary>
    /// Returns the app undisposed, so each caller takes ownership with a using declaration.
    /// methods[0] is the first seeded method, BankTransfer.
    /// </summary>
    private static async Task<(TestApp App, Guid CustomerId, Guid MethodId)> StartAsync()
    {
        var app = await TestApp.StartAsync();
        await app.CompanyAndBankAccountAsync();
        var customer = await app.CustomerAsync();
        var methods = await app.RunAsync<IConfigurationService, IReadOnlyList<PaymentMethod>>(x => x.GetPaymentMethodsAsync());
        return (app, customer.Id, methods[0].Id);
    }

    /// <summary>
    /// All payments fall in the same fixed month, so the day number alone orders them.
    /// </summary>
    private static Task<CustomerPayment> PayAsync(TestApp app, Guid customerId, Guid methodId, int day, decimal amount, string currency = "PLN", string? project = null) =>
        app.RunAsync<ICustomerPaymentService, CustomerPayment>(x => x.SaveAsync(new CustomerPayment { CustomerId = customerId, PaymentMethodId = methodId, Date = new DateOnly(2026, 12, day), Amount = amount, CurrencyCode = currency, ProjectOrService = project }));

    [Fact]
    public async Task Payments_are_validated_searched_offered_newest_first_and_allocated_to_a_draft_within_limits()
    {
        var (app, customerId, methodId) = await StartAsync();
        using var _ = app;
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => app.RunAsync<ICustomerPaymentService>(x => x.SaveAsync(new CustomerPayment { CustomerId = customerId, CurrencyCode = "zł" })));
        // Validation collects every problem into one message: missing date, zero amount, "zł" not
        // being an ISO 4217 code, and missing method.
        Assert.Equal("Data wpłaty jest wymagana. Kwota musi być większa od zera. Waluta musi mieć kod ISO 4217. Forma płatności jest wymagana.", refused.Message);
        // The padded project text is stored trimmed and is found by the search for "okna".
        var first = await PayAsync(app, customerId, methodId, 1, 500, project: " Zaliczka na okna ");
        var second = await PayAsync(app, customerId, methodId, 5, 300);
        var euro = await PayAsync(app, customerId, methodId, 6, 100, "eur");
        // This payment is cancelled when saved, so it is left out of the offered payments below.
        await app.RunAsync<ICustomerPaymentService>(x => x.SaveAsync(new CustomerPayment { CustomerId = customerId, PaymentMethodId = methodId, Date = new DateOnly(2026, 12, 7), Amount = 50, CancelledAtUtc = DateTimeOffset.UtcNow }));
        var draft = await app.DraftAsync(customerId, ("Okno", 1, 600));

        await app.RunAsync<ICustomerPaymentService>(async payments =>
        {
            var found = Assert.Single(await payments.SearchAsync(new CustomerPaymentSearchOptions("okna")));
            Assert.Equal((first.Id, "Zaliczka na okna", "Żabka Łódź S.A.", "BankTransfer", 500m), (found.Id, found.ProjectOrService, found.CustomerName, found.PaymentMethodName, found.AvailableAmount));
            // Only active PLN payments are offered, newest first: day 5 before day 1. The euro and
            // the cancelled payment are excluded.
            Assert.Equal([second.Id, first.Id], (await payments.GetAvailablePaymentsForCustomerAsync(customerId, "PLN")).Select(x => x.Id));

            // With no amount given, an allocation takes as much as fits. The first payment gives
            // all 500 against the 600 draft.
            Assert.Equal(500m, (await payments.AllocatePaymentToDraftAsync(draft.Id, first.Id)).AppliedAmount);
            var rest = await payments.AllocatePaymentToDraftAsync(draft.Id, second.Id);
            // Only 100 of the 300 is applied, because the invoice then has just 100 left.
            Assert.Equal(100m, rest.AppliedAmount);
            Assert.Equal("Waluta wpłaty nie zgadza się z walutą faktury.", (await Assert.ThrowsAsync<InvalidOperationException>(() => payments.AllocatePaymentToDraftAsync(draft.Id, euro.Id))).Message);
            // The first payment is fully used, so the amount that would fit is zero and is
            // refused.
            Assert.Equal("Kwota alokacji musi być większa od zera.", (await Assert.ThrowsAsync<InvalidOperationException>(() => payments.AllocatePaymentToDraftAsync(draft.Id, first.Id))).Message);
            // An explicit 250 exceeds the 200 still free on the second payment (300 − 100).
            Assert.Equal("Kwota alokacji przekracza dostępną kwotę wpłaty.", (await Assert.ThrowsAsync<InvalidOperationException>(() => payments.AllocatePaymentToDraftAsync(draft.Id, second.Id, 250))).Message);
            // The 600 invoice is covered in full, with nothing outstanding.
            Assert.Equal(new InvoicePaymentSummary(600, 600, 0, "PLN"), await payments.GetInvoicePaymentSummaryAsync(draft.Id));
            // Passing the draft's id leaves that draft's own allocations out of the count, so the
            // full 300 is available.
            Assert.Equal(300m, await payments.GetAvailableAmountAsync(second.Id, draft.Id));

            await payments.RemoveDraftAllocationAsync(rest.Id);
            Assert.Equal([first.Id], (await payments.GetDraftAllocationsAsync(draft.Id)).Select(x => x.CustomerPaymentId));
            // After the 100 allocation is removed, 150 is still refused: it fits the payment but
            // exceeds the 100 left on the invoice (600 − 500).
            Assert.Equal("Kwota alokacji przekracza pozostałą do zapłaty kwotę faktury.", (await Assert.ThrowsAsync<InvalidOperationException>(() => payments.AllocatePaymentToDraftAsync(draft.Id, second.Id, 150))).Message);
            await payments.ReleaseDraftAllocationsAsync(draft.Id);
            Assert.Empty(await payments.GetDraftAllocationsAsync(draft.Id));
            // Releasing all of the draft's allocations returns the first payment's full 500.
            Assert.Equal(500m, await payments.GetAvailableAmountAsync(first.Id));
        });
    }

    [Fact]
    public async Task Allocations_are_settled_when_the_invoice_is_issued_and_cancelled_payments_are_not_counted()
    {
        var (app, customerId, methodId) = await StartAsync();
        using var _ = app;
        var payment = await PayAsync(app, customerId, methodId, 1, 500);
        var later = await PayAsync(app, customerId, methodId, 2, 100);
        var draft = await app.DraftAsync(customerId, ("Okno", 1, 1000));
        // Only 400 of the 500 is reserved, so 100 stays free on this payment.
        var allocation = await app.RunAsync<ICustomerPaymentService, PaymentAllocation>(x => x.AllocatePaymentToDraftAsync(draft.Id, payment.Id, 400));
        await app.RunAsync<ICustomerPaymentService, PaymentAllocation>(x => x.AllocatePaymentToDraftAsync(draft.Id, later.Id));

        // Cancelled after its allocation was made, and before issuing, to show that cancelled
        // payments are not counted.
        later.CancelledAtUtc = DateTimeOffset.UtcNow;
        await app.RunAsync<ICustomerPaymentService>(x => x.SaveAsync(later));
        await app.IssueAsync(draft.Id);

        await app.RunAsync<ICustomerPaymentService>(async payments =>
        {
            // Of the 1000 only the 400 from the active payment counts, leaving 600 to pay; the
            // cancelled 100 is ignored.
            Assert.Equal(new InvoicePaymentSummary(1000, 400, 600, "PLN"), await payments.GetInvoicePaymentSummaryAsync(draft.Id));
            Assert.Equal(PaymentRecordStatus.Częściowo, await payments.GetStatusAsync(payment.Id));
            var row = (await payments.SearchAsync(new CustomerPaymentSearchOptions(Status: PaymentRecordStatus.Częściowo))).Single();
            // Issuing moved the 400 from reserved to settled, and 100 of the 500 is still
            // available.
            Assert.Equal((payment.Id, 400m, 0m, 100m), (row.Id, row.SettledAmount, row.ReservedAmount, row.AvailableAmount));
            // Once settled, an allocation can no longer be removed as a draft allocation.
            Assert.Equal("Można usuwać tylko draft allocation.", (await Assert.ThrowsAsync<InvalidOperationException>(() => payments.RemoveDraftAllocationAsync(allocation.Id))).Message);
            Assert.Equal("Nie można usunąć wpłaty z zatwierdzonym rozliczeniem.", (await Assert.ThrowsAsync<InvalidOperationException>(() => payments.DeleteAsync(payment.Id))).Message);
            // Lowering the amount to 300 is refused because 400 is already settled.
            Assert.Equal("Kwota wpłaty nie może być mniejsza niż już zatwierdzone rozliczenia.", (await Assert.ThrowsAsync<InvalidOperationException>(() => payments.SaveAsync(new CustomerPayment { Id = payment.Id, CustomerId = customerId, PaymentMethodId = methodId, Date = payment.Date, Amount = 300 }))).Message);
        });
    }
}
