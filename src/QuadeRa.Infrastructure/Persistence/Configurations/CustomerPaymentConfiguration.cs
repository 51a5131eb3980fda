/*
 * Saves CustomerPayment.Status as its member name in a text column of up to 40 characters, so
 * renaming a member changes what is written.
 */
using QuadeRa.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace QuadeRa.Infrastructure.Persistence.Configurations;

public sealed class CustomerPaymentConfiguration : IEntityTypeConfiguration<CustomerPayment>
{
    public void Configure(EntityTypeBuilder<CustomerPayment> builder)
    {
        builder.Property(x => x.Status).HasConversion<string>().HasMaxLength(40);
    }
}
