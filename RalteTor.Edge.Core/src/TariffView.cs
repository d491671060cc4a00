namespace RalteTor.Edge.Core;

/// <summary>The operator’s tariff display model — built
/// off the merged snapshot config (tariffs + tariff_schedules), never a
/// cloud call.</summary>
public sealed record TariffView(long Id, string Name, string Type, string TypeLabel, decimal HourlyRate, decimal OpeningFee,
    int MinimumMinutes, int IncrementMinutes, decimal IncrementPrice, decimal MinCharge,
    int RoundingStep, string RoundingType, string RoundingLabel,
    decimal EffectiveRate, decimal EffectiveOpeningFee, decimal EffectiveMinCharge,
    bool HasSchedule, IReadOnlyList<TariffScheduleView> Schedules, IReadOnlyList<TariffDayView> Week);
