/*
 * Tests domain rules on the entities themselves, with no services. They cover line numbering and
 * totals of invoice items, what Issue fills in and refuses, and the validate-then-commit steps of
 * a payment allocation.
 */
using QuadeRa.Domain.Entities;
using QuadeRa.Domain.Enums;

namespace QuadeRa.Tests.Domain;

public sealed class InvoiceRulesTests
{
    [Fact]
    public void Items_are_numbered_and_totalled_with_rounding_to_grosze()
    {
        var invoice = new Invoice();
        // 3 × 0.335 = 1.005 must become 1.01, so a half grosz rounds up rather than to even. The
        // total is then 1.01 + 15 + 2 × 120 = 256.01.
        invoice.AddItem(new InvoiceItem { NameSnapshot = "A", Quantity = 3, UnitPrice = 0.335m });
        invoice.AddItem(new InvoiceItem { NameSnapshot = "B", Quantity = 1.5m, UnitPrice = 10m });
        var product = new ProductService { Id = Guid.NewGuid(), Name = "Usługa", DefaultUnit = "godz.", DefaultUnitPrice = 120m };
        // An item made from the catalog entry takes its id, unit and default price.
        invoice.AddItem(product.CreateInvoiceItem(2));

        Assert.Equal([1, 2, 3], invoice.Items.Select(x => x.LineNumber));
        Assert.Equal(1.01m, invoice.Items.First().LineTotal);
        Assert.Equal(256.01m, invoice.Total);
        Assert.Equal(product.Id, invoice.Items.Last().ProductServiceId);
        Assert.Equal("godz.", invoice.Items.Last().UnitSnapshot);

        // RenumberItems rewrites numbers from 1 in list order, whatever they were before.
        invoice.Items.First().LineNumber = 7;
        invoice.RenumberItems();
        Assert.Equal([1, 2, 3], invoice.Items.Select(x => x.LineNumber));

        invoice.ClearItems();
        Assert.Equal(0m, invoice.Total);
    }

    [Fact]
    public void Issue_takes_seller_snapshot_keeps_edited_customer_snapshot_and_refuses_a_second_issue()
    {
        var company = new CompanyProfile { Name = "Firma", TaxIdentifier = "5260001246", VatStatus = VatStatus.Registered };
        var customer = new Customer { Id = Guid.NewGuid(), Name = "Klient", City = "Białystok" };
        var issuedAt = DateTimeOffset.UtcNow;
        var invoice = new Invoice();

        // Issue sets the status and time, takes the customer id and fills seller and customer
        // snapshots from the profile and customer.
        invoice.Issue(company, customer, issuedAt);

        Assert.Equal(InvoiceStatus.Issued, invoice.Status);
        Assert.Equal(issuedAt, invoice.IssuedAt);
        Assert.Equal(customer.Id, invoice.CustomerId);
        Assert.Equal(("Firma", "5260001246", VatStatus.Registered), (invoice.SellerSnapshot!.Name, invoice.SellerSnapshot.TaxIdentifier, invoice.SellerSnapshot.VatStatus));
        Assert.Equal(("Klient", "Białystok", customer.Id), (invoice.CustomerSnapshot!.Name, invoice.CustomerSnapshot.City, invoice.CustomerSnapshot.CustomerId));
        // An invoice already issued cannot be issued again.
        Assert.Throws<InvalidOperationException>(() => invoice.Issue(company, customer, issuedAt));

        // A customer snapshot that is already present is kept, not replaced from the customer.
        var edited = new Invoice { CustomerSnapshot = new CustomerSnapshot { Name = "Klient (oddział)" } };
        edited.Issue(company, customer, issuedAt);
        Assert.Equal("Klient (oddział)", edited.CustomerSnapshot!.Name);
    }

    [Fact]
    public void Allocation_is_validated_and_committed_once()
    {
        // Validate refuses an allocation with no applied amount, and one with no customer payment
        // id.
        Assert.Throws<InvalidOperationException>(() => new PaymentAllocation { CustomerPaymentId = Guid.NewGuid(), InvoiceId = Guid.NewGuid() }.Validate());
        Assert.Throws<InvalidOperationException>(() => new PaymentAllocation { InvoiceId = Guid.NewGuid(), AppliedAmount = 5 }.Validate());

        var allocation = new PaymentAllocation { CustomerPaymentId = Guid.NewGuid(), InvoiceId = Guid.NewGuid(), AppliedAmount = 5 };
        allocation.Validate();
        var at = DateTimeOffset.UtcNow;
        // Commit records the state and time; a second Commit throws.
        allocation.Commit(at);

        Assert.Equal(PaymentAllocationState.Committed, allocation.State);
        Assert.Equal(at, allocation.CommittedAt);
        Assert.Throws<InvalidOperationException>(() => allocation.Commit(at));
    }
}
