/*
 * Exercises IConfigurationService end to end through a TestApp. Each RunAsync block writes, and a
 * later block reads back, so persistence is checked rather than in-memory state. Covered areas are
 * the single company profile, application settings and free-form settings, the seeded payment
 * methods, and payment accounts with validation, normalisation and per-type defaults. Numbering
 * sequences per document type are checked through InvoiceNumberFormatter previews. Several tests
 * also build a customer, a company with a bank account, and drafts through TestApp helpers to see
 * how configuration changes reach invoices.
 */
using QuadeRa.Application.Configuration;
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;

namespace QuadeRa.Tests.Infrastructure;

public sealed class ConfigurationJobTests
{
    [Fact]
    public async Task Company_profile_and_settings_are_saved_and_read_back()
    {
        using var app = await TestApp.StartAsync();
        await app.RunAsync<IConfigurationService>(async config =>
        {
            // A fresh app starts with no company profile.
            Assert.Null(await config.GetCompanyProfileAsync());
            await config.SaveCompanyProfileAsync(new CompanyProfile { Name = "Pierwsza", VatStatus = VatStatus.Registered, LogoAlignment = LogoAlignment.Right });
            // The second save replaces the first rather than adding a profile; the read-back shows
            // "Druga" with its city.
            await config.SaveCompanyProfileAsync(new CompanyProfile { Name = "Druga", City = "Gdańsk", VatStatus = VatStatus.Registered, LogoAlignment = LogoAlignment.Right });

            var defaults = await config.GetSettingsAsync();
            // Settings read before any save come back as defaults: PLN, Polish, 7 payment days and
            // the close prompt on.
            Assert.Equal(("PLN", LanguageMode.Polish, 7, true), (defaults.DefaultCurrencyCode, defaults.DefaultLanguage, defaults.DefaultPaymentDueDays, defaults.AskBeforeClose));
            await config.SaveSettingsAsync(new ApplicationSettingsDto("EUR", LanguageMode.English, 14, false));
            await config.SaveSettingAsync("InvoiceAccentColor", "#112233");
            // Saving the same key twice overwrites, so only "#445566" is read back.
            await config.SaveSettingAsync("InvoiceAccentColor", "#445566");
        });

        await app.RunAsync<IConfigurationService>(async config =>
        {
            var profile = await config.GetCompanyProfileAsync();
            Assert.Equal(("Druga", "Gdańsk", VatStatus.Registered, LogoAlignment.Right), (profile!.Name, profile.City, profile.VatStatus, profile.LogoAlignment));
            var settings = await config.GetSettingsAsync();
            Assert.Equal(("EUR", LanguageMode.English, 14, false), (settings.DefaultCurrencyCode, settings.DefaultLanguage, settings.DefaultPaymentDueDays, settings.AskBeforeClose));
            Assert.Equal("#445566", await config.GetSettingAsync("InvoiceAccentColor"));
            // A key that was never saved reads as null.
            Assert.Null(await config.GetSettingAsync("InvoiceFooterText"));
        });
    }

    [Fact]
    public async Task Payment_methods_are_seeded_once_and_keep_one_default()
    {
        using var app = await TestApp.StartAsync();
        var methods = await app.RunAsync<IConfigurationService, IReadOnlyList<PaymentMethod>>(x => x.GetPaymentMethodsAsync());
        // Seven methods are seeded in this fixed order, with BankTransfer as the only default.
        Assert.Equal([PaymentMethodType.BankTransfer, PaymentMethodType.Cash, PaymentMethodType.Blik, PaymentMethodType.Card, PaymentMethodType.Zaliczka, PaymentMethodType.PaymentLink, PaymentMethodType.PayPal], methods.Select(x => x.Type));
        Assert.Equal(PaymentMethodType.BankTransfer, Assert.Single(methods, x => x.IsDefault).Type);

        // Index 2 is Blik in the seeded order, and index 5 is PaymentLink. Flagging Blik as a
        // second default tests how the save resolves two defaults.
        methods[2].IsDefault = true;
        methods[5].IsActive = false;
        await app.RunAsync<IConfigurationService>(x => x.SavePaymentMethodsAsync(methods));

        var saved = await app.RunAsync<IConfigurationService, IReadOnlyList<PaymentMethod>>(x => x.GetPaymentMethodsAsync());
        Assert.Equal(7, saved.Count);
        // After the save there are still seven methods, so nothing is reseeded. BankTransfer
        // remains the single default, so Blik's new flag does not win.
        Assert.Equal(PaymentMethodType.BankTransfer, Assert.Single(saved, x => x.IsDefault).Type);
        Assert.False(saved[5].IsActive);
    }

    [Fact]
    public async Task Payment_accounts_are_validated_kept_one_default_per_type_deactivated_and_removed()
    {
        using var app = await TestApp.StartAsync();
        var first = new PaymentAccount { Type = PaymentAccountType.Bank, Label = "Główny", Iban = Seed.Iban, IsDefault = true };
        // This number has spaces, no country prefix and a lower-case currency, to test
        // normalisation. It is also marked default although a default bank account already exists.
        var nrb = new PaymentAccount { Type = PaymentAccountType.Bank, Label = "Euro", Iban = "61 1090 1014 0000 0712 1981 2874", CurrencyCode = "eur", Description = "Konto walutowe", IsDefault = true };
        await app.RunAsync<IConfigurationService>(async config =>
        {
            await config.SavePaymentAccountAsync(first);
            await config.SavePaymentAccountAsync(nrb);
            await config.SavePaymentAccountAsync(new PaymentAccount { Type = PaymentAccountType.Blik, Label = "BLIK", PhoneNumber = "600 100 200", IsDefault = true });
            await config.SavePaymentAccountAsync(new PaymentAccount { Type = PaymentAccountType.PayPal, Label = "PayPal", AccountEmail = "kasa@branofen.pl" });
            // Differs from the accepted IBAN only in the last digit, and is refused with the
            // user-facing message checked next.
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => config.SavePaymentAccountAsync(new PaymentAccount { Type = PaymentAccountType.Bank, Label = "Zły", Iban = "PL61109010140000071219812875" }));
            Assert.Equal("Podaj poprawny numer IBAN / rachunku bankowego.", refused.Message);
        });

        var customer = await app.CustomerAsync();
        // Adds one more bank account, "Rachunek główny", which the later default assertion shows
        // becomes the bank default.
        await app.CompanyAndBankAccountAsync();
        var draft = await app.DraftAsync(customer.Id, ("Usługa", 1, 100));

        await app.RunAsync<IConfigurationService>(async config =>
        {
            var accounts = await config.GetPaymentAccountsAsync();
            // Five accounts: the two bank accounts saved here, BLIK, PayPal and the account added
            // by CompanyAndBankAccountAsync; the refused one was not stored.
            Assert.Equal(5, accounts.Count);
            // One default per type: BLIK for Blik, and the most recently saved default bank
            // account for Bank, whose default clears the earlier two.
            Assert.Equal(["BLIK", "Rachunek główny"], accounts.Where(x => x.IsDefault).Select(x => x.Label).Order());
            var euro = await config.GetPaymentAccountByIdAsync(nrb.Id);
            // Normalised: spaces removed and "PL" prefixed to give "PL61109010140000071219812874",
            // and "eur" upper-cased to "EUR".
            Assert.Equal((PaymentAccountType.Bank, "PL61109010140000071219812874", "EUR", "Konto walutowe"), (euro!.Type, euro.NormalizedIban, euro.CurrencyCode, euro.Description));

            // Delete only deactivates; the account is still returned by id, with IsActive false.
            await config.DeletePaymentAccountAsync(nrb.Id);
            Assert.False((await config.GetPaymentAccountByIdAsync(nrb.Id))!.IsActive);
            // The draft took the default bank account, and Remove deletes it outright, so the
            // lookup by id returns null.
            await config.RemovePaymentAccountAsync(draft.PaymentAccountId!.Value);
            Assert.Null(await config.GetPaymentAccountByIdAsync(draft.PaymentAccountId.Value));
        });
        // Removing the account also clears the reference on the draft that used it.
        Assert.Null((await app.RunAsync<QuadeRa.Application.Invoices.IInvoiceDraftService, Invoice?>(x => x.GetDraftAsync(draft.Id)))!.PaymentAccountId);
    }

    [Fact]
    public async Task Numbering_has_one_sequence_per_document_type_with_a_preview()
    {
        using var app = await TestApp.StartAsync();
        // Previews depend on today's date, so expected numbers are built from the current year and
        // month.
        var year = DateTime.Today.Year;
        await app.RunAsync<IConfigurationService>(async config =>
        {
            var invoice = await config.GetInvoiceSequenceAsync();
            var proforma = await config.GetInvoiceSequenceAsync(InvoiceDocumentType.Proforma);
            var correction = await config.GetInvoiceSequenceAsync(InvoiceDocumentType.Correction);
            // The seeded invoice sequence previews 230 as its next number, while the proforma
            // sequence starts at 1.
            Assert.Equal($"Inv {year}/230", InvoiceNumberFormatter.Preview(invoice, DateOnly.FromDateTime(DateTime.Today)).NextNumber);
            Assert.Equal($"Proforma {year}/1", InvoiceNumberFormatter.Preview(proforma, DateOnly.FromDateTime(DateTime.Today)).NextNumber);
            Assert.Equal("Korekta", correction.Prefix);

            proforma.Prefix = "PF";
            proforma.Mode = InvoiceSequenceMode.Monthly;
            proforma.Format = "{PREFIX}/{YEAR}/{MONTH}/{NUMBER}";
            // With LastNumber 41 the next number is 42. In Monthly mode the format fills the month
            // with two digits, so a March preview reads "PF/{year}/03/42".
            proforma.LastNumber = 41;
            await config.SaveInvoiceSequenceAsync(proforma);
        });

        var saved = await app.RunAsync<IConfigurationService, InvoiceSequence>(x => x.GetInvoiceSequenceAsync(InvoiceDocumentType.Proforma));
        Assert.Equal(InvoiceSequenceMode.Monthly, saved.Mode);
        Assert.Equal($"PF/{year}/{DateTime.Today.Month:00}/42", InvoiceNumberFormatter.Preview(saved, DateOnly.FromDateTime(DateTime.Today)).NextNumber);
    }
}
