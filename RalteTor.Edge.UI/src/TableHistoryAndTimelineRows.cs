/*
 * Turns table-history and session-timeline data into rows ready for WPF binding.
 * TableHistoryVm.From builds every display string from one TableHistoryDto: Turkish labels, dates
 * and ₺ amounts, plus a brush taken from Application.Current.Resources. TimelineFilterChipVm reads
 * its texts from TimelineFilters and picks theme brushes based on a selection flag set once at
 * construction. TimelineVm holds one timeline entry. Its Text hides or shows the user name through
 * ViewPrivacy, and calling SetNamesMasked later raises PropertyChanged so bound views refresh.
 */
using System.Windows;
using System.Windows.Media;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>
/// The trailing flags and FreeAmount have defaults, so a caller that omits them gets a row that is
/// not voided and has no partial free amount.
/// </summary>
internal sealed record TableHistoryDto(long SessionId, DateTimeOffset StartedAt, DateTimeOffset? EndedAt,
    int DurationMinutes, decimal TotalAmount, decimal DiscountAmount, decimal PaidAmount,
    string PaymentMethod, bool IsFree, string ClosedBy,
    bool IsRefunded = false, bool IsCancelled = false, decimal FreeAmount = 0m);

internal sealed record TableHistoryPageDto(long TableId, string TableName, List<TableHistoryDto> Items, string? NextBefore);

internal sealed class TableHistoryVm
{
    public string Title { get; init; } = "";
    public string SubText { get; init; } = "";
    public string AmountText { get; init; } = "";
    public Brush AmountBrush { get; init; } = Brushes.Gray;
    public string DetailText { get; init; } = "";

    public long SessionId { get; init; }
    public bool IsVoided { get; init; }
    public string VoidBadgeText { get; init; } = "";
    /// <summary>
    /// Refunded or cancelled rows show a badge and a struck-through amount; other rows show
    /// neither.
    /// </summary>
    public Visibility VoidBadgeVisibility => IsVoided ? Visibility.Visible : Visibility.Collapsed;
    public TextDecorationCollection? AmountDecorations => IsVoided ? TextDecorations.Strikethrough : null;

    /// <summary>
    /// Builds all display fields in one pass, so the result never changes after creation, and it
    /// reads application resources, so a WPF Application must be running.
    /// </summary>
    public static TableHistoryVm From(TableHistoryDto row)
    {
        // The tr-TR culture applies only to the long dates in DetailText; the title and the N2
        // amounts use the thread's current culture.
        var culture = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        var start = row.StartedAt.ToLocalTime();
        var end = row.EndedAt?.ToLocalTime();
        // A session with no EndedAt is still open, so its title ends with "…" instead of an end
        // time, e.g. "05 Mar 14:00 – …".
        var title = end is { } e
            ? $"{start:dd MMM HH:mm} – {e:HH:mm}"
            : $"{start:dd MMM HH:mm} – …";

        var payment = PaymentLabel(row.PaymentMethod);
        var voided = row.IsRefunded || row.IsCancelled;
        // When both flags are set, the cancel badge wins over the refund badge.
        var voidBadge = row.IsCancelled ? "İPTAL" : row.IsRefunded ? "İADE" : "";

        // A fully free row shows only the free marker and leaves out the payment label. A
        // partially free row shows the free amount and the payment, e.g. "90 dk", the free amount,
        // "Nakit", then the closer's name.
        var subParts = new List<string> { $"{row.DurationMinutes} dk" };
        if (row.IsFree) subParts.Add("ikram");
        else if (row.FreeAmount > 0) subParts.Add($"ikram ₺{row.FreeAmount:N2}");
        if (!row.IsFree && payment.Length > 0) subParts.Add(payment);
        if (!string.IsNullOrWhiteSpace(row.ClosedBy)) subParts.Add(row.ClosedBy!);

        // Net is clamped at zero, so a total of 100 with a discount of 120 shows 0.
        var net = Math.Max(0, row.TotalAmount - row.DiscountAmount);
        // Lines that depend on a condition yield null when it fails, such as the partial-free line
        // or the status line of a row that is not voided, and the Where drops them.
        var detail = string.Join(Environment.NewLine, new[]
        {
            $"Hesap #{row.SessionId}",
            "Başlangıç: " + start.ToString("dd MMMM yyyy HH:mm", culture),
            "Kapanış: " + (end is { } ends ? ends.ToString("dd MMMM yyyy HH:mm", culture) : "—"),
            $"Süre: {row.DurationMinutes} dk",
            $"Brüt toplam: ₺{row.TotalAmount:N2}",
            row.DiscountAmount > 0 ? $"İskonto: −₺{row.DiscountAmount:N2}" : "İskonto: yok",
            $"Net tutar: ₺{net:N2}",
            $"Tahsil edilen: ₺{row.PaidAmount:N2}",
            row.FreeAmount > 0 && !row.IsFree ? $"İkram edilen kalan: ₺{row.FreeAmount:N2}" : null,
            row.IsFree ? "Kapanış: ÜCRETSİZ (ikram)" : "Ödeme: " + (payment.Length > 0 ? payment : "—"),
            row.IsCancelled ? "Durum: İPTAL EDİLDİ — tutar hiçbir toplama girmez"
                : row.IsRefunded ? "Durum: İADE EDİLDİ — tutar hiçbir toplama girmez" : null,
            string.IsNullOrWhiteSpace(row.ClosedBy) ? "Kapatan: —" : "Kapatan: " + row.ClosedBy,
        }.Where(line => line != null));

        return new TableHistoryVm
        {
            SessionId = row.SessionId,
            Title = title,
            SubText = string.Join(" · ", subParts),
            IsVoided = voided,
            VoidBadgeText = voidBadge,
            AmountText = row.IsFree ? "0,00 ₺" : $"{net:N2} ₺",
            AmountBrush = voided
                ? (Brush)Application.Current.Resources["Ink3"]
                : row.IsFree ? (Brush)Application.Current.Resources["StWarn"]
                : (Brush)Application.Current.Resources["Ink"],
            DetailText = detail,
        };
    }

    /// <summary>
    /// Known method codes map to labels, null or empty gives "" (which hides the payment in SubText
    /// and shows "—" in details), and any other code is shown unchanged.
    /// </summary>
    private static string PaymentLabel(string? method) => method switch
    {
        "cash" => "Nakit",
        "card" => "Kart",
        "balance" => "Bakiye",
        "credit" => "Veresiye",
        null or "" => "",
        _ => method,
    };
}

internal sealed record SessionTimelinePage(long SessionId, int Count, List<SessionTimelineDto> Items);

/// <summary>
/// The selection flag is fixed at construction and nothing raises change notification, so a new
/// selection means building new chips; the brushes are looked up again on each read.
/// </summary>
internal sealed class TimelineFilterChipVm
{
    public string Key { get; }
    public string Label { get; }
    public string Description { get; }

    public Brush ChipBackground => (Brush)Application.Current.Resources[_selected ? "PrimaryTint" : "Surface2"];
    public Brush ChipBorder => (Brush)Application.Current.Resources[_selected ? "PrimaryLine" : "Stroke"];
    public Brush ChipInk => (Brush)Application.Current.Resources[_selected ? "Ink" : "Ink3"];

    private bool _selected;

    public TimelineFilterChipVm(TimelineFilter filter, bool selected)
    {
        _selected = selected;
        Key = TimelineFilters.GetKey(filter);
        Label = TimelineFilters.GetLabel(filter);
        Description = TimelineFilters.GetDescription(filter);
    }
}

/// <summary>
/// Only Text ever raises PropertyChanged, and only through SetNamesMasked; every other property is
/// set once through init.
/// </summary>
internal sealed class TimelineVm : System.ComponentModel.INotifyPropertyChanged
{
    private bool _namesMasked;

    public bool NamesMasked
    {
        get => _namesMasked;
        // Setting this through init picks the starting mask without raising a notification.
        init => _namesMasked = value;
    }

    public string Text
    {
        get => string.IsNullOrWhiteSpace(UserName)
            ? Description
            : $"{Description} · {ViewPrivacy.MaskNameIf(UserName, _namesMasked)}";
        // The empty init accessor ignores any value given to Text, which is always computed from
        // Description and UserName.
        init { }
    }

    public void SetNamesMasked(bool namesMasked)
    {
        // If the flag is unchanged it returns early, so no needless refresh is raised.
        if (_namesMasked == namesMasked) return;
        _namesMasked = namesMasked;
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Text)));
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public string TimeText { get; init; } = "";
    public DateTimeOffset At { get; init; }
    public string Kind { get; init; } = "";
    public string ActionLabel { get; init; } = "";
    public string Description { get; init; } = "";
    public decimal? Amount { get; init; }
    public string? UserName { get; init; }
    public string? Via { get; init; }
    public string? PayloadJson { get; init; }
    public string AmountText { get; init; } = "";

    /// <summary>
    /// Unlike the history row, voided state here comes from the event Kind, not from flags.
    /// </summary>
    public bool IsVoided => Kind is "session.refunded" or "session.cancelled";
    public string VoidBadgeText => Kind switch
    {
        "session.refunded" => "İADE",
        "session.cancelled" => "İPTAL",
        _ => "",
    };
    public Visibility VoidBadgeVisibility => IsVoided ? Visibility.Visible : Visibility.Collapsed;
    public TextDecorationCollection? AmountDecorations => IsVoided ? TextDecorations.Strikethrough : null;

    /// <summary>
    /// Maps event kind codes to labels; null or empty gives a generic label, and unknown kinds are
    /// shown as their raw code.
    /// </summary>
    public static string LabelFor(string kind) => kind switch
    {
        "session.closed" => "Hesap kapatıldı",
        "session.free" => "İkram",
        "session.cancelled" => "Hesap iptal edildi",
        "session.refunded" => "Hesap iade edildi",
        "session.reopened" => "Hesap geri alındı",
        "session.discount" => "İskonto uygulandı",
        "session.auto_discount" => "Otomatik indirim",
        "session.payment" => "Tahsilat",
        "session.tariff_changed" => "Tarife değiştirildi",
        "session.paused_time_included" => "Duraklatılan süre hesaba eklendi",
        "session.moved" => "Masa değiştirildi",
        "session.transferred" => "Hesap aktarıldı",
        "order.created" => "Adisyon açıldı",
        "order.item_removed" => "Adisyondan ürün çıkarıldı",
        "receivable.collected" => "Alacak tahsilatı",
        "receivable.created" => "Alacak kaydedildi",
        null or "" => "İşlem",
        _ => kind,
    };
}
