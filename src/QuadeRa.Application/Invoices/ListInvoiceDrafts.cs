/*
 * Flat read model for one row of an invoice listing, with a nullable customer name.
 */
using QuadeRa.Domain.Enums;

namespace QuadeRa.Application.Invoices;

public sealed record InvoiceDraftListItem(
    Guid Id,
    string InvoiceNumber,
    DateOnly IssueDate,
    string? CustomerName,
    decimal Total,
    string CurrencyCode,
    InvoiceStatus Status);
