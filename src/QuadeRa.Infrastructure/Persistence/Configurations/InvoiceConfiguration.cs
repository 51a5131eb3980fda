/*
 * Maps Invoice: enums as text, both snapshots as owned columns in the Invoices row, items as a
 * cascade-deleted child collection, and issued numbers kept unique.
 */
using QuadeRa.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace QuadeRa.Infrastructure.Persistence.Configurations;

public sealed class InvoiceConfiguration : IEntityTypeConfiguration<Invoice>
{
    public void Configure(EntityTypeBuilder<Invoice> builder)
    {
        builder.Property(x => x.DocumentType).HasConversion<string>().HasMaxLength(40);
        builder.Property(x => x.Status).HasConversion<string>().HasMaxLength(40);
        builder.Property(x => x.PaymentStatus).HasConversion<string>().HasMaxLength(40);
        builder.Property(x => x.Language).HasConversion<string>().HasMaxLength(40);
        // Owned snapshots get prefixed columns such as SellerSnapshot_Name, and their enums are
        // converted to text as well.
        builder.OwnsOne(x => x.SellerSnapshot, snapshot => snapshot.Property(x => x.VatStatus).HasConversion<string>().HasMaxLength(40));
        builder.OwnsOne(x => x.CustomerSnapshot, snapshot => snapshot.Property(x => x.Type).HasConversion<string>().HasMaxLength(40));
        // EF fills the _items field behind Items by naming convention; deleting an invoice removes
        // its lines.
        builder.HasMany(x => x.Items).WithOne().HasForeignKey(x => x.InvoiceId).OnDelete(DeleteBehavior.Cascade);
        builder.Ignore(x => x.Total);
        // The filter limits uniqueness to issued rows, so drafts can share a number, including an
        // empty one, while two issued invoices cannot.
        builder.HasIndex(x => new { x.InvoiceNumber, x.Status })
            .HasDatabaseName("IX_Invoices_InvoiceNumber_Status_Issued")
            .HasFilter("\"Status\" = 'Issued'")
            .IsUnique();
    }
}
