/*
 * Invoice language, Polish or English, stored as member name text.
 */
namespace QuadeRa.Domain.Enums;

public enum LanguageMode
{
    Polish,
    English
}
