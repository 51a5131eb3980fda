using QuadeRa.Infrastructure.Paths;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace QuadeRa.Infrastructure.Persistence;

/// <summary>Lets the dotnet-ef tool build the context when it adds migrations.</summary>
public sealed class InvoiceDbContextFactory : IDesignTimeDbContextFactory<InvoiceDbContext>
{
    /// <summary>
    /// The args array is ignored. The path comes only from a newly created AppPathService's
    /// DatabasePath.
    /// </summary>
    public InvoiceDbContext CreateDbContext(string[] args) =>
        new(new DbContextOptionsBuilder<InvoiceDbContext>().UseSqlite($"Data Source={new AppPathService().DatabasePath}").Options);
}
