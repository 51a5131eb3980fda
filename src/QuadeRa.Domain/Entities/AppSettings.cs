/*
 * One key–value setting row; AppSettingsConfiguration makes Key unique.
 */
using QuadeRa.Domain.Common;

namespace QuadeRa.Domain.Entities;

public sealed class AppSettings : Entity
{
    public string Key { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;
}
