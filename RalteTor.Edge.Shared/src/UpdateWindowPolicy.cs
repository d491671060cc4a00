/*
 * Decides, without I/O, when a staged update may be installed and whether a cashier's manual
 * install request is allowed. Evaluate runs a fixed ladder of blocking checks, then a 60-second
 * countdown driven by a start time the caller passes back in. EvaluateInstallRequest applies its
 * own shorter check list to a button press. Deferral timestamps are counted and trimmed over a
 * rolling 24-hour window, and the prompt helpers build exit dialog text from open-table and
 * open-order counts.
 */
namespace RalteTor.Edge.Shared;

/// <summary>
/// How a disruptive update install (= kiosk UI closes) is consented, by whom, and how
/// often. Pure policy — the tray supervisor feeds it the local orchestrator state it
/// already has, so this carries no I/O and is unit-testable on Windows CI.
/// </summary>
public static class UpdateWindowPolicy
{
    /// <summary>A cashier may defer a mandatory update at most this many times per rolling day.</summary>
    public const int MaxMandatoryDeferrals = 3;

    /// <summary>
    /// Stable codes placed in ReasonCode or Code, beside the localized message text.
    /// </summary>
    public const string NothingStaged = "nothing-staged";
    public const string ServiceNotReady = "service-not-ready";
    public const string OpenSessions = "open-sessions";
    public const string OpenSessionsConsentRequired = "open-sessions-consent-required";
    public const string OutboxPending = "outbox-pending";
    public const string ModalOpen = "modal-open";
    public const string RelaunchMissing = "relaunch-missing";
    public const string UiActive = "ui-active";
    public const string CountdownRunning = "countdown";
    public const string CountdownElapsed = "countdown-elapsed";
    public const string Ready = "ready";
    public const string CashierConsentOpenSessions = "cashier-consent-open-sessions";

    /// <summary>
    /// Idle time needed before a countdown starts, the countdown length, and the rolling span in
    /// which deferrals count.
    /// </summary>
    public static readonly TimeSpan IdleThreshold = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan CountdownLength = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan DeferralWindow = TimeSpan.FromHours(24);

    public static UpdateWindowDecision Evaluate(UpdateWindowInputs inputs)
    {
        // Only mandatory updates have a deferral figure: with 3 allowed and 2 in the last 24
        // hours, 1 is left and CanDefer is true; with 4 recorded, Math.Max clamps to 0 and
        // CanDefer is false. Non-mandatory updates can always be deferred and report null.
        var recent = CountRecentDeferrals(inputs.MandatoryDeferrals, inputs.Now);
        var deferralsLeft = inputs.Mandatory
            ? (int?)Math.Max(0, MaxMandatoryDeferrals - recent)
            : null;
        var canDefer = !inputs.Mandatory || deferralsLeft > 0;

        if (!inputs.StagedPackage)
        {
            // With nothing staged the deferral figures are dropped: CanDefer is false and
            // DeferralsLeft is null.
            return new UpdateWindowDecision(
                UpdateWindowState.NoUpdate, NothingStaged, "Kurulacak güncelleme yok.", 0, false, null);
        }

        // Every waiting decision carries the same deferral figures and a zero SecondsLeft.
        UpdateWindowDecision Wait(string code, string message) =>
            new(UpdateWindowState.Waiting, code, message, 0, canDefer, deferralsLeft);

        // The safety invariants below are checked before any countdown state, so open
        // sessions that appear mid-countdown abort the whole window.
        if (!inputs.ServiceReady)
        {
            return Wait(ServiceNotReady, "Güncelleme hazır ama kasa servisi şu an kuramıyor.");
        }

        // Mandatory updates get a message that mentions consent; the code and Waiting state are
        // the same either way.
        if (inputs.OpenLocalSessions > 0 || inputs.OpenOrders > 0)
        {
            return Wait(
                OpenSessions,
                inputs.Mandatory
                    ? "Zorunlu güncelleme hazır. Açık masa/adisyon var; masalar kapanınca ya da onayınızla kurulacak."
                    : "Güncelleme hazır. Açık masa/adisyon var; masalar kapanınca kurulacak.");
        }

        if (inputs.PendingOutbox > 0)
        {
            return Wait(OutboxPending, "Güncelleme hazır. Buluta gönderim sürüyor; bitince kurulacak.");
        }

        if (inputs.ModalOpen)
        {
            return Wait(ModalOpen, "Güncelleme hazır. Açık pencere kapanınca kurulacak.");
        }

        if (!inputs.RelaunchAvailable)
        {
            return Wait(
                RelaunchMissing,
                "Güncelleme hazır. Kasa ekranını geri açacak betik bulunamadı; 'Kur' ile elle kurun.");
        }

        // Once a countdown has started, idle time is no longer checked; only the blocking checks
        // above can interrupt it.
        if (inputs.CountdownStartedAt is { } startedAt)
        {
            // Example: started 20.4 s ago gives 39.6 s left, shown as 40 after rounding up; at 60
            // s or more the decision becomes InstallNow.
            var left = CountdownLength - (inputs.Now - startedAt);
            if (left > TimeSpan.Zero)
            {
                return new UpdateWindowDecision(
                    UpdateWindowState.Countdown,
                    CountdownRunning,
                    CountdownMessage(left),
                    (int)Math.Ceiling(left.TotalSeconds),
                    canDefer,
                    deferralsLeft);
            }

            return new UpdateWindowDecision(
                UpdateWindowState.InstallNow, CountdownElapsed, "Güncelleme kuruluyor.", 0, canDefer, deferralsLeft);
        }

        // Reached only when no countdown is running; less than 10 minutes of idle keeps the window
        // waiting.
        if (inputs.UiIdleFor < IdleThreshold)
        {
            return Wait(UiActive, $"Güncelleme hazır. Kasa {IdleThreshold.TotalMinutes:0} dk boşta kalınca kurulacak.");
        }

        // Idle long enough reports a full 60-second countdown. Evaluate keeps no state, so the
        // countdown only advances once the caller passes its start time back in
        // CountdownStartedAt.
        return new UpdateWindowDecision(
            UpdateWindowState.Countdown,
            CountdownRunning,
            CountdownMessage(CountdownLength),
            (int)CountdownLength.TotalSeconds,
            canDefer,
            deferralsLeft);
    }

    /// <summary>
    /// Authorizes a "Şimdi kur" click.
    /// </summary>
    public static UpdateInstallRequestDecision EvaluateInstallRequest(
        UpdateInstallConsent consent,
        bool stagedPackage,
        bool mandatory,
        int openLocalSessions,
        int openOrders,
        int pendingOutbox,
        bool confirmOpenSessions)
    {
        if (!stagedPackage)
        {
            return new UpdateInstallRequestDecision(false, NothingStaged, "Kurulacak hazır bir güncelleme yok.", false);
        }

        // Open tables or orders are handled before the outbox check, so a confirmed install with
        // open sessions is allowed even while outbox items are pending.
        if (openLocalSessions > 0 || openOrders > 0)
        {
            var activity = $"{openLocalSessions} açık masa, {openOrders} açık adisyon";
            // A default consent value refuses outright without asking for confirmation; any other
            // value moves on to the explicit confirmation flag.
            if (consent == default)
            {
                return new UpdateInstallRequestDecision(
                    false, OpenSessions, activity + " var; güncelleme masalar kapanınca kurulabilir.", false);
            }

            // Without the confirm flag, NeedsOpenSessionConsent is true so the caller can ask and
            // retry with the flag set.
            if (!confirmOpenSessions)
            {
                return new UpdateInstallRequestDecision(
                    false,
                    OpenSessionsConsentRequired,
                    activity + " var. Açık onayla kurulabilir: masaların süreleri ve adisyonları korunur, kasa yaklaşık 1-2 dakika hesap kapatamaz.",
                    true);
            }

            return new UpdateInstallRequestDecision(
                true,
                CashierConsentOpenSessions,
                mandatory
                    ? "Zorunlu güncelleme kasiyer onayıyla kuruluyor; açık masalar korunur."
                    : "Güncelleme kasiyer onayıyla kuruluyor; açık masalar korunur.",
                false);
        }

        if (pendingOutbox > 0)
        {
            return new UpdateInstallRequestDecision(
                false, OutboxPending,
                $"Buluta gönderilmeyi bekleyen {pendingOutbox} işlem var; gönderim bitince tekrar deneyin.",
                false);
        }

        return new UpdateInstallRequestDecision(true, Ready, "Güncelleme kuruluyor.", false);
    }

    public static int CountRecentDeferrals(IReadOnlyList<DateTimeOffset>? deferrals, DateTimeOffset now)
    {
        // A null list means no deferrals, so a mandatory update keeps all 3.
        if (deferrals is null)
        {
            return 0;
        }

        // An entry counts only if it is not in the future and is less than 24 hours old; one
        // exactly 24 hours old is excluded.
        return deferrals.Count(at => at <= now && now - at < DeferralWindow);
    }

    /// <summary>
    /// Keeps the same entries CountRecentDeferrals counts, oldest first, as a new list; null gives
    /// an empty list.
    /// </summary>
    public static IReadOnlyList<DateTimeOffset> PruneDeferrals(IReadOnlyList<DateTimeOffset>? deferrals, DateTimeOffset now) =>
        (deferrals ?? [])
        .Where(at => at <= now && now - at < DeferralWindow)
        .OrderBy(at => at)
        .ToList();

    /// <summary>
    /// Shared wording for the two prompts the exit guard throws — the runtime countdown
    /// window and the headless pre-stop console guard. Both must say the same safety
    /// facts.
    /// </summary>
    public static string OpenActivityNotice(int openTables, int openOrders)
    {
        // Zero or negative counts are treated as no activity; with both absent the result is
        // empty.
        if (openTables > 0 && openOrders > 0)
        {
            return $"Şu an {openTables} açık masa ve {openOrders} açık adisyon var.";
        }

        if (openTables > 0)
        {
            return $"Şu an {openTables} açık masa var.";
        }

        if (openOrders > 0)
        {
            return $"Şu an {openOrders} açık adisyon var.";
        }

        return string.Empty;
    }

    public static string FormatExitPrompt(string question, int openTables, int openOrders, bool stagedUpdate, string targetVersion)
    {
        var notice = OpenActivityNotice(openTables, openOrders);
        // The notice paragraph is added only when there is open activity, so an idle till gets the
        // bare question.
        var head = string.IsNullOrEmpty(notice) ? question : question + "\n\n" + notice;
        if (!stagedUpdate)
        {
            return head;
        }

        // Appended after a blank line only when an update is staged; targetVersion is inserted as
        // given after the letter v.
        return head + "\n\nKapatırsanız bekleyen güncelleme (v" + targetVersion + ") kurulacak; kasa ~1 dk kapalı kalır. Kasa ekranını kurulumdan sonra yeniden açmanız gerekir.";
    }

    /// <summary>
    /// Rounds up so a fraction of a second still shows as at least 1 second, matching SecondsLeft
    /// in Evaluate.
    /// </summary>
    private static string CountdownMessage(TimeSpan left) =>
        $"Kasa boş — güncelleme {(int)Math.Ceiling(left.TotalSeconds)} sn sonra kurulacak. Kasa ~1 dk kapanır, sonra kendiliğinden açılır.";
}
