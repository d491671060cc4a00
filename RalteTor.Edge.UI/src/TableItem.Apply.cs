/*
 * Copies one Core table row into the card and derives its display state from it. This till's
 * session always wins, and the other till's session fills the gaps only when this till has none.
 * The copied figures then give the pause, expiry and warning flags, the clock anchor, and the
 * time, amount and status texts, after which change notifications go out and the card's look is
 * refreshed. On each call, the previous _clockAnchor is passed back into SessionClock.Anchor, so
 * that field carries state from one refresh to the next.
 */
using System.Globalization;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

internal sealed partial class TableItem
{
    /// <summary>
    /// With "N2", this culture writes 1234.5 as "1.234,50", using a dot to group thousands and a
    /// comma for decimals.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Takes one row of Core's table list into the card: occupancy, the session's figures (the
    /// other till's session when this till has none), the live clock, the customer, the status
    /// badge and the card chrome.
    /// </summary>
    public void Apply(TableRow r)
    {
        // The time is read once, so the clock anchor and the counter text below work from the same
        // instant.
        var now = DateTimeOffset.UtcNow;
        var s = r.Session;
        // When this till has a session, remote stays null, so every s ?? remote fallback below
        // takes the remote value only for a table without a local session.
        var remote = s is null ? r.RemoteSession : null;

        WebIcon = r.Icon;
        Occupied = r.Occupied;
        RemoteOccupied = r.RemoteOccupied;
        Conflict = r.Conflict;
        Adoptable = r.Adoptable;
        ConflictCloudSessionId = r.ConflictCloudSessionId;
        // These lines read r.RemoteSession directly rather than through remote, so they keep the
        // other till's data even when this till also holds a session.
        OwnerTillName = r.RemoteSession?.OwnerTillName;
        IsMaintenance = r.Status == "maintenance";
        RemoteCloudSessionId = r.RemoteSession?.CloudSessionId;
        RemoteAmount = r.RemoteSession?.CurrentAmount ?? 0m;
        RemoteCloseCloudId = r.RemoteSession?.CloudSessionId;
        RemoteCloseSnapshot = r.RemoteSession;

        SessionId = s?.Id;
        CustomerId = s?.CustomerId ?? remote?.CustomerId;
        RemainingSeconds = s?.RemainingSeconds ?? remote?.RemainingSeconds;
        // Remote sessions give whole minutes, so 12 minutes becomes 720 seconds; a table with
        // neither session gets 0.
        ActiveSeconds = s?.ActiveSeconds ?? (remote?.DurationMinutes ?? 0) * 60;
        LiveAmount = s?.LiveAmount ?? remote?.CurrentAmount ?? 0m;
        OpenOrdersTotal = s?.OpenOrdersTotal ?? 0m;
        TariffName = s?.TariffName;
        StartedAt = s?.StartedAt ?? remote?.StartedAt;
        PrepaidAmount = s?.PrepaidAmount ?? remote?.PrepaidAmount ?? 0m;
        OpeningFee = s?.OpeningFee ?? 0m;
        TransferredAmount = s?.TransferredAmount ?? 0m;
        TransferredFrom = s?.TransferredFrom;
        PaidSoFar = s?.PaidAmount ?? 0m;
        // A table without a session gets empty lists rather than null.
        Periods = s?.Periods ?? new();
        Transfers = s?.Transfers ?? new();
        AutoPauseEndsAt = s?.AutoPauseEndsAt;
        AutoPauseRemainingSeconds = s?.AutoPauseRemainingSeconds;
        PausedAt = s?.PausedAt;
        CustomerHasLoyaltyCard = s?.CustomerHasLoyaltyCard ?? false;
        CustomerDiscountPercent = s?.CustomerDiscountPercent;
        MemberTierName = s?.CustomerTierName;
        IsMember = !string.IsNullOrWhiteSpace(s?.CustomerTierName);
        SetRawCustomer(s?.CustomerName ?? remote?.CustomerName ?? "");

        var busy = Occupied || RemoteOccupied;
        var sessionKey = s?.Id ?? remote?.CloudSessionId;
        // Each flag requires busy, so a free table never shows as paused or auto-paused, whatever
        // the row's session fields say.
        Paused = busy && (s?.Status == (int)SessionState.Paused || remote?.IsPaused == true);
        _expiredAutoPaused = busy && s?.IsAutoPaused == true;
        OpenEnded = RemainingSeconds is null;
        RemainingKnown = !busy || OpenEnded || RemainingSeconds is not null;
        // No alert is computed for a paused session, so _expired and _warning are false while
        // paused.
        var alert = busy && !Paused ? TimeAlertPolicy.Due(RemainingSeconds, ActiveSeconds) : null;
        _expired = alert == TimeAlertKind.Expired;
        _warning = alert == TimeAlertKind.FiveMinutesLeft;
        _armCount = busy ? WebTableMetrics.ParseArmCount(TariffName) : null;

        // A running session ticks from its anchor; a paused one keeps the reading taken here.
        _clockAnchor = busy && !Paused && sessionKey is { } key
            ? SessionClock.Anchor(_clockAnchor, key, RemainingSeconds, ActiveSeconds, now)
            : null;
        // Only a manual pause freezes the reading; an expired, auto-paused session instead shows
        // the auto-pause countdown below.
        _pausedCounterText = Paused && !_expiredAutoPaused
            ? TimeLimitRules.ManualPauseText(RemainingSeconds, ActiveSeconds)
            : null;
        // Texts are chosen in this order: a free table shows its maintenance or reserved label; an
        // auto-paused one shows the auto-pause time left (0 when unknown); otherwise the frozen
        // pause text or the live counter from the anchor, or empty when neither exists.
        TimeText = !busy
            ? IsMaintenance ? "Bakımda" : r.Status == "reserved" ? "Rezerve" : ""
            : _expiredAutoPaused ? TimeLimitRules.AutoPauseText(AutoPauseRemainingSeconds ?? 0)
            : _pausedCounterText ?? (_clockAnchor is { } anchor ? SessionClock.CounterText(anchor, now) : "");
        AmountText = busy ? RunningTotal.ToString("N2", Tr) + " ₺" : "";

        // Expired takes precedence over the warning key, which covers a warning, a pause and an
        // auto-pause; an expired, auto-paused session therefore gets StWarn while its text reads
        // SÜRE DOLDU.
        StatusKey = !busy
            ? r.Status == "reserved" ? "StReserve" : "StFree"
            : _expired ? "StExpired"
            : _warning || Paused || _expiredAutoPaused ? "StWarn"
            : "StBusy";
        // DİĞER KASA appears only when the other till holds the table, this till does not, and no
        // time state applies.
        StatusText = !busy
            ? IsMaintenance ? "BAKIMDA" : r.Status == "reserved" ? "REZERVE" : ""
            : _expiredAutoPaused || _expired ? "SÜRE DOLDU"
            : Paused ? "DURAKLATILDI"
            : _warning ? "SÜRE AZALDI"
            : RemoteOccupied && !Occupied ? "DİĞER KASA"
            : "";

        // These names are raised only after every field above is set, so bindings re-read them
        // against the complete new state.
        foreach (var name in new[] { nameof(RunningTotal), nameof(IsTimed), nameof(PanelTimeText), nameof(ClockAnchor),
                     nameof(HasCustomer), nameof(CustomerBadgeIcon), nameof(CustomerBadgeText), nameof(IsExpired),
                     nameof(IsWarning), nameof(IsReserved), nameof(IsExpiredAutoPaused), nameof(DisplayTime), nameof(DisplayAmount) })
            Raise(name);
        RefreshCardAppearance();
    }
}
