/*
 * Holds the application-wide defaults and pairs them with a preview of invoice numbering. The
 * settings class is mutable: the constructor seeds all four values and each property can be
 * reassigned afterwards. The preview record carries a current example next to the next number.
 */
using QuadeRa.Domain.Enums;

namespace QuadeRa.Application.Configuration;

public sealed record InvoiceNumberPreview(string CurrentExample, string NextNumber);

public sealed class ApplicationSettingsDto
{
    public ApplicationSettingsDto(
        string defaultCurrencyCode,
        LanguageMode defaultLanguage,
        int? defaultPaymentDueDays,
        bool askBeforeClose)
    {
        DefaultCurrencyCode = defaultCurrencyCode;
        DefaultLanguage = defaultLanguage;
        DefaultPaymentDueDays = defaultPaymentDueDays;
        AskBeforeClose = askBeforeClose;
    }

    public string DefaultCurrencyCode { get; set; }
    public LanguageMode DefaultLanguage { get; set; }
    public int? DefaultPaymentDueDays { get; set; }
    public bool AskBeforeClose { get; set; }
}
