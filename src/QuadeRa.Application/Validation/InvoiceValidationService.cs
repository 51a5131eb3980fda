/*
 * Checks an invoice before issue and gathers every problem into one result rather than throwing. A
 * missing number, customer or items, and bad item quantity or price, are errors. A missing due
 * date is only a warning, so it alone leaves HasErrors false.
 */
using QuadeRa.Domain.Entities;

namespace QuadeRa.Application.Validation;

public sealed class InvoiceValidationService : IInvoiceValidationService
{
    public InvoiceValidationResult ValidateForIssue(Invoice invoice)
    {
        var result = new InvoiceValidationResult();

        if (string.IsNullOrWhiteSpace(invoice.InvoiceNumber))
            result.Issues.Add(new InvoiceValidationIssue(InvoiceValidationSeverity.Error, "INVOICE_NUMBER_REQUIRED", "Invoice number is required."));

        // Either a customer snapshot or a customer id satisfies this rule; it is an error only
        // when both are missing.
        if (invoice.CustomerSnapshot is null && invoice.CustomerId is null)
            result.Issues.Add(new InvoiceValidationIssue(InvoiceValidationSeverity.Error, "CUSTOMER_REQUIRED", "Customer is required."));

        if (!invoice.Items.Any())
            result.Issues.Add(new InvoiceValidationIssue(InvoiceValidationSeverity.Error, "ITEMS_REQUIRED", "At least one invoice item is required."));

        // Each bad item adds its own issue, so two items with zero quantity give two
        // ITEM_QUANTITY_INVALID entries. An empty list skips this loop.
        foreach (var item in invoice.Items)
        {
            if (item.Quantity <= 0)
                result.Issues.Add(new InvoiceValidationIssue(InvoiceValidationSeverity.Error, "ITEM_QUANTITY_INVALID", "Item quantity must be greater than zero."));

            // A price of zero passes.
            if (item.UnitPrice < 0)
                result.Issues.Add(new InvoiceValidationIssue(InvoiceValidationSeverity.Error, "ITEM_PRICE_INVALID", "Item price cannot be negative."));
        }

        if (invoice.PaymentDueDate is null)
            result.Issues.Add(new InvoiceValidationIssue(InvoiceValidationSeverity.Warning, "DUE_DATE_MISSING", "Payment due date is missing."));

        return result;
    }
}
