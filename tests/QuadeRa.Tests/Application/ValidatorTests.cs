/*
 * Unit tests that call the application's static validators and formatters directly, with no
 * database or services. They cover NIP and IBAN checks, payment-account normalisation and per-type
 * rules, customer and invoice-save validation, and invoice number formatting. Where validation
 * fails, the tests assert the exact Field names in order. A change to the order in which a
 * validator reports issues therefore breaks these tests, even when the same problems are found.
 */
using QuadeRa.Application.Configuration;
using QuadeRa.Application.Customers;
using QuadeRa.Application.Invoices;
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;

namespace QuadeRa.Tests.Application;

public sealed class ValidatorTests
{
    /// <summary>
    /// Under the NIP weights 6,5,7,2,3,4,5,6,7 on the first nine digits, 5260001246 sums to 127,
    /// remainder 6 modulo 11, which matches its last digit, so ending in 7 fails. 1000000160 sums
    /// to 54, remainder 10, which no single check digit can match. Dashes, spaces and a PL prefix
    /// are accepted, and nine digits are refused.
    /// </summary>
    [Theory]
    [InlineData("526-000-12-46", true)]
    [InlineData("PL 5260001246", true)]
    [InlineData("5260001247", false)]
    [InlineData("1000000160", false)]
    [InlineData("526000124", false)]
    public void Polish_nip_is_normalized_and_checksummed(string nip, bool valid)
        => Assert.Equal(valid, PolishNipValidator.IsValid(nip));

    /// <summary>
    /// Lower case and spaces are accepted. The failing cases are a changed last digit that breaks
    /// the mod 97 check, a Polish number cut short for its country, and a number with no two-letter
    /// country code.
    /// </summary>
    [Theory]
    [InlineData("pl61 1090 1014 0000 0712 1981 2874", true)]
    [InlineData("GB29NWBK60161331926819", true)]
    [InlineData("PL61109010140000071219812875", false)]
    [InlineData("PL6110901014", false)]
    [InlineData("1261109010140000071219812874", false)]
    public void Iban_checks_country_length_and_mod97(string iban, bool valid)
        => Assert.Equal(valid, IbanValidator.IsValid(iban));

    [Fact]
    public void Bank_account_takes_nrb_as_polish_iban_and_refuses_a_wrong_number()
    {
        // Normalize trims the label, upper-cases the currency and turns a bare 26-digit NRB into a
        // PL IBAN. It also clears the phone number, which a bank account does not keep.
        var account = new PaymentAccount { Type = PaymentAccountType.Bank, Label = " Główny ", CurrencyCode = "pln", Iban = "61 1090 1014 0000 0712 1981 2874", PhoneNumber = "600100200" };
        PaymentAccountValidator.Normalize(account);
        Assert.Empty(PaymentAccountValidator.Validate(account));
        Assert.Equal(("Główny", "PLN", "PL61109010140000071219812874", null), (account.Label, account.CurrencyCode, account.Iban, account.PhoneNumber));

        // Set after Normalize, so this checks that Validate alone rejects the wrong check digit.
        account.Iban = "PL61109010140000071219812875";
        var issue = Assert.Single(PaymentAccountValidator.Validate(account));
        Assert.Equal(("Iban", "Podaj poprawny numer IBAN / rachunku bankowego."), (issue.Field, issue.Message));

        // An empty bank account reports the missing label under the field Name, then Currency,
        // then Iban, in that order.
        Assert.Equal(["Name", "Currency", "Iban"], PaymentAccountValidator.Validate(new PaymentAccount { Type = PaymentAccountType.Bank, CurrencyCode = "" }).Select(x => x.Field));
    }

    [Theory]
    [InlineData("0048 600 100 200", "+48600100200", true)]
    [InlineData("600100200", "600100200", true)]
    [InlineData("firma.blik", "firma.blik", true)]
    [InlineData("a!", "a!", false)]
    public void Blik_account_needs_a_phone_or_alias(string value, string normalized, bool valid)
    {
        // Normalize clears the IBAN of a BLIK account and turns the 0048 prefix into +48. An alias
        // with a dot is kept as given, but a value like a! fails validation.
        var account = new PaymentAccount { Type = PaymentAccountType.Blik, Label = "BLIK", PhoneNumber = value, Iban = "PL61109010140000071219812874" };
        PaymentAccountValidator.Normalize(account);
        Assert.Equal((normalized, null), (account.PhoneNumber, account.Iban));
        Assert.Equal(valid, PaymentAccountValidator.Validate(account).Count == 0);

        // Put back without normalising, the IBAN itself becomes an error for BLIK, whatever the
        // phone value.
        account.Iban = "PL61109010140000071219812874";
        Assert.Contains(PaymentAccountValidator.Validate(account), x => x.Message == "BLIK nie może używać pola rachunku bankowego.");
    }

    [Fact]
    public void PayPal_account_needs_a_valid_email()
    {
        var account = new PaymentAccount { Type = PaymentAccountType.PayPal, Label = "PayPal", AccountEmail = "kasa@firma.pl" };
        Assert.Empty(PaymentAccountValidator.Validate(account));
        // kasa@firma is refused, and Email is the only field reported.
        account.AccountEmail = "kasa@firma";
        Assert.Equal("Email", Assert.Single(PaymentAccountValidator.Validate(account)).Field);
    }

    [Fact]
    public void Customer_needs_address_a_valid_email_and_a_valid_nip_for_a_polish_company()
    {
        var customer = new Customer { Name = "Klient", Address = "ul. Długa 1", PostalCode = "00-001", City = "Warszawa", CountryCode = "PL", Email = "biuro@klient.pl", TaxIdentifier = "5260001246" };
        Assert.Empty(CustomerValidator.Validate(customer));

        // The default customer type has its NIP checked. A wrong check digit and a double @ give
        // two issues, Email before TaxIdentifier.
        customer.TaxIdentifier = "5260001247";
        customer.Email = "biuro@@klient.pl";
        Assert.Equal(["Email", "TaxIdentifier"], CustomerValidator.Validate(customer).Select(x => x.Field));

        // For a private person the same bad NIP is no longer reported; only the domain ending in a
        // digit fails.
        customer.Type = CustomerType.PrivatePerson;
        customer.Email = "biuro@klient.p1";
        Assert.Equal(["Email"], CustomerValidator.Validate(customer).Select(x => x.Field));

        // Email and tax id raise nothing when empty, and a three-letter country code is rejected
        // like a missing one.
        Assert.Equal(["Name", "Address", "PostalCode", "City", "CountryCode"], CustomerValidator.Validate(new Customer { CountryCode = "POL" }).Select(x => x.Field));
    }

    [Fact]
    public void Invoice_number_is_formatted_from_the_sequence()
    {
        // With no format, the trimmed prefix is followed by year/number. In the given format, a
        // null prefix leaves no stray spaces and the month is padded to two digits.
        Assert.Equal("Inv 2026/230", InvoiceNumberFormatter.Format(null, " Inv ", 2026, null, 230));
        Assert.Equal("2026/03/7", InvoiceNumberFormatter.Format("{PREFIX} {YEAR} / {MONTH} / {NUMBER}", null, 2026, 3, 7));

        // The preview takes month 2 from the sequence rather than from the December date, and the
        // year from the date. CurrentExample shows LastNumber 9, and NextNumber shows 10.
        var preview = InvoiceNumberFormatter.Preview(new InvoiceSequence { Prefix = "FV", Format = "{PREFIX}/{MONTH}/{NUMBER}/{YEAR}", LastNumber = 9, Month = 2 }, new DateOnly(2026, 12, 10));
        Assert.Equal(("FV/02/9/2026", "FV/02/10/2026"), (preview.CurrentExample, preview.NextNumber));
    }

    [Theory]
    [InlineData(InvoiceDocumentType.Invoice)]
    [InlineData(InvoiceDocumentType.Proforma)]
    [InlineData(InvoiceDocumentType.Correction)]
    public void Save_validator_lets_every_document_type_through(InvoiceDocumentType type)
    {
        // A complete invoice: customer, both dates, method, account and one priced item, with a
        // bank account matching a bank transfer.
        var invoice = new Invoice { DocumentType = type, CustomerId = Guid.NewGuid(), IssueDate = new DateOnly(2026, 12, 10), PaymentDueDate = new DateOnly(2026, 12, 17), PaymentMethodId = Guid.NewGuid(), PaymentAccountId = Guid.NewGuid() };
        invoice.AddItem(new InvoiceItem { NameSnapshot = "Usługa", Quantity = 1, UnitPrice = 100 });
        Assert.Empty(InvoiceSaveValidator.Validate(invoice, true, PaymentMethodType.BankTransfer, PaymentAccountType.Bank));
    }

    [Fact]
    public void Save_validator_reports_missing_data_and_a_mismatched_account()
    {
        // Several problems at once: blank currency; no customer, dates or method; a Blik method
        // paired with a bank account; and an item with no name, zero quantity and negative price.
        // Passing false as the second argument adds the Seller issue.
        var invoice = new Invoice { CurrencyCode = " ", PaymentAccountId = Guid.NewGuid() };
        invoice.AddItem(new InvoiceItem { Quantity = 0, UnitPrice = -1 });

        var fields = InvoiceSaveValidator.Validate(invoice, false, PaymentMethodType.Blik, PaymentAccountType.Bank).Select(x => x.Field);

        Assert.Equal(["Seller", "Customer", "IssueDate", "Currency", "PaymentMethod", "PaymentDueDate", "PaymentAccount", "ItemName", "Quantity", "UnitPrice"], fields);
        // Called without an account type and with no PaymentAccountId, a bank transfer asks for an
        // account to be chosen.
        Assert.Contains(InvoiceSaveValidator.Validate(new Invoice(), true, PaymentMethodType.BankTransfer), x => x.Message == "Wybierz rachunek dla tej formy płatności.");
    }
}
