/*
 * Seller VAT registration state, copied into snapshots and stored as text.
 */
namespace QuadeRa.Domain.Enums;

public enum VatStatus
{
    NotRegistered,
    Registered
}
