/*
 * Builds the view model for one customer request shown in a popup list, turning a
 * CustomerInboxItemDto into display text, brushes, per-kind button visibilities and a countdown
 * label. The constructor classifies the request by its Kind string and fixes every per-kind value
 * once. Busy, error, reject-panel and time state change later and raise PropertyChanged for
 * themselves and for the visibilities derived from them. The countdown label only advances when
 * RefreshTimeText is called again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>
/// One order item line in the popup; its note row is hidden when the note is null or whitespace.
/// </summary>
public sealed class CustomerRequestPopupOrderLineVm
{
    public required string TitleText { get; init; }
    public string? NoteText { get; init; }
    public Visibility NoteVisibility =>
        string.IsNullOrWhiteSpace(NoteText) ? Visibility.Collapsed : Visibility.Visible;
}

public sealed class CustomerRequestPopupRowVm : INotifyPropertyChanged
{
    private readonly DateTimeOffset _createdAt;
    private readonly DateTimeOffset? _expiresAt;
    private readonly bool _supportsReject;
    private string _timeText;
    private bool _isBusy;
    private bool _isRejecting;
    private string? _errorText;
    private string _rejectReason = string.Empty;

    public CustomerRequestPopupRowVm(CustomerInboxItemDto model, WaiterCallLabel callLabel)
    {
        Id = model.Id;
        TableName = model.TableName;
        Kind = model.Kind;
        _createdAt = model.CreatedAt;
        _expiresAt = model.ExpiresAt;

        // Kind is matched ordinally and case-sensitively, while WaiterType is matched ignoring
        // case and only matters when Kind is "waiter".
        var isOrder = string.Equals(model.Kind, "order", StringComparison.Ordinal);
        var isTableOpen = string.Equals(model.Kind, "table_open", StringComparison.Ordinal);
        var isTournament = string.Equals(model.Kind, "tournament_join", StringComparison.Ordinal);
        var isWaiter = string.Equals(model.Kind, "waiter", StringComparison.Ordinal);
        var isCheckRequest = isWaiter && string.Equals(model.WaiterType, "check", StringComparison.OrdinalIgnoreCase);
        string badge;
        string badgeBgKey;
        string badgeFgKey;
        // The check-request branch must come before the final else; any other kind, including
        // unrecognised ones, falls through to the waiter call badge built from callLabel.
        if (isOrder)
        {
            badge = "YENİ SİPARİŞ";
            badgeBgKey = "PrimaryTint";
            badgeFgKey = "Primary";
        }
        else if (isTableOpen)
        {
            badge = "MASA AÇMA İSTEĞİ";
            badgeBgKey = "PrimaryTint";
            badgeFgKey = "Primary";
        }
        else if (isTournament)
        {
            badge = "TURNUVA KATILIM İSTEĞİ";
            badgeBgKey = "PrimaryTint";
            badgeFgKey = "Primary";
        }
        else if (isCheckRequest)
        {
            badge = "HESAP İSTEĞİ";
            badgeBgKey = "WarnSoft";
            badgeFgKey = "StWarn";
        }
        else
        {
            badge = WaiterCallLabels.CallBadge(callLabel);
            badgeBgKey = "PrimaryTint";
            badgeFgKey = "Primary";
        }

        KindBadgeText = badge;
        // The badge colours come from application resources by key, with fixed fallbacks when no
        // application or matching brush exists.
        KindBadgeBackground = FindBrush(badgeBgKey, Brushes.DimGray);
        KindBadgeForeground = FindBrush(badgeFgKey, Brushes.White);

        var customerName = string.IsNullOrWhiteSpace(model.CustomerName)
            ? "Müşteri"
            : model.CustomerName.Trim();
        // Only the tournament headline uses entryFee; a TotalAmount of zero or less gives the free
        // text instead of a price.
        var entryFee = model.TotalAmount > 0
            ? $"Giriş ₺{model.TotalAmount:N2}"
            : "Ücretsiz";

        // The headline follows the same kind precedence as the badge. For example, a check request
        // for table "5" gives the table name followed by the check text, not the generic waiter
        // headline.
        HeadlineText = isOrder
            ? $"{model.TableName}: Yeni sipariş — ₺{model.TotalAmount:N2}"
            : isTableOpen
                ? $"{model.TableName}: Masa açma isteği"
                : isTournament
                    ? $"{customerName} — {model.TableName} ({entryFee})"
                    : isCheckRequest
                        ? $"{model.TableName}: Hesap istiyor"
                        : WaiterCallLabels.PopupHeadline(callLabel, model.TableName);
        // The remaining time is computed once here, so a deadline countdown shows a snapshot until
        // RefreshTimeText runs.
        _timeText = BuildTimeText(_createdAt, Kind, _expiresAt);

        OrderSectionVisibility = isOrder ? Visibility.Visible : Visibility.Collapsed;
        // Items are read only for orders; other kinds get an empty list so bindings never see
        // null.
        OrderLines = isOrder
            ? model.Items.Select(line => new CustomerRequestPopupOrderLineVm
            {
                TitleText = $"{line.Quantity} × {line.Name}",
                NoteText = string.IsNullOrWhiteSpace(line.Note)
                    ? null
                    : "Not: " + line.Note.Trim()
            }).ToList()
            : new List<CustomerRequestPopupOrderLineVm>();
        OrderNoteText = isOrder && !string.IsNullOrWhiteSpace(model.Note)
            ? "Not: " + model.Note.Trim()
            : null;
        OrderNoteVisibility = string.IsNullOrWhiteSpace(OrderNoteText)
            ? Visibility.Collapsed
            : Visibility.Visible;

        // Waiter calls, including check requests, never support rejection.
        _supportsReject = isOrder || isTournament || isTableOpen;
        var isPaidTournament = isTournament && model.TotalAmount > 0;

        WaiterDoneVisibility = isWaiter ? Visibility.Visible : Visibility.Collapsed;
        OrderActionsVisibility = isOrder ? Visibility.Visible : Visibility.Collapsed;
        TableOpenActionsVisibility = isTableOpen ? Visibility.Visible : Visibility.Collapsed;
        TournamentActionsVisibility = isTournament ? Visibility.Visible : Visibility.Collapsed;
        // Paid and free tournament rows are mutually exclusive. A TotalAmount of 50 shows the paid
        // actions, and 0 shows the free-only actions.
        TournamentPaidVisibility = isTournament && isPaidTournament ? Visibility.Visible : Visibility.Collapsed;
        TournamentFreeOnlyVisibility = isTournament && !isPaidTournament ? Visibility.Visible : Visibility.Collapsed;
        OpenInboxVisibility = isOrder || isTableOpen || isTournament ? Visibility.Visible : Visibility.Collapsed;
        // Waiter calls get an empty reason list, which matches SupportsReject being false for
        // them.
        QuickRejectReasons = isOrder
            ? new[] { "Ürün kalmadı", "Mutfak kapalı" }
            : isTableOpen
                ? new[] { "Masa dolu", "Şu an masa açamıyoruz", "Masa bulunamadı" }
                : isTournament
                    ? new[] { "Kafe isteği reddetti.", "Kontenjan doldu" }
                    : Array.Empty<string>();
    }

    public long Id { get; }
    public string TableName { get; }
    public string Kind { get; }
    public string KindBadgeText { get; }
    public Brush KindBadgeBackground { get; }
    public Brush KindBadgeForeground { get; }
    public string HeadlineText { get; }
    public string TimeText
    {
        get => _timeText;
        // The setter skips equal values so that a periodic refresh raises PropertyChanged only
        // when the displayed text actually changes.
        private set
        {
            if (_timeText == value)
            {
                return;
            }

            _timeText = value;
            Raise(nameof(TimeText));
        }
    }
    public IReadOnlyList<CustomerRequestPopupOrderLineVm> OrderLines { get; }
    public Visibility OrderSectionVisibility { get; }
    public string? OrderNoteText { get; }
    public Visibility OrderNoteVisibility { get; }
    public Visibility WaiterDoneVisibility { get; }
    public Visibility OrderActionsVisibility { get; }
    public Visibility TableOpenActionsVisibility { get; }
    public Visibility TournamentActionsVisibility { get; }
    public Visibility TournamentPaidVisibility { get; }
    public Visibility TournamentFreeOnlyVisibility { get; }
    public Visibility OpenInboxVisibility { get; }
    public IReadOnlyList<string> QuickRejectReasons { get; }
    public bool SupportsReject => _supportsReject;
    /// <summary>
    /// These three visibilities are computed from _isRejecting on each read; the IsRejecting setter
    /// raises them so the view swaps between the normal actions and the reject panel.
    /// </summary>
    public Visibility RejectVisibility => _supportsReject && !_isRejecting ? Visibility.Visible : Visibility.Collapsed;
    public Visibility RejectPanelVisibility => _isRejecting ? Visibility.Visible : Visibility.Collapsed;
    public Visibility NormalActionsVisibility => _isRejecting ? Visibility.Collapsed : Visibility.Visible;

    public bool IsRejecting
    {
        get => _isRejecting;
        set
        {
            if (_isRejecting == value) return;
            _isRejecting = value;
            Raise(nameof(IsRejecting));
            Raise(nameof(RejectVisibility));
            Raise(nameof(RejectPanelVisibility));
            Raise(nameof(NormalActionsVisibility));
        }
    }

    public string RejectReason
    {
        get => _rejectReason;
        set
        {
            // A null assignment from the view is stored as an empty string, so RejectReason never
            // returns null.
            var next = value ?? string.Empty;
            if (_rejectReason == next) return;
            _rejectReason = next;
            Raise(nameof(RejectReason));
        }
    }

    public void RefreshTimeText()
    {
        TimeText = BuildTimeText(_createdAt, Kind, _expiresAt);
    }

    /// <summary>
    /// By operator precedence, the plain clock is returned when the kind is neither table_open nor
    /// tournament_join, or when there is no expiry. Only those two kinds with a deadline get a
    /// countdown.
    /// </summary>
    private static string BuildTimeText(DateTimeOffset createdAt, string kind, DateTimeOffset? expiresAt)
    {
        var clock = createdAt.ToLocalTime().ToString("HH:mm");
        if (!string.Equals(kind, "table_open", StringComparison.Ordinal)
            && !string.Equals(kind, "tournament_join", StringComparison.Ordinal)
            || expiresAt is not { } deadline)
        {
            return clock;
        }

        // DateTimeOffset subtraction compares instants, so a deadline in any offset is measured
        // correctly against UtcNow.
        var remaining = deadline - DateTimeOffset.UtcNow;
        if (remaining <= TimeSpan.Zero)
        {
            return clock + " · süresi doldu";
        }

        // Seconds round up so the label never shows zero before expiry. For example, 90.2 s
        // remaining gives 91 s, which is 60 or more, so minutes becomes ceil(1.50) = 2. With 59.1
        // s remaining, seconds becomes 60, so minutes becomes ceil(0.985) = 1.
        var seconds = (int)Math.Ceiling(remaining.TotalSeconds);
        if (seconds >= 60)
        {
            var minutes = (int)Math.Ceiling(remaining.TotalMinutes);
            return $"{clock} · {minutes} dk kaldı";
        }

        return $"{clock} · {seconds} sn kaldı";
    }

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            if (_isBusy == value)
            {
                return;
            }

            _isBusy = value;
            Raise(nameof(IsBusy));
            // IsActionEnabled is the inverse of IsBusy, so it has to be re-announced whenever
            // IsBusy changes.
            Raise(nameof(IsActionEnabled));
        }
    }

    public bool IsActionEnabled => !_isBusy;

    public string? ErrorText
    {
        get => _errorText;
        set
        {
            if (_errorText == value)
            {
                return;
            }

            _errorText = value;
            Raise(nameof(ErrorText));
            // ErrorVisibility hides whitespace-only messages, and it is re-raised alongside
            // ErrorText.
            Raise(nameof(ErrorVisibility));
        }
    }

    public Visibility ErrorVisibility =>
        string.IsNullOrWhiteSpace(_errorText) ? Visibility.Collapsed : Visibility.Visible;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Raise(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    private static Brush FindBrush(string key, Brush fallback)
    {
        // The fallback is used when there is no current Application, when the key is missing, or
        // when the resource is not a Brush.
        return Application.Current?.TryFindResource(key) as Brush ?? fallback;
    }
}
