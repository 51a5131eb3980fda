/*
 * Checks an invoice draft and collects every problem as an error-severity issue instead of
 * stopping at the first, so an empty list means the draft passed. Item checks run per line, so one
 * bad line can add several issues. A payment account is demanded only when a payment method type
 * is supplied and that type maps to an account type.
 */
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;

namespace QuadeRa.Application.Invoices;

public static class InvoiceDraftValidator
{
    public static IReadOnlyList<InvoiceDraftValidationIssue> Validate(Invoice invoice, PaymentMethodType? paymentMethodType = null)
    {
        var errors = new List<InvoiceDraftValidationIssue>();

        if (!invoice.CustomerId.HasValue && invoice.CustomerSnapshot is null)
            errors.Add(Error("Customer", "Wybierz odbiorcę."));

        // The type's default value counts as not entered.
        if (invoice.IssueDate == default)
            errors.Add(Error(nameof(invoice.IssueDate), "Data wystawienia jest wymagana."));

        if (string.IsNullOrWhiteSpace(invoice.CurrencyCode))
            errors.Add(Error("Currency", "Waluta jest wymagana."));

        if (!invoice.Items.Any())
            errors.Add(Error("Items", "Dodaj przynajmniej jedną pozycję."));

        foreach (var item in invoice.Items)
        {
            if (string.IsNullOrWhiteSpace(item.NameSnapshot))
                errors.Add(Error("ItemName", "Nazwa pozycji jest wymagana."));

            if (item.Quantity <= 0)
                errors.Add(Error(nameof(item.Quantity), "Ilość musi być większa od zera."));

            if (item.UnitPrice < 0)
                errors.Add(Error(nameof(item.UnitPrice), "Cena nie może być ujemna."));
        }

        if (!invoice.PaymentDueDate.HasValue)
            errors.Add(Error(nameof(invoice.PaymentDueDate), "Termin płatności jest wymagany."));

        // With no method type, or with a method outside BankTransfer, Blik and PayPal, no account
        // is required.
        if (paymentMethodType.HasValue && InvoiceDraftCalculator.RequiredPaymentAccountType(paymentMethodType.Value).HasValue)
        {
            if (!invoice.PaymentAccountId.HasValue)
                errors.Add(Error("PaymentAccount", "Wybierz rachunek/dane płatnicze dla tej formy płatności."));
        }

        return errors;
    }

    private static InvoiceDraftValidationIssue Error(string field, string message)
        => new(InvoiceDraftValidationSeverity.Error, field, message);
}
