/*
 * Allocation lifecycle; Commit moves Draft to Committed, and only once.
 */
namespace QuadeRa.Domain.Enums;

public enum PaymentAllocationState
{
    Draft,
    Committed
}
