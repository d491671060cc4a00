/*
 * Records that carry a tariff choice and its one-line label, plus the values used to open a table.
 */
namespace RalteTor.Edge.UI;

public sealed record TariffOption(
    long Id,
    string Name,
    decimal HourlyRate,
    decimal? EffectiveRate = null,
    decimal? EffectiveMinCharge = null)
{
    /// <summary>
    /// An effective rate overrides the hourly rate, and a minimum charge is shown only when it is
    /// above zero.
    /// </summary>
    public string Display => EffectiveMinCharge is > 0
        ? $"{Name} · ₺{EffectiveRate ?? HourlyRate:N2}/saat · taban ₺{EffectiveMinCharge:N2}"
        : $"{Name} · ₺{EffectiveRate ?? HourlyRate:N2}/saat";
}

public sealed record OpenResult(
    long TariffId,
    int? PlannedMinutes,
    decimal PrepaidAmount,
    long? CustomerId = null,
    string PrepaidMethod = "cash",
    decimal? TimeBudgetAmount = null);
