/*
 * Turns one inbox item into fixed display values for a WPF card, with a small view model for each
 * order line. The constructor derives every badge, time, text and visibility in one pass from the
 * item's Kind, Status, Stage and Resolution strings, so these values do not follow later changes
 * to the item. Only the reject flow changes after construction: IsRejectOpen and RejectReason
 * raise PropertyChanged. Badge colours are looked up in application resources by key, with fixed
 * brushes when the lookup fails.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>
/// Holds preformatted strings for one order line. Note and unmapped texts are null when absent, and
/// each visibility collapses its row for null or whitespace text.
/// </summary>
public sealed class CustomerInboxOrderLineVm
{
    public required string TitleText { get; init; }
    public required string LineAmountText { get; init; }
    public string? NoteText { get; init; }
    public Visibility NoteVisibility =>
        string.IsNullOrWhiteSpace(NoteText) ? Visibility.Collapsed : Visibility.Visible;
    public string? UnmappedText { get; init; }
    public Visibility UnmappedVisibility =>
        string.IsNullOrWhiteSpace(UnmappedText) ? Visibility.Collapsed : Visibility.Visible;
}

public sealed class CustomerInboxCardVm : INotifyPropertyChanged
{
    /// <summary>
    /// While true, the reject panel shows and the reject button hides.
    /// </summary>
    private bool _isRejectOpen;
    private string _rejectReason = string.Empty;

    /// <summary>
    /// The pending flag is computed once and gates every action button, so a non-pending item shows
    /// none of them.
    /// </summary>
    public CustomerInboxCardVm(CustomerInboxItemDto model, WaiterCallLabel callLabel)
    {
        Model = model;

        (KindBadgeText, var bgKey, var fgKey) = ResolveKindBadge(model, callLabel);
        KindBadgeBackground = FindBrush(bgKey, Brushes.DimGray);
        KindBadgeForeground = FindBrush(fgKey, Brushes.White);

        // A whitespace-only name counts as absent and gives empty text and a collapsed element.
        // Otherwise the trimmed name gets a dot prefix.
        CustomerText = string.IsNullOrWhiteSpace(model.CustomerName) ? string.Empty : "· " + model.CustomerName.Trim();
        CustomerVisibility = string.IsNullOrWhiteSpace(model.CustomerName) ? Visibility.Collapsed : Visibility.Visible;

        var pending = string.Equals(model.Status, "pending", StringComparison.Ordinal);
        // "served" marks any kind as delivered, but "done" only counts for waiter calls, so an
        // order resolved as "done" stays undelivered.
        IsDelivered = string.Equals(model.Resolution, "served", StringComparison.Ordinal)
                      || (string.Equals(model.Kind, "waiter", StringComparison.Ordinal)
                          && string.Equals(model.Resolution, "done", StringComparison.Ordinal));

        // Delivered cards show the resolution time and the handler. Other cards show the creation
        // time, converted to local time, as hours and minutes.
        TimeText = IsDelivered
            ? BuildDeliveredTimeText(model)
            : model.CreatedAt.ToLocalTime().ToString("HH:mm");

        var isOrder = string.Equals(model.Kind, "order", StringComparison.Ordinal);
        var isTournamentJoin = string.Equals(model.Kind, "tournament_join", StringComparison.Ordinal);
        var tournamentCustomer = string.IsNullOrWhiteSpace(model.CustomerName) ? "Müşteri" : model.CustomerName.Trim();
        // A positive total reads as an entry fee, and zero or a negative total reads as free. For
        // example, 50m formats with N2 as 50.00, using the current culture's separators.
        var tournamentFeeText = model.TotalAmount > 0m
            ? $"Giriş ₺{model.TotalAmount:N2}"
            : "Ücretsiz";
        TournamentHeadlineText = isTournamentJoin
            ? $"{tournamentCustomer} — {model.TableName} ({tournamentFeeText})"
            : null;
        TournamentSectionVisibility = isTournamentJoin ? Visibility.Visible : Visibility.Collapsed;
        OrderSectionVisibility = isOrder ? Visibility.Visible : Visibility.Collapsed;
        // Lines are built only for orders; other kinds get an empty list. The amount is Quantity ×
        // UnitPrice, so quantity 2 at 12.5 gives 25.00. Lines that are not mapped name their
        // CloudProductId.
        OrderLines = isOrder
            ? model.Items.Select(line => new CustomerInboxOrderLineVm
                {
                    TitleText = $"{line.Quantity} × {line.Name}",
                    LineAmountText = $"{line.Quantity * line.UnitPrice:N2} ₺",
                    NoteText = string.IsNullOrWhiteSpace(line.Note)
                        ? null
                        : "Not: " + line.Note.Trim(),
                    UnmappedText = line.IsMapped
                        ? null
                        : $"Bu ürün yerel katalogda bulunamadı (bulut #{line.CloudProductId}).",
                })
                .ToList()
            : [];
        // OrderNoteVisibility is derived from this computed text, so a note on a non-order item
        // stays hidden.
        OrderNoteText = isOrder && !string.IsNullOrWhiteSpace(model.Note) ? "Sipariş notu: " + model.Note.Trim() : null;
        OrderNoteVisibility = string.IsNullOrWhiteSpace(OrderNoteText) ? Visibility.Collapsed : Visibility.Visible;
        TotalAmountText = $"₺{model.TotalAmount:N2}";

        // Approve shows only at stage "received" and Ready only at "preparing". Any other stage
        // shows neither button.
        ApproveVisibility = pending && isOrder && string.Equals(model.Stage, "received", StringComparison.Ordinal)
            ? Visibility.Visible
            : Visibility.Collapsed;
        ReadyVisibility = pending && isOrder && string.Equals(model.Stage, "preparing", StringComparison.Ordinal)
            ? Visibility.Visible
            : Visibility.Collapsed;
        WaiterDoneVisibility = pending && string.Equals(model.Kind, "waiter", StringComparison.Ordinal)
            ? Visibility.Visible
            : Visibility.Collapsed;
        OpenTableVisibility = pending && string.Equals(model.Kind, "table_open", StringComparison.Ordinal)
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Paid and free-only use the same zero threshold as the fee text. A pending tournament
        // join therefore shows exactly one of the two.
        TournamentPaidVisibility = pending && isTournamentJoin && model.TotalAmount > 0m
            ? Visibility.Visible
            : Visibility.Collapsed;
        TournamentFreeOnlyVisibility = pending && isTournamentJoin && model.TotalAmount <= 0m
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    public CustomerInboxItemDto Model { get; }
    public bool IsDelivered { get; }
    public long Id => Model.Id;
    public string KindBadgeText { get; }
    public Brush KindBadgeBackground { get; }
    public Brush KindBadgeForeground { get; }
    public string TableName => Model.TableName;
    public string CustomerText { get; }
    public Visibility CustomerVisibility { get; }
    public string? TournamentHeadlineText { get; }
    public Visibility TournamentSectionVisibility { get; }
    public string TimeText { get; }
    public IReadOnlyList<CustomerInboxOrderLineVm> OrderLines { get; }
    public Visibility OrderSectionVisibility { get; }
    public string? OrderNoteText { get; }
    public Visibility OrderNoteVisibility { get; }
    public string TotalAmountText { get; }
    /// <summary>
    /// The warning is read from the model on each access, not cached in the constructor.
    /// </summary>
    public string? WarningText => Model.WarningMessage;
    public Visibility WarningVisibility => string.IsNullOrWhiteSpace(Model.WarningMessage) ? Visibility.Collapsed : Visibility.Visible;
    public Visibility ApproveVisibility { get; }
    public Visibility ReadyVisibility { get; }
    public Visibility WaiterDoneVisibility { get; }
    public Visibility OpenTableVisibility { get; }
    public Visibility TournamentPaidVisibility { get; }
    public Visibility TournamentFreeOnlyVisibility { get; }
    /// <summary>
    /// Evaluated on each read. It covers orders, table-open requests and tournament joins, but
    /// never waiter calls. For these kinds, delivered means resolution "served".
    /// </summary>
    public bool SupportsReject => !IsDelivered
                                  && string.Equals(Model.Status, "pending", StringComparison.Ordinal)
                                  && (string.Equals(Model.Kind, "order", StringComparison.Ordinal)
                                      || string.Equals(Model.Kind, "table_open", StringComparison.Ordinal)
                                      || string.Equals(Model.Kind, "tournament_join", StringComparison.Ordinal));
    /// <summary>
    /// The button and the panel are never both visible, because the open flag hides the button and
    /// shows the panel.
    /// </summary>
    public Visibility RejectButtonVisibility => SupportsReject && !_isRejectOpen ? Visibility.Visible : Visibility.Collapsed;
    public Visibility RejectPanelVisibility => _isRejectOpen ? Visibility.Visible : Visibility.Collapsed;

    public bool IsRejectOpen
    {
        get => _isRejectOpen;
        set
        {
            // The equality guard stops repeated notifications. Both reject visibilities depend on
            // this flag, so they must be raised too, or their bindings keep stale values.
            if (_isRejectOpen == value) return;
            _isRejectOpen = value;
            Raise(nameof(IsRejectOpen));
            Raise(nameof(RejectButtonVisibility));
            Raise(nameof(RejectPanelVisibility));
        }
    }

    public string RejectReason
    {
        get => _rejectReason;
        set
        {
            // The comparison is ordinal, so only a real text change notifies.
            if (_rejectReason == value) return;
            _rejectReason = value;
            Raise(nameof(RejectReason));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// With no subscribers this does nothing.
    /// </summary>
    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Uses CreatedAt when ResolvedAt is null. Waiter calls get a different prefix than other
    /// kinds. The handler's trimmed name is appended only when it is not blank.
    /// </summary>
    private static string BuildDeliveredTimeText(CustomerInboxItemDto item)
    {
        var when = (item.ResolvedAt ?? item.CreatedAt).ToLocalTime().ToString("HH:mm");
        if (string.Equals(item.Kind, "waiter", StringComparison.Ordinal))
            return string.IsNullOrWhiteSpace(item.HandledByName)
                ? "Görüldü · " + when
                : "Görüldü · " + when + " · " + item.HandledByName!.Trim();
        return string.IsNullOrWhiteSpace(item.HandledByName)
            ? "Teslim " + when
            : "Teslim " + when + " · " + item.HandledByName!.Trim();
    }

    /// <summary>
    /// Order badges check Resolution first and then Stage: served, then preparing, and any other
    /// stage shows as new. A waiter call counts as seen when either Resolution or Status is "done";
    /// unlike IsDelivered, Status alone is enough here. Check requests are matched
    /// case-insensitively, and other calls take their text from WaiterCallLabels using callLabel.
    /// An unknown kind shows its name in upper case with neutral keys.
    /// </summary>
    private static (string Text, string BackgroundKey, string ForegroundKey) ResolveKindBadge(CustomerInboxItemDto item, WaiterCallLabel callLabel)
    {
        if (string.Equals(item.Kind, "order", StringComparison.Ordinal))
        {
            if (string.Equals(item.Resolution, "served", StringComparison.Ordinal))
                return ("SİPARİŞ · TESLİM EDİLDİ", "Surface2", "Ink2");
            return string.Equals(item.Stage, "preparing", StringComparison.Ordinal)
                ? ("SİPARİŞ · HAZIRLANIYOR", "WarnSoft", "StWarn")
                : ("SİPARİŞ · YENİ", "PrimaryTint", "Primary");
        }

        if (string.Equals(item.Kind, "waiter", StringComparison.Ordinal))
        {
            var isCheck = string.Equals(item.WaiterType, "check", StringComparison.OrdinalIgnoreCase);
            if (string.Equals(item.Resolution, "done", StringComparison.Ordinal)
                || string.Equals(item.Status, "done", StringComparison.Ordinal))
            {
                return isCheck
                    ? ("HESAP İSTEĞİ · GÖRÜLDÜ", "Surface2", "Ink2")
                    : (WaiterCallLabels.SeenBadge(callLabel), "Surface2", "Ink2");
            }
            return isCheck
                ? ("HESAP İSTEĞİ", "WarnSoft", "StWarn")
                : (WaiterCallLabels.CallBadge(callLabel), "PrimaryTint", "Primary");
        }

        if (string.Equals(item.Kind, "table_open", StringComparison.Ordinal))
            return ("MASA AÇMA İSTEĞİ", "PrimaryTint", "Primary");

        if (string.Equals(item.Kind, "tournament_join", StringComparison.Ordinal))
            return ("Turnuva katılım isteği", "PrimaryTint", "Primary");

        return (item.Kind.ToUpperInvariant(), "Surface2", "Ink2");
    }

    /// <summary>
    /// TryFindResource searches the application's resources. A null Application.Current, a missing
    /// key or a resource that is not a brush all yield the fallback.
    /// </summary>
    private static Brush FindBrush(string key, Brush fallback) =>
        Application.Current?.TryFindResource(key) as Brush ?? fallback;
}
