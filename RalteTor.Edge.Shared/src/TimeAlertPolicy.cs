namespace RalteTor.Edge.Shared;

/// <summary>
/// The sound boundaries of a bounded session. Client-local only: neither kind is a
/// wire value.
/// </summary>
public enum TimeAlertKind
{
    /// <summary>At most five minutes left of a session longer than ten minutes.</summary>
    FiveMinutesLeft,

    /// <summary>No time left.</summary>
    Expired,

    ExpiringSoon = FiveMinutesLeft,
}

/// <summary>
/// Decides which sound cue, if any, is due from the seconds left and the seconds already run.
/// </summary>
public static class TimeAlertPolicy
{
    /// <summary>Seconds left at which the warning sounds.</summary>
    public const int WarningSeconds = 300;

    /// <summary>
    /// Whether a warning or expiry boundary is due NOW — null when there is no
    /// countdown or none is due.
    /// </summary>
    /// <param name="remainingSeconds">null when the session has no time limit.</param>
    public static TimeAlertKind? Due(int? remainingSeconds, int activeSeconds)
        => remainingSeconds is not { } remaining ? null
            : remaining <= 0 ? TimeAlertKind.Expired
            // Only sessions longer than ten minutes in total get the five-minute warning.
            : remaining <= WarningSeconds && activeSeconds + remaining > 600 ? TimeAlertKind.FiveMinutesLeft
            : null;

    /// <summary>
    /// The idempotent sound key: new exactly when the session's total minutes
    /// (active + remaining) change, or the kind does — so a few seconds of jitter
    /// cannot re-ring.
    /// </summary>
    public static string Key(long sessionId, int remainingSeconds, int activeSeconds, TimeAlertKind kind)
        => $"{sessionId}:{(activeSeconds + remainingSeconds) / 60}:{kind}";
}
