/*
 * Converts shared data rows into WPF list items for tables, devices, rentals, reservations,
 * kitchen tickets and stock, plus a comparer that orders table tiles and a live toast for tables
 * whose session has run out. Each static From method builds an init-only object once, with its
 * display strings, brushes and visibilities already computed, so these items never change after
 * creation. ExpiredToastVm is the exception: Sync replaces its data from a refresh, Tick advances
 * it in time, and both raise PropertyChanged so bindings redraw. Several conversions read brushes
 * from the running application's resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RalteTor.Edge.Shared;
using Wpf.Ui.Controls;
using Microsoft.Win32;
using WpfApplication = System.Windows.Application;

namespace RalteTor.Edge.UI;

/// <summary>
/// Orders table tiles in three steps: lower CategorySort first, then the selected TableFloorSort
/// key, then natural name order as the final tiebreak.
/// </summary>
internal sealed class TableFloorComparer : System.Collections.IComparer
{
    private RalteTor.Edge.UI.TableFloorSort _sort;

    public TableFloorComparer(RalteTor.Edge.UI.TableFloorSort sort)
        => _sort = sort;

    public int Compare(object x, object y)
    {
        var a = x as RalteTor.Edge.UI.TableItem;
        var b = y as RalteTor.Edge.UI.TableItem;
        // Anything that is not a TableItem becomes null through the cast and ranks as category
        // 9999, after ordinary categories. Example: categories 2 and 9999 give -1, so the first
        // item comes first.
        var cat = (a?.CategorySort ?? 9999).CompareTo(b?.CategorySort ?? 9999);
        if (cat != 0) return cat;
        // Amount and Duration compare b to a, so larger totals and longer sessions come first.
        // Status sorts ascending by StatusRank. An unlisted sort value yields 0 and falls through
        // to the name comparison.
        var result = _sort switch
        {
            RalteTor.Edge.UI.TableFloorSort.Status   => StatusRank(a).CompareTo(StatusRank(b)),
            RalteTor.Edge.UI.TableFloorSort.Amount   => (b?.RunningTotal ?? 0m).CompareTo(a?.RunningTotal ?? 0m),
            RalteTor.Edge.UI.TableFloorSort.Duration => (b?.ActiveSeconds ?? 0).CompareTo(a?.ActiveSeconds ?? 0),
            _ => 0,
        };
        if (result != 0) return result;
        return RalteTor.Edge.Shared.NaturalNameOrder.Instance.Compare(a?.Name, b?.Name);
    }

    /// <summary>
    /// The first matching flag wins: any expired table ranks 0 even if it is also reserved, then
    /// warning 1, locally occupied 2, remote occupied 3, reserved 4, anything else 5. A null item
    /// ranks 9, last within its category.
    /// </summary>
    private static int StatusRank(RalteTor.Edge.UI.TableItem table) => table is null
        ? 9
        : table.IsExpiredAutoPaused || table.IsExpired ? 0
        : table.IsWarning ? 1
        : table.Occupied ? 2
        : table.RemoteOccupied ? 3
        : table.IsReserved ? 4
        : 5;
}

/// <summary>
/// Toast for a table past its time. In auto-paused mode it counts down _remainingSeconds. Otherwise
/// it counts overrun seconds since the session ended. Only auto-paused mode shows the resume
/// button; only the other mode shows the dismiss button.
/// </summary>
internal sealed class ExpiredToastVm : System.ComponentModel.INotifyPropertyChanged
{
    private DateTimeOffset? _endsAt;
    private int _remainingSeconds;
    /// <summary>
    /// Clamped to at least one minute, so WantsAlarm always allows some overrun window.
    /// </summary>
    private readonly int _toleranceMinutes;

    public ExpiredToastVm(long tableId, long sessionId, string tableName,
        DateTimeOffset? endsAt, int remainingSeconds, int toleranceMinutes,
        bool isAutoPaused = true,
        RalteTor.Edge.Shared.SessionClockAnchor? clock = null,
        int? sessionRemainingSeconds = null)
    {
        TableId = tableId;
        SessionId = sessionId;
        _tableName = tableName;
        _endsAt = endsAt;
        // Negative inputs are clamped to zero, so the countdown text never shows negative time.
        _remainingSeconds = System.Math.Max(0, remainingSeconds);
        _toleranceMinutes = System.Math.Max(1, toleranceMinutes);
        _isAutoPaused = isAutoPaused;
        // Sets the overrun and end time before any binding reads SubText or EndText.
        Follow(clock, sessionRemainingSeconds, DateTimeOffset.UtcNow);
    }

    public long TableId { get; }
    public long SessionId { get; private set; }
    private string _tableName;
    public string TableName => _tableName;
    private bool _isAutoPaused;
    public bool IsAutoPaused => _isAutoPaused;
    private int _overrunSeconds;
    public int OverrunSeconds => _overrunSeconds;
    private RalteTor.Edge.Shared.SessionClockAnchor? _clock;
    /// <summary>
    /// End time shown in EndText. It is cleared when the session id changes, so Follow sets a new
    /// one.
    /// </summary>
    private DateTimeOffset? _endedAt;

    /// <summary>
    /// Example: with tolerance 5 the alarm stays on up to 300 overrun seconds and stops at 301.
    /// Auto-paused toasts always want the alarm.
    /// </summary>
    public bool WantsAlarm => _isAutoPaused || _overrunSeconds <= _toleranceMinutes * 60;
    public string TitleText => _tableName;
    public string SubText => _isAutoPaused
        ? RalteTor.Edge.Shared.TimeLimitRules.AutoPauseText(_remainingSeconds)
        : RalteTor.Edge.Shared.TimeLimitRules.OverrunText(_overrunSeconds);
    public string EndText => _endedAt is DateTimeOffset t
        ? $"Bitti {t.ToLocalTime():HH:mm}"
        : "";
    /// <summary>
    /// Falls back to OrangeRed when there is no application or the resource is missing or not a
    /// Brush.
    /// </summary>
    public System.Windows.Media.Brush StateBrush => WpfApplication.Current?.TryFindResource(
        _isAutoPaused ? "WebCardTimedInk" : "WebSubInkExpired") as System.Windows.Media.Brush
        ?? System.Windows.Media.Brushes.OrangeRed;
    public System.Windows.Visibility DismissVisibility => _isAutoPaused
        ? System.Windows.Visibility.Collapsed
        : System.Windows.Visibility.Visible;
    public System.Windows.Visibility ResumeVisibility => _isAutoPaused
        ? System.Windows.Visibility.Visible
        : System.Windows.Visibility.Collapsed;

    /// <summary>
    /// Raises changes for the name and mode only when they differ. It always raises EndText and
    /// SubText, because Follow may have changed the overrun and end time.
    /// </summary>
    public void Sync(long sessionId, string tableName, DateTimeOffset? endsAt,
                     int remainingSeconds, bool isAutoPaused,
                     RalteTor.Edge.Shared.SessionClockAnchor? clock, int? sessionRemainingSeconds)
    {
        // Must run before Follow: Follow only fills _endedAt when it is null, so a stale time from
        // the previous session would otherwise remain.
        if (SessionId != sessionId) _endedAt = null;
        SessionId = sessionId;
        if (!string.Equals(_tableName, tableName, System.StringComparison.Ordinal))
        {
            _tableName = tableName;
            Raise(nameof(TableName)); Raise(nameof(TitleText));
        }
        _endsAt = endsAt;
        if (_isAutoPaused != isAutoPaused)
        {
            _isAutoPaused = isAutoPaused;
            Raise(nameof(IsAutoPaused)); Raise(nameof(DismissVisibility));
            Raise(nameof(ResumeVisibility)); Raise(nameof(StateBrush));
        }
        Follow(clock, sessionRemainingSeconds, DateTimeOffset.UtcNow);
        Raise(nameof(EndText));
        // Follow does not read this field, so updating it after Follow is harmless.
        _remainingSeconds = System.Math.Max(0, remainingSeconds);
        Raise(nameof(SubText));
    }

    /// <summary>
    /// With a countdown anchor, the overrun comes from SessionClock and the end time is the
    /// anchor's Pivot, replaced on every call. Without one, a negative remaining time becomes the
    /// overrun: -90 gives 90, while null or positive gives 0.
    /// </summary>
    private void Follow(RalteTor.Edge.Shared.SessionClockAnchor? clock, int? sessionRemainingSeconds, DateTimeOffset now)
    {
        _clock = clock;
        if (clock is RalteTor.Edge.Shared.SessionClockAnchor a && a.CountsDown)
        {
            _overrunSeconds = RalteTor.Edge.Shared.SessionClock.OverrunSeconds(a, now);
            _endedAt = a.Pivot;
            return;
        }
        _overrunSeconds = System.Math.Max(0, -(sessionRemainingSeconds ?? 0));
        // The ??= keeps a known end time. Recomputing "now minus overrun" on every sync could make
        // the shown time drift by a second or so.
        _endedAt ??= now.AddSeconds(-_overrunSeconds);
    }

    /// <summary>
    /// In overrun mode, time advances only with a countdown anchor; without one, the overrun stays
    /// fixed until the next Sync.
    /// </summary>
    public void Tick(DateTimeOffset now)
    {
        if (!_isAutoPaused)
        {
            if (_clock is not RalteTor.Edge.Shared.SessionClockAnchor a || !a.CountsDown) return;
            _overrunSeconds = RalteTor.Edge.Shared.SessionClock.OverrunSeconds(a, now);
            Raise(nameof(SubText));
            return;
        }
        // With an end time, the remaining time is rounded up, so 12.3 s left shows 13. Without
        // one, each call subtracts one second whatever now is. Neither goes below zero.
        var left = _endsAt is DateTimeOffset t
            ? System.Math.Max(0, (int)System.Math.Ceiling((t - now).TotalSeconds))
            : System.Math.Max(0, _remainingSeconds - 1);
        // Skips raising when the value is unchanged, so repeated ticks within the same second do
        // not redraw.
        if (_remainingSeconds == left) return;
        _remainingSeconds = left;
        Raise(nameof(SubText));
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string name) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}

internal sealed class DeviceItem
{
    public long Id { get; init; }
    public long? RentalId { get; init; }
    public string Name { get; init; } = "";
    public string SubText { get; init; } = "";
    public bool Occupied { get; init; }
    public string StatusText { get; init; } = "";
    public Brush StatusBrush { get; init; } = Brushes.Gray;
    public string ActionText { get; init; } = "";
    public ControlAppearance ActionAppearance { get; init; }

    public static DeviceItem From(DeviceRow r)
    {
        // Only status "rented" counts as occupied; every other status shows as available with a
        // "Kirala" action.
        var occupied = r.Status == "rented";
        return new() {
            Id = r.Id,
            RentalId = r.ActiveRentalId,
            Occupied = occupied,
            Name = r.Name,
            SubText = occupied ? $"{r.DeviceNo} • {r.CustomerName}" : $"{r.DeviceNo} • {r.Type}",
            StatusText = occupied ? "KİRADA" : "MÜSAİT",
            StatusBrush = (Brush)WpfApplication.Current.Resources[occupied ? "StRental" : "StFree"],
            ActionText = occupied ? "Teslim Al" : "Kirala",
            ActionAppearance = occupied ? ControlAppearance.Danger : ControlAppearance.Primary,
        };
    }
}

internal sealed class RentalItem
{
    public long Id { get; init; }
    public string Title { get; init; } = "";
    public string SubText { get; init; } = "";
    public string AmountText { get; init; } = "";
    public bool IsOverdue { get; init; }
    public System.Windows.Visibility OverdueBadge =>
        IsOverdue ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    public static RentalItem From(RentalRow r)
    {
        // The delay appears only when the rental is overdue and MinutesLeft is present. Abs
        // removes the sign, so -25 shows as "25 dk gecikme".
        var left = r.Overdue && r.MinutesLeft is { } ml ? $" • {System.Math.Abs(ml)} dk gecikme" : "";
        // The extra fee is appended only when positive.
        var fee = r.ExtraFee > 0 ? $" · ek ücret ₺{r.ExtraFee:N2}" : "";
        return new() {
            Id = r.Id,
            Title = $"{r.DeviceName ?? "Cihaz"} • {r.CustomerName ?? "Müşteri"}",
            SubText = (r.Status == "returned" ? "teslim edildi" : "kirada") + left + fee,
            AmountText = $"{r.Amount:N2} ₺",
            IsOverdue = r.Overdue,
        };
    }
}

internal sealed class ReservationItem
{
    public long Id { get; init; }
    public long TableId { get; init; }
    public string Title { get; init; } = "";
    public string SubText { get; init; } = "";
    public string StatusLabel { get; init; } = "Bekliyor";
    public string Phone { get; init; }
    public int PartySize { get; init; }
    public DateTimeOffset ReservedAt { get; init; }
    public int DurationMinutes { get; init; }
    public string Note { get; init; }
    public string TimeRange { get; init; } = "";     // "18:30 – 20:00 (90 dk)"
    public string PhoneText { get; init; } = "";     // "Telefon: —" | "Telefon: 05xx"
    public string NoteText { get; init; } = "";      // "Not: …" | ""

    public static ReservationItem From(ReservationRow r)
    {
        // Times are shown in local time, and the end is start plus duration: 18:30 with 90 minutes
        // gives "18:30 – 20:00 (90 dk)". A missing table id becomes 0.
        var at = r.ReservedAt.LocalDateTime;
        var end = at.AddMinutes(r.DurationMinutes);
        return new ReservationItem
        {
            Id = r.Id,
            TableId = r.TableId ?? 0,
            Title = r.CustomerName,
            SubText = $"{r.TableName ?? "—"} • {r.PartySize} kişi • {at.ToString("dd MMM", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"))}",
            Phone = r.Phone,
            PartySize = r.PartySize,
            ReservedAt = r.ReservedAt,
            DurationMinutes = r.DurationMinutes,
            Note = r.Note,
            StatusLabel = r.Status == "booked" ? "Bekliyor" : r.Status,
            TimeRange = $"{at:HH:mm} – {end:HH:mm} ({r.DurationMinutes} dk)",
            PhoneText = string.IsNullOrWhiteSpace(r.Phone) ? "Telefon: —" : "Telefon: " + r.Phone,
            NoteText = string.IsNullOrWhiteSpace(r.Note) ? "" : "Not: " + r.Note,
        };
    }
}

internal sealed class KitchenItem
{
    public long Id { get; init; }
    public string Status { get; init; } = "";
    public string Station { get; init; } = "kitchen";
    public string Title { get; init; } = "";
    public string SubText { get; init; } = "";
    public string StatusText { get; init; } = "";
    public string StationLabel { get; init; } = "";
    public string ActionText { get; init; } = "";
    public string WaitText { get; init; } = "";
    public string WaitUrgency { get; init; } = "normal";
    public Visibility WaitVisibility { get; init; } = Visibility.Collapsed;
    // Hazır→Teslim
    public Visibility ActionVisibility { get; init; } = Visibility.Visible;
    public long? InboxItemId { get; init; } // masa-QR siparişi

    // Oluşturulmadan bu yana geçen dakika; tarih yoksa -1.
    public static int WaitMinutes(DateTimeOffset createdAt) => createdAt == default
        ? -1
        : Math.Max(0, (int)(DateTimeOffset.UtcNow - createdAt).TotalMinutes);

    // İptal edilen satırın KDS görünümü.
    public static KitchenItem Cancelled(KitchenItem source) => new()
    {
        Id = source.Id,
        Status = "cancelled",
        Station = source.Station,
        Title = source.Title,
        SubText = source.SubText,
        StatusText = "İPTAL",
        StationLabel = source.StationLabel,
        ActionText = "",
        ActionVisibility = Visibility.Collapsed,
        WaitVisibility = Visibility.Collapsed,
    };

    public static KitchenItem From(KitchenRow r)
    {
        // Any status other than "preparing" or "ready" is shown as waiting with a "Hazırla"
        // action. "ready" has no action, and its button is also collapsed below.
        var (statusText, actionText) = r.Status switch
        {
            "preparing" => ("HAZIRLANIYOR", "Hazır"),
            "ready" => ("HAZIR", ""),
            _ => ("BEKLEMEDE", "Hazırla"),
        };
        // The difference is truncated to whole minutes against UtcNow. A future CreatedAt gives 0,
        // and a default date gives -1, which hides the wait badge.
        var waitMinutes = WaitMinutes(r.CreatedAt);
        return new()
        {
            Id = r.Id,
            Status = r.Status,
            Station = r.Station,
            Title = r.InboxItemId.HasValue ? r.Name : $"{r.Name} x{r.Quantity}",
            SubText = r.InboxItemId.HasValue
                ? (r.TableName ?? "Masa") + " • MASA QR"
                : (r.TableId == 0 ? "⚡ Tezgah" : r.TableName ?? $"Masa {r.TableId}") + " • Sipariş #" + r.OrderId,
            StatusText = statusText,
            StationLabel = r.Station == "bar" ? "BAR" : "MUTFAK",
            ActionText = actionText,
            ActionVisibility = r.Status == "ready" ? Visibility.Collapsed : Visibility.Visible,
            WaitText = waitMinutes < 0 ? "" : waitMinutes < 60 ? $"{waitMinutes} dk" : $"{waitMinutes / 60} sa {waitMinutes % 60} dk",
            WaitUrgency = waitMinutes >= 15 ? "late" : waitMinutes >= 8 ? "warn" : "normal",
            WaitVisibility = waitMinutes < 0 ? Visibility.Collapsed : Visibility.Visible,
            InboxItemId = r.InboxItemId,
        };
    }
}

// Ürün = stok, tek yerden — POS stok sekmesi.
internal sealed class StockItem
{
    public long ProductId { get; init; }
    public string Name { get; init; } = "";
    public decimal Stock { get; init; }
    public string StockText { get; init; } = "";
    public string SubText { get; init; } = "";
    public string CategoryAndPrice { get; init; } = "";
    public string BarcodeText { get; init; } = "";
    public string MinStockText { get; init; } = "";
    public string PrepStationText { get; init; } = "";

    public bool IsLow { get; init; }
    public Visibility LowBadge => IsLow ? Visibility.Visible : Visibility.Collapsed;

    public static StockItem From(StockRow r)
    {
        // Products that do not track stock show "—" for stock and minimum and are never flagged
        // low, whatever Low says. Stock uses invariant formatting with at most two decimals, so
        // 3.50 gives "3.5".
        return new()
        {
            ProductId = r.ProductId,
            Name = r.Name,
            Stock = r.Stock,
            StockText = r.TracksStock ? r.Stock.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "—",
            SubText = r.TracksStock ? "stok takipli" : "takipsiz",
            CategoryAndPrice = $"{r.CategoryName ?? "Kategorisiz"} · ₺{r.Price:N2}",
            BarcodeText = string.IsNullOrWhiteSpace(r.Barcode) ? "Barkod: —" : "Barkod: " + r.Barcode,
            MinStockText = r.TracksStock ? $"Minimum: {r.MinStock:0.##}" : "Minimum: —",
            PrepStationText = r.PrepStation switch
            {
                "bar" => "Hazırlık: Bar",
                "kitchen" => "Hazırlık: Mutfak",
                _ => "Hazırlık: —",
            },
            IsLow = r.TracksStock && r.Low,
        };
    }
}
