/*
 * Holds one row of an invoice list: id, number, customer name, document type, dates, total and
 * financial impact with currency, payment and invoice status, and an archive flag.
 */
using QuadeRa.Domain.Enums;

namespace QuadeRa.Application.Invoices;

public sealed record InvoiceRegisterItem(
    Guid Id,
    string InvoiceNumber,
    string? CustomerName,
    InvoiceDocumentType DocumentType,
    DateOnly IssueDate,
    DateOnly? PaymentDueDate,
    decimal Total,
    decimal FinancialImpact,
    string CurrencyCode,
    InvoicePaymentStatus PaymentStatus,
    InvoiceStatus Status,
    bool IsArchived);
