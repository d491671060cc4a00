/*
 * View models for the tariff settings screens. They hold flat records for tariffs, their schedules
 * and per-day hour summaries, plus a list row that wraps a TariffManageView. The row raises change
 * notifications only when its displayed fields differ. Schedule rows build their own range and
 * price text with TariffsWindow's formatting helpers.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>Tarife ayarlarında gösterilen saat bandı/tutar.</summary>
public sealed class TariffCellVm
{
    public int Hour { get; init; }
    public decimal Price { get; init; }
    public decimal OpeningFee { get; init; }
    public bool IsSurcharge { get; init; }
    public bool IsDiscount { get; init; }
    public bool FromSchedule { get; init; }
    public decimal? MinCharge { get; init; }
}

/// <summary>Tarifenin bir gününde saat-saat tutar özeti (Yönetim / Tarife Ayarları).</summary>
public sealed class TariffDayVm
{
    public int DayOfWeek { get; init; }
    public string DayName { get; init; } = string.Empty;
    public IReadOnlyList<TariffCellVm> Cells { get; init; } = [];
}

public sealed class TariffScheduleVm
{
    public long Id { get; init; }
    public int? DayOfWeek { get; init; }
    public string DayName { get; init; } = string.Empty;
    public string StartTime { get; init; } = string.Empty;
    public string EndTime { get; init; } = string.Empty;
    public decimal Price { get; init; }
    public decimal OpeningFee { get; init; }
    public bool IsActive { get; init; }
    /// <summary>
    /// Null means the schedule has no minimum of its own, and the price text then shows the
    /// tariff's base instead.
    /// </summary>
    public decimal? MinCharge { get; init; }

    public string RangeText => $"{TariffsWindow.Hhmm(StartTime)} – {TariffsWindow.Hhmm(EndTime)}";
    /// <summary>
    /// Null parts are dropped before joining. For example, price 100 with no opening fee, no own
    /// minimum and an active state gives the formatted price followed by "taban: tarife".
    /// </summary>
    public string PriceText => string.Join(" · ", new[]
    {
        TariffsWindow.Money(Price),
        OpeningFee > 0 ? $"açılış {TariffsWindow.Money(OpeningFee)}" : null,
        MinCharge is decimal m ? $"taban {TariffsWindow.Money(m)}" : "taban: tarife",
        IsActive ? null : "pasif"
    }.Where(part => part is not null));
}

public sealed class TariffVm
{
    public long Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public string TypeLabel { get; init; } = string.Empty;
    public decimal HourlyRate { get; init; }
    public decimal OpeningFee { get; init; }
    public int MinimumMinutes { get; init; }
    public int IncrementMinutes { get; init; }
    public decimal IncrementPrice { get; init; }
    public decimal MinCharge { get; init; }
    public int RoundingStep { get; init; }
    public string RoundingLabel { get; init; } = string.Empty;
    public decimal EffectiveRate { get; init; }
    public decimal EffectiveOpeningFee { get; init; }
    public decimal EffectiveMinCharge { get; init; }
    public bool HasSchedule { get; init; }
    public IReadOnlyList<TariffScheduleVm> Schedules { get; init; } = [];

    /// <summary>Saat bazlı tarifenin gün gün özeti.</summary>
    public IReadOnlyList<TariffDayVm> Week { get; init; } = [];

    /// <summary>
    /// Exact, case-sensitive match on the stored type string.
    /// </summary>
    public bool IsHourly => Type == "hourly";
}

public sealed class InfoChipVm
{
    public string Label { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
}

/// <summary>Tarife listesindeki bir satır; görünen alanlar değişince bildirim yapar.</summary>
public sealed class TariffRowVm : INotifyPropertyChanged
{
    public TariffRowVm(TariffManageView model)
    {
        Model = model;
    }

    public TariffManageView Model { get; private set; }

    /// <summary>
    /// These properties are recomputed from Model on each read, and Model changes only through
    /// Update.
    /// </summary>
    public string Key => TariffRowKey.Of(Model);
    public string Name => Model.Name;
    public string ListSubtitle => TariffFormats.ListSubtitle(Model);
    public IReadOnlyList<TariffBadge> Badges => TariffBadges.Derive(Model);
    public string Tooltip => TariffBadges.Tooltip(Model);
    /// <summary>
    /// Collapsed when there are no badges. Badges is derived again for this check.
    /// </summary>
    public Visibility BadgeVisibility => Badges.Count != 0 ? Visibility.Visible : Visibility.Collapsed;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Model is always replaced, but notifications fire only when SameDisplay sees a difference. A
    /// change confined to other fields updates the data silently.
    /// </summary>
    public void Update(TariffManageView model)
    {
        var changed = !SameDisplay(Model, model);
        Model = model;
        if (!changed)
        {
            return;
        }
        // Model itself is not announced, so bindings learn of the change through these derived
        // properties.
        foreach (var name in new[]
                 {
                     nameof(Key), nameof(Name), nameof(ListSubtitle),
                     nameof(Badges), nameof(Tooltip), nameof(BadgeVisibility)
                 })
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// Only these ten fields decide whether the row is refreshed. A difference in any other field
    /// of the view raises no notification.
    /// </summary>
    private static bool SameDisplay(TariffManageView a, TariffManageView b) =>
        a.Id == b.Id
        && a.PublicId == b.PublicId
        && a.Name == b.Name
        && a.Type == b.Type
        && a.HourlyRate == b.HourlyRate
        && a.IsActive == b.IsActive
        && a.Archived == b.Archived
        && a.LocalOnly == b.LocalOnly
        && a.SyncState == b.SyncState
        && a.PendingOps == b.PendingOps;
}

public sealed class CategoryPickVm
{
    public long Id { get; init; }
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// The only settable member, so a checkbox binding can toggle it. It raises no change
    /// notification.
    /// </summary>
    public bool IsSelected { get; set; }
}

/// <summary>
/// Record equality compares both Id and Name by value.
/// </summary>
public sealed record CategoryFilterVm(long? Id, string Name);
