/*
 * Maps PaymentAllocation with State as text and non-unique indexes for lookups by payment, by
 * invoice, and by payment, invoice and state together.
 */
using QuadeRa.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace QuadeRa.Infrastructure.Persistence.Configurations;

public sealed class PaymentAllocationConfiguration : IEntityTypeConfiguration<PaymentAllocation>
{
    public void Configure(EntityTypeBuilder<PaymentAllocation> builder)
    {
        builder.Property(x => x.State).HasConversion<string>().HasMaxLength(40);
        builder.HasIndex(x => x.CustomerPaymentId);
        builder.HasIndex(x => x.InvoiceId);
        // Not unique, so several allocations of one payment to one invoice may coexist.
        builder.HasIndex(x => new { x.CustomerPaymentId, x.InvoiceId, x.State });
    }
}
