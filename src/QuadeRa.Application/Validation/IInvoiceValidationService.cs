using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;

namespace QuadeRa.Application.Validation;

/// <summary>
/// Pure-domain validation gate for issue. Has no dependency on Microsoft.UI.Xaml, SQLite,
/// or System.IO: callers must pass an already-loaded <see cref="Invoice"/> with its
/// <see cref="Invoice.Items"/> populated. Persistence and filesystem state are out of scope.
///
/// For Correction documents the validator additionally requires a valid original reference,
/// an authorized original (issued, never archived for KorektaVat; issued for KorektaUsl), and
/// any per-type civil reason that current law requires.
/// </summary>
public interface IInvoiceValidationService
{
    /// <summary>
    /// Synchronous, matching the no-persistence rule above, so everything it checks must already be
    /// loaded.
    /// </summary>
    InvoiceValidationResult ValidateForIssue(Invoice invoice);
}

/// <summary>
/// Starts at 1, so a default value of 0 matches no named level; always set it explicitly.
/// </summary>
public enum InvoiceValidationSeverity
{
    Error = 1,
    Warning = 2,
    Info = 3
}
