namespace RalteTor.Edge.Core;

/// <summary>One column on the schedule grid (07:00.. etc. column = hour).
/// <paramref name="EffectivePrice"/> is what the operator sees in that cell.
/// <paramref name="IsCustom"/> says whether a slot sets it (false = base rate, dimmed).
/// <paramref name="IsSurge"/> / <paramref name="IsOffPeak"/> sign the cell against
/// the base rate: surge reads as “pricier now”, off-peak as cheaper.
/// <paramref name="MinCharge"/> is the slot’s minimum-charge floor
/// (null = this slot defines none → the base floor applies).</summary>
public sealed record TariffCellView(int Hour, decimal EffectivePrice, decimal EffectiveOpeningFee, bool IsSurge, bool IsOffPeak, bool IsCustom,
    decimal? MinCharge = null);

/// <summary>One row on the schedule grid (one weekday).</summary>
public sealed record TariffDayView(int DayOfWeek, string DayName, IReadOnlyList<TariffCellView> Cells);

/// <summary>One ordered slot, shaped for both the slot list and the global
/// “next/current slot” preview (operator-facing strings).</summary>
public sealed record TariffScheduleView(long Id, int? DayOfWeek, string DayName, string? StartTime, string? EndTime,
    decimal? Price, decimal? OpeningFee, bool IsActive,
    decimal? MinCharge = null);

/// <summary>The operator’s tariff display model — built
/// off the merged snapshot config (tariffs + tariff_schedules), never a
/// cloud call.</summary>
public sealed record TariffView(long Id, string Name, string Type, string TypeLabel, decimal HourlyRate, decimal OpeningFee,
    int MinimumMinutes, int IncrementMinutes, decimal IncrementPrice, decimal MinCharge,
    int RoundingStep, string RoundingType, string RoundingLabel,
    decimal EffectiveRate, decimal EffectiveOpeningFee, decimal EffectiveMinCharge,
    bool HasSchedule, IReadOnlyList<TariffScheduleView> Schedules, IReadOnlyList<TariffDayView> Week);
