using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>Builds the operator's tariff display model
/// off the merged snapshot config (<c>Tariffs[]</c> + <c>TariffSchedules[]</c>)
/// — no cloud call.
///
/// The grid is one “representative week”: 7 rows × 24 columns, each cell the
/// price at the start of that hour, evaluated through
/// <see cref="TariffTimeWindow.MatchesLocalMoment"/> — the same check
/// the slot resolution uses, so a cell agrees with the current-price lookup.</summary>
public static class TariffGridView
{
    /// <summary>Operator grid order: Monday-first, Sunday closing the week.</summary>
    public static readonly int[] DisplayOrder = { 1, 2, 3, 4, 5, 6, 0 };

    /// <summary>Day name in the operator’s language
    /// (<see cref="TariffSchedule.DayOfWeek"/> uses .NET numbering, 0 = Sunday).</summary>
    public static string DayName(int? dayOfWeek) => dayOfWeek switch
    {
        0 => "Pazar",
        1 => "Pazartesi",
        2 => "Salı",
        3 => "Çarşamba",
        4 => "Perşembe",
        5 => "Cuma",
        6 => "Cumartesi",
        null => "Her gün",
        _ => "—",
    };

    /// <summary>A representative local moment for a (day, hour): a Sunday at
    /// midnight, shifted onto the requested weekday and hour. Local by
    /// construction so <see cref="SlotAt(IEnumerable{SnapshotTariffSchedule}, long, DateTime)"/>
    /// reads vocab <c>B</c> slots as the operator sees them.</summary>
    public static DateTime AnchorFor(int dayOfWeek, int hour)
    {
        // The anchor is a fixed Sunday at midnight, so adding dayOfWeek days lands on the weekday
        // with the same .NET number (0 = Sunday, 6 = Saturday). For example, AnchorFor(3, 14)
        // gives a Wednesday at 14:00. Only the weekday and the hour matter; the calendar date
        // carries no meaning.
        var anchor = new DateTime(2024, 1, 7, 0, 0, 0, DateTimeKind.Local); // Sunday, 00:00
        return anchor.AddDays(dayOfWeek).AddHours(hour);
    }

    /// <summary>The winning slot for a tariff at a local moment — wired to
    /// <see cref="TariffTimeWindow.MatchesLocalMoment"/>; a day-specific slot
    /// wins over an every-day slot, then the lower id.</summary>
    public static SnapshotTariffSchedule? SlotAt(IEnumerable<SnapshotTariffSchedule> schedules, long tariffId, DateTime localNow)
        => schedules
            .Where(x => x.TariffId == tariffId && x.IsActive &&
                        TariffTimeWindow.MatchesLocalMoment(x.DayOfWeek, x.StartTime, x.EndTime, localNow, TariffSlotRule.B))
            .OrderBy(x => x.DayOfWeek is null ? 1 : 0)
            .ThenBy(x => x.Id)
            .FirstOrDefault();

    /// <summary>The winning slot for a (weekday, hour) pair — the cell question
    /// <see cref="BuildWeek"/> asks, answered through the same precedence.</summary>
    public static SnapshotTariffSchedule? SlotAt(IEnumerable<SnapshotTariffSchedule> schedules, long tariffId, int dayOfWeek, int hour)
        => SlotAt(schedules, tariffId, AnchorFor(dayOfWeek, hour));

    /// <summary>The 7×24 representative week: for each weekday × hour the price
    /// at the start of that hour. Every cell runs through
    /// <see cref="SlotAt(IEnumerable{SnapshotTariffSchedule}, long, int, int)"/>
    /// → <see cref="TariffTimeWindow.MatchesLocalMoment"/>.</summary>
    public static IReadOnlyList<TariffDayView> BuildWeek(IEnumerable<SnapshotTariffSchedule> schedules, long tariffId, decimal baseRate, decimal baseOpeningFee)
    {
        // The collection is materialised once because every one of the 168 cells (7 × 24) filters
        // it again. A lazy query would be re-run for each cell.
        var all = schedules as IReadOnlyCollection<SnapshotTariffSchedule> ?? schedules.ToList();
        return DisplayOrder.Select(day => new TariffDayView(day, DayName(day), Enumerable.Range(0, 24).Select(hour =>
        {
            // A cell samples only the start of its hour. A slot that begins or ends partway
            // through an hour shows up in the cell only if it covers the :00 moment.
            var slot = SlotAt(all, tariffId, day, hour);
            // A matched slot with no Price set still counts as custom but shows the base rate. It
            // is then neither surge nor off-peak, because the flags compare only against baseRate.
            var price = slot?.Price ?? baseRate;
            // The opening fee falls back to the base fee on its own, independent of the price. A
            // slot can therefore override one value and not the other.
            var openingFee = slot?.OpeningFee ?? baseOpeningFee;
            // IsSurcharge and IsDiscount compare against the base rate, so at most one of them is true.
            // A cell priced at exactly the base rate has neither set.
            return new TariffCellView(hour, price, openingFee,
                price > baseRate, price < baseRate, slot is not null, slot?.MinCharge);
        }).ToList())).ToList();
    }

    /// <summary>Builds the operator view of one tariff off its own schedule
    /// rows: the slot list (all rows, inactive included, flagged), the
    /// representative week and “which price applies now” (resolved through
    /// <see cref="TariffPricing"/> → <see cref="TariffTimeWindow.MatchesLocalMoment"/>
    /// with the injected <paramref name="localNow"/>).</summary>
    public static TariffView Describe(SnapshotTariff tariff, IEnumerable<SnapshotTariffSchedule> schedules, DateTime localNow)
    {
        // The slot list keeps inactive rows so the operator can see them. SlotAt and the week grid
        // skip them, and HasSchedule counts only active rows.
        var mine = schedules.Where(s => s.TariffId == tariff.Id).ToList();
        // This slot only feeds the opening fee and minimum charge. The current rate comes from
        // TariffPricing.Effective using the same rule B.
        var slot = SlotAt(mine, tariff.Id, localNow);
        var list = mine
            .OrderBy(s => s.DayOfWeek is null ? 1 : 0)
            .ThenBy(s => s.DayOfWeek ?? 0)
            .ThenBy(s => s.StartTime, StringComparer.Ordinal)
            .ThenBy(s => s.Id)
            .Select(s => new TariffScheduleView(s.Id, s.DayOfWeek, DayName(s.DayOfWeek), s.StartTime, s.EndTime, s.Price, s.OpeningFee, s.IsActive, s.MinCharge))
            .ToList();
        // Every Effective* value is resolved against the same localNow. This keeps the rate,
        // opening fee and minimum charge consistent for one moment.
        return new TariffView(
            tariff.Id,
            tariff.Name,
            tariff.Type,
            TypeLabel(tariff.Type),
            tariff.HourlyRate,
            tariff.OpeningFee,
            tariff.MinimumMinutes,
            tariff.IncrementMinutes,
            tariff.IncrementPrice,
            tariff.MinCharge,
            tariff.RoundingStep,
            tariff.RoundingType,
            RoundingLabel(tariff.RoundingType),
            TariffPricing.Effective(mine, tariff.Id, tariff.HourlyRate, localNow, TariffSlotRule.B),
            slot?.OpeningFee ?? tariff.OpeningFee,
            slot?.MinCharge ?? tariff.MinCharge,
            mine.Any(s => s.IsActive),
            list,
            BuildWeek(mine, tariff.Id, tariff.HourlyRate, tariff.OpeningFee));
    }

    /// <summary>Type in the operator’s language (Saatlik / Paket / Günlük).</summary>
    public static string TypeLabel(string type) => type switch
    {
        "hourly" => "Saatlik",
        "package" => "Paket",
        "daily" => "Günlük",
        _ => "—",
    };

    /// <summary>Rounding label in the operator’s language.</summary>
    public static string RoundingLabel(string roundingType) => roundingType switch
    {
        "up" => "Yukarı yuvarla",
        "down" => "Aşağı yuvarla",
        "nearest" => "En yakına yuvarla",
        "none" => "Yuvarlama yok",
        _ => "Yukarı yuvarla",
    };
}
