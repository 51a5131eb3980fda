/*
 * Footer template record carrying only the base key and timestamps.
 */
using QuadeRa.Domain.Common;

namespace QuadeRa.Domain.Entities;

public sealed class FooterTemplate : Entity
{
}
