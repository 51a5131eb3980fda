/*
 * Checks an invoice before saving and collects every error issue instead of stopping early, so an
 * empty result means the invoice passed. It repeats the draft checks and adds checks for seller
 * setup, document type and payment method selection. It also checks that the chosen account's type
 * matches the type the method requires. Callers pass the seller flag and the resolved method and
 * account types, because the invoice carries the method and account as IDs.
 */
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;

namespace QuadeRa.Application.Invoices;

public static class InvoiceSaveValidator
{
    public static IReadOnlyList<InvoiceDraftValidationIssue> Validate(
        Invoice invoice,
        bool sellerConfigured,
        PaymentMethodType? paymentMethodType = null,
        PaymentAccountType? paymentAccountType = null)
    {
        var errors = new List<InvoiceDraftValidationIssue>();

        if (!sellerConfigured)
            errors.Add(Error("Seller", "Uzupełnij dane firmy w konfiguracji."));

        if (!invoice.CustomerId.HasValue && invoice.CustomerSnapshot is null)
            errors.Add(Error("Customer", "Wybierz odbiorcę."));

        if (invoice.IssueDate == default)
            errors.Add(Error("IssueDate", "Data wystawienia jest wymagana."));

        if (string.IsNullOrWhiteSpace(invoice.CurrencyCode))
            errors.Add(Error("Currency", "Waluta jest wymagana."));

        // Any enum value other than these three is rejected.
        if (invoice.DocumentType is not (InvoiceDocumentType.Invoice or InvoiceDocumentType.Proforma or InvoiceDocumentType.Correction))
            errors.Add(Error("DocumentType", "Wybierz typ dokumentu."));

        if (!invoice.PaymentMethodId.HasValue)
            errors.Add(Error("PaymentMethod", "Wybierz formę płatności."));

        if (!invoice.PaymentDueDate.HasValue)
            errors.Add(Error("PaymentDueDate", "Uzupełnij termin płatności."));

        // Both account checks are skipped when no method type is passed, even if PaymentMethodId
        // is set.
        if (paymentMethodType.HasValue)
        {
            var requiredAccountType = InvoiceDraftCalculator.RequiredPaymentAccountType(paymentMethodType.Value);
            if (requiredAccountType.HasValue && !invoice.PaymentAccountId.HasValue)
                errors.Add(Error("PaymentAccount", "Wybierz rachunek dla tej formy płatności."));

            // This check needs both types to be known. For example, BankTransfer requires Bank, so
            // a PayPal account yields this error, while an unknown account type adds nothing here.
            if (requiredAccountType.HasValue && paymentAccountType.HasValue && paymentAccountType != requiredAccountType)
                errors.Add(Error("PaymentAccount", "Wybrany rachunek nie pasuje do formy płatności."));
        }

        if (!invoice.Items.Any())
            errors.Add(Error("Items", "Brak pozycji faktury. Dodaj co najmniej jedną usługę lub produkt."));

        foreach (var item in invoice.Items)
        {
            if (string.IsNullOrWhiteSpace(item.NameSnapshot))
                errors.Add(Error("ItemName", "Nazwa pozycji jest wymagana."));

            if (item.Quantity <= 0)
                errors.Add(Error("Quantity", "Ilość musi być większa od zera."));

            if (item.UnitPrice < 0)
                errors.Add(Error("UnitPrice", "Cena nie może być ujemna."));
        }

        return errors;
    }

    private static InvoiceDraftValidationIssue Error(string field, string message)
        => new(InvoiceDraftValidationSeverity.Error, field, message);
}
