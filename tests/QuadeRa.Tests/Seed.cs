/*
 * Extension methods on TestApp that build test data by calling the same application services the
 * program uses. IssuedInvoiceAsync chains the others: first the company profile and bank account,
 * then a customer, then a draft with the given lines, which is finally issued. Every call goes
 * through RunAsync, so each step runs in a fresh scope and later steps see only what the earlier
 * ones saved.
 */
using QuadeRa.Application.Configuration;
using QuadeRa.Application.Customers;
using QuadeRa.Application.Invoices;
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;

namespace QuadeRa.Tests;

/// <summary>Data that the jobs start from, entered through the same services the windows use.</summary>
public static class Seed
{
    public const string Iban = "PL61109010140000071219812874";

    /// <summary>
    /// Saves the company profile and a default bank account before issuing, as IssuedInvoiceAsync
    /// always does.
    /// </summary>
    public static Task CompanyAndBankAccountAsync(this TestApp app) => app.RunAsync<IConfigurationService>(async config =>
    {
        await config.SaveCompanyProfileAsync(new CompanyProfile { Name = "Branofen Sp. z o.o.", Address = "ul. Lipowa 5", PostalCode = "15-424", City = "Białystok", TaxIdentifier = "5260001246" });
        await config.SavePaymentAccountAsync(new PaymentAccount { Type = PaymentAccountType.Bank, Label = "Rachunek główny", BankName = "Bank", Iban = Iban, IsDefault = true });
    });

    /// <summary>
    /// The default name is the one the PDF tests look for; the nip parameter lets a test add a
    /// second customer with the same name.
    /// </summary>
    public static Task<Customer> CustomerAsync(this TestApp app, string name = "Żabka Łódź S.A.", string nip = "7740001454") =>
        app.RunAsync<ICustomerService, Customer>(x => x.SaveAsync(new Customer { Name = name, Address = "ul. Piotrkowska 1", PostalCode = "90-001", City = "Łódź", TaxIdentifier = nip }));

    /// <summary>A new draft for the customer with the given lines (name, quantity, price), saved as the editor saves it.</summary>
    public static Task<Invoice> DraftAsync(this TestApp app, Guid customerId, params (string Name, decimal Quantity, decimal Price)[] lines) =>
        app.RunAsync<IInvoiceDraftService, Invoice>(async drafts =>
        {
            var invoice = await drafts.CreateNewDraftAsync();
            // The customer's data is copied into the draft before any lines are added.
            await drafts.ApplyCustomerSnapshotAsync(invoice, customerId);
            foreach (var line in lines)
                invoice.AddItem(new InvoiceItem { NameSnapshot = line.Name, Quantity = line.Quantity, UnitPrice = line.Price });
            return await drafts.SaveDraftAsync(invoice);
        });

    public static Task<Invoice> IssueAsync(this TestApp app, Guid invoiceId) =>
        app.RunAsync<IInvoiceIssueService, Invoice>(x => x.IssueAsync(invoiceId));

    public static async Task<Invoice> IssuedInvoiceAsync(this TestApp app, params (string Name, decimal Quantity, decimal Price)[] lines)
    {
        await app.CompanyAndBankAccountAsync();
        var customer = await app.CustomerAsync();
        var draft = await app.DraftAsync(customer.Id, lines);
        return await app.IssueAsync(draft.Id);
    }
}
