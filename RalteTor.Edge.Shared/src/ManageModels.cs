namespace RalteTor.Edge.Shared;

/// <summary>
/// Draft for creating/updating a tariff family.
/// </summary>
public sealed record TariffDraft(
    string Name,
    string Type = "hourly",
    decimal HourlyRate = 0m,
    decimal OpeningFee = 0m,
    int MinimumMinutes = 0,
    int IncrementMinutes = 0,
    decimal? IncrementPrice = null,
    decimal MinCharge = 0m,
    int RoundingStep = 1,
    string RoundingType = "up",
    bool IsActive = true,
    int? DurationMinutes = null,
    IReadOnlyList<long>? CategoryIds = null,
    IReadOnlyList<TariffScheduleDraft>? Schedules = null);

/// <summary>
/// Draft for a tariff schedule; time windows and price overrides.
/// </summary>
public sealed record TariffScheduleDraft(
    string StartTime,
    string EndTime,
    decimal Price,
    int? DayOfWeek = null,
    decimal OpeningFee = 0m,
    bool IsActive = true,
    decimal? MinCharge = null);

/// <summary>
/// Schedule as returned in tariff management responses.
/// </summary>
public sealed record TariffManageScheduleView(
    long Id,
    int? DayOfWeek,
    string StartTime,
    string EndTime,
    decimal Price,
    decimal OpeningFee,
    bool IsActive,
    decimal? MinCharge = null);
