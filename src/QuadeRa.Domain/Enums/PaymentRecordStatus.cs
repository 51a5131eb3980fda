/*
 * Settlement state of a customer payment, saved as member name text.
 */
namespace QuadeRa.Domain.Enums;

public enum PaymentRecordStatus
{
    Nierozliczona,
    Częściowo,
    Rozliczona
}
