/*
 * Buyer kind, stored by member name in customer and snapshot columns.
 */
namespace QuadeRa.Domain.Enums;

public enum CustomerType
{
    Company,
    PrivatePerson
}
