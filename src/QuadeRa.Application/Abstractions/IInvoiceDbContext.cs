/*
 * Data-access contract that offers queryable sets of the invoicing entities and persists pending
 * changes through SaveChangesAsync, which returns an int.
 */
using QuadeRa.Domain.Entities;

namespace QuadeRa.Application.Abstractions;

public interface IInvoiceDbContext
{
    IQueryable<CompanyProfile> CompanyProfiles { get; }

    IQueryable<Customer> Customers { get; }

    IQueryable<ProductService> ProductServices { get; }

    IQueryable<Invoice> Invoices { get; }

    IQueryable<CustomerPayment> CustomerPayments { get; }

    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
