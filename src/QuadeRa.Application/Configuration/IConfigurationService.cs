/*
 * Declares the asynchronous contract for reading and saving application configuration: the company
 * profile, payment methods and accounts, invoice numbering sequences, and settings held both as
 * one ApplicationSettingsDto and as individual string values by key. Every member takes an
 * optional cancellation token. Nullable return types mark lookups that may find nothing. The
 * invoice sequence getters are declared non-nullable, so callers get a sequence object back.
 */
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;

namespace QuadeRa.Application.Configuration;

public interface IConfigurationService
{
    /// <summary>
    /// The nullable result lets an implementation report that no company profile is stored yet, so
    /// callers must handle null.
    /// </summary>
    Task<CompanyProfile?> GetCompanyProfileAsync(CancellationToken cancellationToken = default);

    Task SaveCompanyProfileAsync(CompanyProfile profile, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PaymentMethod>> GetPaymentMethodsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Ensures the baseline set of payment methods exists in storage.
    /// Each requested code is inserted if missing; existing records are left untouched
    /// so user customizations (LocalizedName, Details) survive.
    /// </summary>
    Task SeedPaymentMethodsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Payment methods are saved as a whole collection in one call, while payment accounts are
    /// saved one at a time through SavePaymentAccountAsync.
    /// </summary>
    Task SavePaymentMethodsAsync(
        IEnumerable<PaymentMethod> methods,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PaymentAccount>> GetPaymentAccountsAsync(CancellationToken cancellationToken = default);

    Task<PaymentAccount?> GetPaymentAccountByIdAsync(Guid id, CancellationToken cancellationToken = default);

    Task SavePaymentAccountAsync(PaymentAccount account, CancellationToken cancellationToken = default);

    Task<InvoiceSequence> GetInvoiceSequenceAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// This overload picks the sequence for a given document type, while the parameterless overload
    /// above takes no type.
    /// </summary>
    Task<InvoiceSequence> GetInvoiceSequenceAsync(
        InvoiceDocumentType documentType,
        CancellationToken cancellationToken = default);

    Task DeletePaymentAccountAsync(Guid id, CancellationToken cancellationToken = default);

    Task RemovePaymentAccountAsync(Guid id, CancellationToken cancellationToken = default);

    Task SaveInvoiceSequenceAsync(InvoiceSequence sequence, CancellationToken cancellationToken = default);

    Task<ApplicationSettingsDto> GetSettingsAsync(CancellationToken cancellationToken = default);

    Task SaveSettingsAsync(ApplicationSettingsDto settings, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gives string-keyed access to single settings next to the typed DTO pair above; the nullable
    /// result lets a missing key come back as null.
    /// </summary>
    Task<string?> GetSettingAsync(string key, CancellationToken cancellationToken = default);

    Task SaveSettingAsync(string key, string value, CancellationToken cancellationToken = default);
}
