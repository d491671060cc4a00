namespace RalteTor.Edge.Core;

/// <summary>Tek bir saatlik hücrenin görünümü — base + schedule override
/// resolve edilmiş halde.</summary>
public sealed record TariffCellView(
    int Hour,
    decimal Price,
    decimal OpeningFee,
    bool IsSurcharge,
    bool IsDiscount,
    bool FromSchedule,
    decimal? MinCharge = null);

/// <summary>Bir gün için saatlik hücre listesi.</summary>
public sealed record TariffDayView(
    int DayOfWeek,
    string DayName,
    IReadOnlyList<TariffCellView> Cells);

/// <summary>Bir schedule — gün + saat aralığı + fiyat/opening.</summary>
public sealed record TariffScheduleView(
    long Id,
    int? DayOfWeek,
    string? DayName,
    string StartTime,
    string EndTime,
    decimal Price,
    decimal OpeningFee,
    bool IsActive,
    decimal? MinCharge = null);
