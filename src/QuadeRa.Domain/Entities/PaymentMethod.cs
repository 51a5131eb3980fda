/*
 * A selectable payment method type with active and default flags and a sort position.
 */
using QuadeRa.Domain.Common;
using QuadeRa.Domain.Enums;

namespace QuadeRa.Domain.Entities;

public sealed class PaymentMethod : Entity
{
    public PaymentMethodType Type { get; set; }

    public bool IsActive { get; set; } = true;

    public bool IsDefault { get; set; }

    public int SortOrder { get; set; }
}
