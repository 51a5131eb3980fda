/*
 * Saves PaymentAccount.Type as its member name text, up to 40 characters, so stored rows depend on
 * the enum names.
 */
using QuadeRa.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace QuadeRa.Infrastructure.Persistence.Configurations;

public sealed class PaymentAccountConfiguration : IEntityTypeConfiguration<PaymentAccount>
{
    public void Configure(EntityTypeBuilder<PaymentAccount> builder)
    {
        builder.Property(x => x.Type).HasConversion<string>().HasMaxLength(40);
    }
}
