/*
 * Immutable record pairing a type code with a nullable amount and rate, both of which must be
 * passed because neither has a default.
 */
namespace Drabeno.Drivers.Fiscal.PavoN86Rest;

public sealed record PavoPriceEffect(
    int Type,
    decimal? Amount,
    decimal? Rate);
