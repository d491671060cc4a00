/*
 * Decides whether an update-ready banner is shown for a staged package, and what it says. Evaluate
 * first runs the conditions that hide the banner: nothing staged, version not newer, countdown
 * running, then dismissal. After that it works out whether the banner is Ready or Blocked. Version
 * comparison and labels go through UpdateVersionMatch. DismissUntil produces the expiry that
 * IsDismissed later checks against.
 */
namespace RalteTor.Edge.Shared;


public sealed record UpdateReadyBannerInputs(
    bool StagedPackage,
    string TargetVersion,
    string RunningVersion,
    bool Mandatory,
    bool ServiceReady,
    string ServiceBlockCode,
    string ServiceBlockReason,
    int OpenLocalSessions,
    int OpenOrders,
    int PendingOutbox,
    bool MayRestart,
    bool CountdownActive,
    string DismissedVersion,
    DateTimeOffset? DismissedUntil,
    DateTimeOffset Now);

public sealed record UpdateReadyBannerDecision(
    UpdateReadyBannerState State,
    string ReasonCode,
    string Title,
    string Message,
    string ButtonText,
    bool UseElevatedInstall,
    bool NeedsOpenSessionConsent)
{
    /// <summary>
    /// Visible is true for every state except Hidden; CanRestart is true only for Ready.
    /// </summary>
    public bool Visible => State != UpdateReadyBannerState.Hidden;
    public bool CanRestart => State == UpdateReadyBannerState.Ready;
}

public static class UpdateReadyBannerPolicy
{
    public const string RestartButtonText = "Şimdi Yeniden Başlat";
    public const string OutboxButtonText = "Buluta gönderim sürüyor — bitince yeniden başlatın";
    public const string NoPermissionButtonText = "Yeniden başlatma yetkiniz yok — yetkili bir kullanıcı başlatabilir";

    public static readonly TimeSpan DismissLength = TimeSpan.FromHours(4);
    public static readonly string[] InstallPermissionAnyOf = ["settings.manage", "session.close"];

    public const string NothingStaged = "nothing-staged";
    public const string NotNewer = "not-newer";
    public const string Countdown = "countdown";
    public const string Dismissed = "dismissed";
    public const string ServiceBlocked = "service-blocked";
    public const string OpenSessionsPortable = "open-sessions-portable";
    public const string ReadyOpenSessions = "ready-open-sessions";
    public const string OutboxPending = "outbox-pending";
    public const string NoPermission = "no-permission";
    public const string Ready = "ready";

    private const string ServiceNotElevatedCode = "not-elevated";
    private const string ServiceNotNewerCode = "not-newer";
    public const string PortableOpenTablesButtonText = "Açık masa varken bu kasada kurulamaz — masalar kapanınca yeniden başlatın";

    /// <summary>
    /// Hiding conditions are checked before any blocking condition, so a dismissed or counting-down
    /// banner never shows a block reason.
    /// </summary>
    public static UpdateReadyBannerDecision Evaluate(UpdateReadyBannerInputs inputs)
    {
        if (!inputs.StagedPackage) return Hidden(NothingStaged);
        // A service block code of not-newer hides the banner even when the two version strings do
        // not match.
        if (inputs.ServiceBlockCode == ServiceNotNewerCode || UpdateVersionMatch.Same(inputs.TargetVersion, inputs.RunningVersion))
            return Hidden(NotNewer);
        if (inputs.CountdownActive) return Hidden(Countdown);
        if (IsDismissed(inputs.TargetVersion, inputs.DismissedVersion, inputs.DismissedUntil, inputs.Now))
            return Hidden(Dismissed);

        var title = inputs.Mandatory
            ? $"Zorunlu güncelleme hazır: {VersionLabel(inputs.TargetVersion)}"
            : $"Güncelleme hazır: {VersionLabel(inputs.TargetVersion)}";
        var hasOpen = inputs.OpenLocalSessions > 0 || inputs.OpenOrders > 0;
        // The elevated install path applies when the service reports not-elevated, or when it is
        // not ready but gives no code. For example, ServiceReady false with an empty code chooses
        // elevated, while the code "disk-full" ends in ServiceBlocked.
        var useElevated = inputs.ServiceBlockCode == ServiceNotElevatedCode ||
                          (!inputs.ServiceReady && string.IsNullOrWhiteSpace(inputs.ServiceBlockCode));
        // Open sessions only change the wording when the install goes through the service, which
        // asks for consent.
        var message = hasOpen && !useElevated
            ? "— açık masalar korunur; kurulum için onayınız sorulur."
            : "— kasayı yeniden başlatınca kurulur.";

        if (!inputs.ServiceReady && !useElevated)
        {
            // An empty or whitespace block reason falls back to a generic button text.
            return Blocked(ServiceBlocked,
                string.IsNullOrWhiteSpace(inputs.ServiceBlockReason)
                    ? "Kasa servisi şu an kuramıyor"
                    : inputs.ServiceBlockReason);
        }

        // Open sessions are checked before the outbox, so PendingOutbox is never consulted while
        // tables are open. The elevated path cannot install with tables open at all.
        if (hasOpen)
        {
            if (useElevated)
                return Blocked(OpenSessionsPortable, PortableOpenTablesButtonText);
            if (!inputs.MayRestart)
                return Blocked(NoPermission, NoPermissionButtonText);
            return new UpdateReadyBannerDecision(
                UpdateReadyBannerState.Ready,
                ReadyOpenSessions,
                title,
                message,
                RestartButtonText,
                useElevated,
                NeedsOpenSessionConsent: true);
        }

        if (inputs.PendingOutbox > 0)
            return Blocked(OutboxPending, OutboxButtonText);
        if (!inputs.MayRestart)
            return Blocked(NoPermission, NoPermissionButtonText);

        return new UpdateReadyBannerDecision(
            UpdateReadyBannerState.Ready,
            Ready,
            title,
            message,
            RestartButtonText,
            useElevated,
            NeedsOpenSessionConsent: false);

        // Captures title, message and useElevated, so every blocked decision carries the same
        // header as a Ready one.
        UpdateReadyBannerDecision Blocked(string code, string buttonText) => new(
            UpdateReadyBannerState.Blocked,
            code,
            title,
            message,
            buttonText,
            useElevated,
            NeedsOpenSessionConsent: false);
    }

    public static bool IsDismissed(string targetVersion, string dismissedVersion, DateTimeOffset? dismissedUntil, DateTimeOffset now)
    {
        // A null DismissedUntil means the banner was never dismissed.
        if (dismissedUntil is not DateTimeOffset until) return false;
        // A dismissal only applies to the version that was dismissed; a newer staged version shows
        // again.
        if (!UpdateVersionMatch.Same(targetVersion, dismissedVersion)) return false;
        // A stored expiry more than DismissLength ahead is ignored. With now at 10:00, an until of
        // 14:00 hides the banner, but 15:00 does not.
        return now < until && until - now <= DismissLength;
    }

    /// <summary>
    /// The value stored here is exactly DismissLength ahead, which still passes the &lt;= check in
    /// IsDismissed.
    /// </summary>
    public static DateTimeOffset DismissUntil(DateTimeOffset now) => now + DismissLength;

    /// <summary>
    /// Hidden decisions carry empty text and false flags; callers should rely on State and
    /// ReasonCode.
    /// </summary>
    private static UpdateReadyBannerDecision Hidden(string code) => new(
        UpdateReadyBannerState.Hidden,
        code,
        "",
        "",
        RestartButtonText,
        false,
        false);

    private static string VersionLabel(string version)
    {
        var label = UpdateVersionMatch.Normalize(version);
        // An empty normalized version falls back to a generic label.
        return label.Length > 0 ? label : "yeni sürüm";
    }
}
