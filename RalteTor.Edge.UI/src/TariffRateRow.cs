/*
 * Holds one tariff's base and effective hourly rate and minimum charge, compared by value.
 */
namespace RalteTor.Edge.UI;

internal sealed record TariffRateRow(
    long Id,
    string Name,
    decimal HourlyRate,
    decimal MinCharge,
    decimal EffectiveRate,
    decimal EffectiveMinCharge);
