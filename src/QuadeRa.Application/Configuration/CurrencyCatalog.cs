/*
 * A fixed list of four currency codes offered as common choices.
 */
namespace QuadeRa.Application.Configuration;

public static class CurrencyCatalog
{
    public static IReadOnlyList<string> Common { get; } = ["PLN", "GBP", "EUR", "USD"];
}
