/*
 * Holds the issues found while validating an invoice. HasErrors is true only when at least one
 * issue has Error severity, so warnings alone leave it false.
 */
namespace QuadeRa.Application.Validation;

public sealed record InvoiceValidationIssue(
    InvoiceValidationSeverity Severity,
    string Code,
    string Message);

public sealed class InvoiceValidationResult
{
    public List<InvoiceValidationIssue> Issues { get; } = [];
    public bool HasErrors => Issues.Any(issue => issue.Severity == InvoiceValidationSeverity.Error);
}
