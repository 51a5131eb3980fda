using QuadeRa.Application.Configuration;

namespace QuadeRa.Infrastructure.Invoices;

/// <summary>Stopka jest drukowana, dopóki ustawienie "InvoiceFooterEnabled" nie jest wyłączone (False).</summary>
internal static class InvoiceFooterSetting
{
    /// <summary>
    /// A missing setting counts as enabled. Only "False", in any letter case, turns the footer off.
    /// </summary>
    public static async Task<bool> IsInvoiceFooterEnabledAsync(this IConfigurationService configuration, CancellationToken cancellationToken)
        => !string.Equals(await configuration.GetSettingAsync("InvoiceFooterEnabled", cancellationToken), "False", StringComparison.OrdinalIgnoreCase);
}
