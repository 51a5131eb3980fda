/*
 * EF Core context for the invoicing data. It exposes a DbSet for each entity and hands five of
 * them to the application layer as IQueryable views through IInvoiceDbContext. It builds its model
 * from the configuration classes in its own assembly and stamps CreatedAt and UpdatedAt when
 * changes are saved.
 */
using System.Reflection;
using QuadeRa.Application.Abstractions;
using QuadeRa.Domain.Common;
using QuadeRa.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace QuadeRa.Infrastructure.Persistence;

public sealed class InvoiceDbContext(DbContextOptions<InvoiceDbContext> options)
    : DbContext(options), IInvoiceDbContext
{
    public DbSet<CompanyProfile> CompanyProfiles => Set<CompanyProfile>();

    public DbSet<Customer> Customers => Set<Customer>();

    public DbSet<ProductService> ProductServices => Set<ProductService>();

    public DbSet<Invoice> Invoices => Set<Invoice>();

    public DbSet<InvoiceItem> InvoiceItems => Set<InvoiceItem>();

    public DbSet<PaymentMethod> PaymentMethods => Set<PaymentMethod>();

    public DbSet<PaymentAccount> PaymentAccounts => Set<PaymentAccount>();

    public DbSet<CustomerPayment> CustomerPayments => Set<CustomerPayment>();

    public DbSet<PaymentAllocation> PaymentAllocations => Set<PaymentAllocation>();

    public DbSet<InvoiceSequence> InvoiceSequences => Set<InvoiceSequence>();

    public DbSet<FooterTemplate> FooterTemplates => Set<FooterTemplate>();

    public DbSet<AppSettings> AppSettings => Set<AppSettings>();

    IQueryable<CompanyProfile> IInvoiceDbContext.CompanyProfiles => CompanyProfiles;

    IQueryable<Customer> IInvoiceDbContext.Customers => Customers;

    IQueryable<ProductService> IInvoiceDbContext.ProductServices => ProductServices;

    IQueryable<Invoice> IInvoiceDbContext.Invoices => Invoices;

    IQueryable<CustomerPayment> IInvoiceDbContext.CustomerPayments => CustomerPayments;

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Applies every IEntityTypeConfiguration class in this assembly, so a new configuration
        // class takes effect without being listed here.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(InvoiceDbContext).Assembly);
    }

    public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        // A single timestamp is taken for each save, so all entities written together share the
        // same value. Only entries deriving from Entity are stamped: Added rows get both fields,
        // Modified rows get only UpdatedAt, and Deleted or Unchanged rows are left as they are.
        // Only this overload sets the timestamps.
        var now = DateTimeOffset.UtcNow;
        foreach (var entry in ChangeTracker.Entries<Entity>())
        {
            if (entry.State == EntityState.Added)
            {
                entry.Entity.CreatedAt = now;
                entry.Entity.UpdatedAt = now;
            }
            else if (entry.State == EntityState.Modified)
            {
                entry.Entity.UpdatedAt = now;
            }
        }

        return base.SaveChangesAsync(cancellationToken);
    }
}
