/*
 * Recalculates each invoice line and sums the line totals. It also maps a payment method type to
 * the payment account type that method needs, and both invoice validators use that mapping.
 */
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;

namespace QuadeRa.Application.Invoices;

public static class InvoiceDraftCalculator
{
    public static decimal Recalculate(Invoice invoice)
    {
        foreach (var item in invoice.Items)
            item.Recalculate();

        // An invoice with no items gives 0, because Sum over an empty sequence returns zero.
        return invoice.Items.Sum(x => x.LineTotal);
    }

    public static PaymentAccountType? RequiredPaymentAccountType(PaymentMethodType methodType)
        => methodType switch
        {
            PaymentMethodType.BankTransfer => PaymentAccountType.Bank,
            PaymentMethodType.Blik => PaymentAccountType.Blik,
            PaymentMethodType.PayPal => PaymentAccountType.PayPal,
            _ => null
        };
}
