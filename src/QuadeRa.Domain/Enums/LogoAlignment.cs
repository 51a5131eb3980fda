/*
 * Horizontal placement of the company logo, stored as member name text.
 */
namespace QuadeRa.Domain.Enums;

public enum LogoAlignment
{
    Left,
    Center,
    Right
}
