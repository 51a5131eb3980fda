/*
 * Maps InvoiceSequence with enums as text and a unique DocumentType. This allows at most one
 * numbering row per document type, and inserting a second row for the same type fails.
 */
using QuadeRa.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace QuadeRa.Infrastructure.Persistence.Configurations;

public sealed class InvoiceSequenceConfiguration : IEntityTypeConfiguration<InvoiceSequence>
{
    public void Configure(EntityTypeBuilder<InvoiceSequence> builder)
    {
        builder.Property(x => x.DocumentType).HasConversion<string>().HasMaxLength(40);
        builder.Property(x => x.Mode).HasConversion<string>().HasMaxLength(40);
        builder.HasIndex(x => x.DocumentType).IsUnique();
    }
}
