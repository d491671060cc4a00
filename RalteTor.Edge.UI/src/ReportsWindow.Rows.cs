using System.Globalization;
using System.Windows;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>The positional form the range report builds its session rows with.</summary>
public sealed partial class SessionRowVm
{
    /// <summary>
    /// EndText fills both EndText and EndedText, and totalText fills both NetText and GrossText, so
    /// each pair always shows the same text.
    /// </summary>
    public SessionRowVm(
        long id, long tableId, string tableName, string? zone, string displayName, string speech,
        string idText, string startText, string endText, SessionStatusKind status, string statusLabel,
        string voidText, string voidTooltip, decimal usageTotal, string usageText, decimal orderTotal,
        string orderText, string durationText, int minutes, decimal discount, string discountText,
        string tariffName, decimal total, string totalText, string paymentMethods, string meta,
        Visibility metaVisibility, bool isNewest, bool mayReopen, bool mayRefund, Visibility badgeVisibility)
    {
        Id = id;
        TableId = tableId;
        TableName = displayName;
        Zone = zone ?? "";
        Speech = speech;
        IdText = idText;
        StartText = startText;
        EndText = endText;
        EndedText = endText;
        Status = status;
        StatusLabel = statusLabel;
        VoidText = voidText;
        VoidTooltip = voidTooltip;
        UsageTotal = usageTotal;
        UsageText = usageText;
        OrderTotal = orderTotal;
        OrderText = orderText;
        DurationText = durationText;
        Minutes = minutes;
        Discount = discount;
        DiscountText = discountText;
        TariffName = tariffName;
        Total = total;
        NetText = totalText;
        GrossText = totalText;
        MethodText = paymentMethods;
        Meta = meta;
        MetaVisibility = metaVisibility;
        IsNewest = isNewest;
        MayReopen = mayReopen;
        MayRefund = mayRefund;
        BadgeVisibility = badgeVisibility;
        // All three flags come from the one status value, so at most one of refunded, cancelled
        // and transferred is true.
        IsRefunded = status == SessionStatusKind.Refunded;
        IsCancelled = status == SessionStatusKind.Cancelled;
        IsTransferred = status == SessionStatusKind.Transferred;
        RefundedText = statusLabel;
        RefundedVisibility = IsRefunded ? Visibility.Visible : Visibility.Collapsed;
        CancelledVisibility = IsCancelled ? Visibility.Visible : Visibility.Collapsed;
        TransferredVisibility = IsTransferred ? Visibility.Visible : Visibility.Collapsed;
        // The "is" pattern binds tighter than &&, so this reads mayRefund && (status is Normal or
        // Free). Refunded, cancelled and transferred rows never show the refund button.
        RefundVisibility = mayRefund && status is SessionStatusKind.Normal or SessionStatusKind.Free
            ? Visibility.Visible : Visibility.Collapsed;
        // Reopen is offered only on the newest row, and never on a refunded or cancelled one, even
        // when mayReopen is true.
        ReopenVisibility = mayReopen && isNewest && !IsRefunded && !IsCancelled
            ? Visibility.Visible : Visibility.Collapsed;
    }

    public long TableId { get; init; }
    public string Zone { get; init; } = string.Empty;
    public string Speech { get; init; } = string.Empty;
    public string IdText { get; init; } = string.Empty;
    public SessionStatusKind Status { get; init; }
    public string StatusLabel { get; init; } = string.Empty;
    public string VoidText { get; init; } = string.Empty;
    public string VoidTooltip { get; init; } = string.Empty;
    public decimal UsageTotal { get; init; }
    public decimal OrderTotal { get; init; }
    public int Minutes { get; init; }
    public decimal Discount { get; init; }
    public string Meta { get; init; } = string.Empty;
    public Visibility MetaVisibility { get; init; } = Visibility.Collapsed;
    public bool IsNewest { get; init; }
    public bool MayReopen { get; init; }
    public bool MayRefund { get; init; }
    public Visibility BadgeVisibility { get; init; } = Visibility.Collapsed;
}

/// <summary>The positional form the range report builds its quick-sale rows with.</summary>
public sealed partial class QuickSaleRowVm
{
    public QuickSaleRowVm(
        long id, string timeText, string summary, string customerLabel, decimal total, string totalText,
        decimal discount, string discountText, string paymentMethod, string note,
        Visibility refundedVisibility, bool mayRefund, Visibility refundVisibility)
    {
        Id = id;
        TimeText = timeText;
        // The customer label is appended after " · " only when it has text. Otherwise the summary
        // stands alone.
        SummaryText = string.IsNullOrWhiteSpace(customerLabel) ? summary : $"{summary} · {customerLabel}";
        SummaryTip = note;
        CustomerLabel = customerLabel;
        Total = total;
        NetText = totalText;
        Discount = discount;
        DiscountText = discountText;
        MethodText = paymentMethod;
        // Refunded state is inferred from the visibility argument, so callers mark a refunded sale
        // by passing Visible.
        IsRefunded = refundedVisibility == Visibility.Visible;
        RefundedVisibility = refundedVisibility;
        RefundedText = IsRefunded ? "İade" : string.Empty;
        MayRefund = mayRefund;
        RefundVisibility = refundVisibility;
    }

    public string CustomerLabel { get; init; } = string.Empty;
    public decimal Total { get; init; }
    public decimal Discount { get; init; }
    public bool MayRefund { get; init; }
}

/// <summary>A shift row built straight from the shift list of Core.</summary>
public sealed partial class ShiftRowVm
{
    /// <summary>
    /// Fixed Turkish culture, so shift texts look the same whatever the machine's culture is.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    internal ShiftRowVm(ReportsWindow.ShiftDto s)
    {
        Id = s.Id;
        OpenedBy = s.OpenedBy;
        // Times are shown in the machine's local zone as day.month hour:minute, with no year.
        OpenedText = s.OpenedAt.ToLocalTime().ToString("dd.MM HH:mm", Tr);
        // A null ClosedAt means the shift is still open.
        ClosedText = s.ClosedAt?.ToLocalTime().ToString("dd.MM HH:mm", Tr) ?? "açık";
        OpeningText = Money(s.OpeningFloat);
        ExpectedText = Money(s.ExpectedCash);
        CountedText = s.CountedCash is { } counted ? Money(counted) : "—";
        VarianceText = s.Variance is { } variance ? Money(variance) : "—";
        // A null variance compared with 0 is false, so an uncounted shift is never marked short.
        IsShort = s.Variance < 0;
        OpenVisibility = s.ClosedAt is null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// For example, 1234.5 gives "1.234,50 ₺", with a dot for thousands and a comma for decimals.
    /// </summary>
    private static string Money(decimal amount) => amount.ToString("N2", Tr) + " ₺";
}

/// <summary>The status word of a closed session, as the reports list shows it.</summary>
internal static class SessionStatusLabel
{
    /// <summary>
    /// Normal and any unlisted status give an empty label. Free adds its reason after " · ".
    /// </summary>
    public static string Format(SessionStatusKind status, string? freeReason) => status switch
    {
        SessionStatusKind.Cancelled => "İptal",
        SessionStatusKind.Refunded => "İade",
        SessionStatusKind.Free => "Ücretsiz (İkram) · " + FreeReasonText.Display(freeReason),
        SessionStatusKind.Transferred => "Aktarıldı",
        SessionStatusKind.Empty => "Boş",
        _ => string.Empty,
    };
}

/// <summary>What a screen reader says for one report row.</summary>
internal static class AccessibleLineSpeech
{
    /// <summary>
    /// The zone prefix and the status suffix are each added only when they have text, for example
    /// "Zone, Table, İade".
    /// </summary>
    public static string Session(string tableName, string? zone, string statusLabel)
    {
        var where = string.IsNullOrWhiteSpace(zone) ? tableName : $"{zone}, {tableName}";
        return string.IsNullOrWhiteSpace(statusLabel) ? where : $"{where}, {statusLabel}";
    }
}

/// <summary>Who a quick sale was for: the cafe member first, then the walk-in's name, phone or tag.</summary>
internal static class QuickSaleRow
{
    /// <summary>
    /// The first non-blank value wins and is trimmed. When all four are blank the result is an
    /// empty string.
    /// </summary>
    public static string CustomerLabel(string? cafeteriaMember, string? externalName, string? externalPhone, string? externalTagIdMasked) =>
        new[] { cafeteriaMember, externalName, externalPhone, externalTagIdMasked }
            .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s))?.Trim() ?? string.Empty;
}
