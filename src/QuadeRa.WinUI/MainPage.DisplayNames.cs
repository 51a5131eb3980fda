/*
 * Display helpers for MainPage: they map payment enums to Polish labels, wrap customer list items
 * as options that show their name, match countries against the stored last-customer country code,
 * and restore the GUS button's content after a short delay.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using QuadeRa.Application.Configuration;
using QuadeRa.Application.Customers;
using QuadeRa.Application.Invoices;
using QuadeRa.Application.Products;
using QuadeRa.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace RenveDex;

public sealed partial class MainPage
{
    private sealed record DialogFieldLayout(int Row, int Column, int ColumnSpan, int NarrowRow);

    /// <summary>
    /// Any value not listed, including future enum members, falls back to a generic label.
    /// </summary>
    private static string PaymentMethodName(PaymentMethodType type) => type switch
    {
        PaymentMethodType.BankTransfer => "Przelew",
        PaymentMethodType.Cash => "Gotówka",
        PaymentMethodType.Card => "Karta",
        PaymentMethodType.Blik => "BLIK",
        PaymentMethodType.PayPal => "PayPal",
        _ => "Inna forma płatności"
    };

    private static string PaymentAccountName(PaymentAccountType type) => type switch
    {
        PaymentAccountType.Bank => "Rachunek bankowy",
        PaymentAccountType.Blik => "BLIK",
        PaymentAccountType.PayPal => "PayPal",
        _ => "Rachunek"
    };

    private sealed partial record CustomerOption(Guid Id, string DisplayName, string? NewName = null)
    {
        /// <summary>
        /// Controls that render items through ToString show the customer name.
        /// </summary>
        public override string ToString() => DisplayName;
        /// <summary>
        /// NewName stays null for options built from existing customers.
        /// </summary>
        public static CustomerOption From(CustomerListItem item) => new(item.Id, item.Name);
    }

    /// <summary>
    /// Uses case-sensitive ordinal string equality.
    /// </summary>
    private bool MatchesLastCustomerCountry(CountryOption x) => x.Code == _lastCustomerCountryCode;

    private async Task RestoreGusButtonContentAsync(object content)
    {
        await Task.Delay(1800);
        // Queued on the page's dispatcher so the button is updated on the UI thread.
        DispatcherQueue.TryEnqueue(() => GusButton.Content = content);
    }
}
