/*
 * Shared base for stored entities: a Guid key plus creation and update timestamps.
 */
namespace QuadeRa.Domain.Common;

public abstract class Entity
{
    public Guid Id { get; set; }

    public DateTimeOffset CreatedAt { get; set; }

    public DateTimeOffset UpdatedAt { get; set; }
}
