/*
 * Carries one validation finding: its severity, the field it concerns and a user-facing message.
 */
using QuadeRa.Domain.Enums;

namespace QuadeRa.Application.Invoices;

public sealed record InvoiceDraftValidationIssue(
    InvoiceDraftValidationSeverity Severity,
    string Field,
    string Message);
