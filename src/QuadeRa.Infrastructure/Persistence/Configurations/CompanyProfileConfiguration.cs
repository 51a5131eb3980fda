/*
 * Sets the database schema for the company profile: a length cap on each text column, which
 * columns must be non-null, and text storage for two typed properties. The context picks this
 * class up when it scans its own assembly for entity configurations.
 */
using QuadeRa.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace QuadeRa.Infrastructure.Persistence.Configurations;

public sealed class CompanyProfileConfiguration : IEntityTypeConfiguration<CompanyProfile>
{
    public void Configure(EntityTypeBuilder<CompanyProfile> builder)
    {
        builder.Property(x => x.Name).HasMaxLength(300).IsRequired();
        builder.Property(x => x.Address).HasMaxLength(500);
        builder.Property(x => x.PostalCode).HasMaxLength(32);
        builder.Property(x => x.City).HasMaxLength(160);
        builder.Property(x => x.CountryCode).HasMaxLength(2).IsRequired();
        builder.Property(x => x.Phone).HasMaxLength(80);
        builder.Property(x => x.Email).HasMaxLength(254);
        builder.Property(x => x.Website).HasMaxLength(300);
        builder.Property(x => x.RegistrationNumber).HasMaxLength(80);
        builder.Property(x => x.TaxIdentifier).HasMaxLength(80);
        // HasConversion<string> stores the value through a string conversion, so the column holds
        // text capped at 40 characters. LogoAlignment below is stored the same way.
        builder.Property(x => x.VatStatus).HasConversion<string>().HasMaxLength(40).IsRequired();
        builder.Property(x => x.LogoPath).HasMaxLength(1000);
        builder.Property(x => x.LogoAlignment).HasConversion<string>().HasMaxLength(40).IsRequired();
    }
}
