namespace RalteTor.Edge.Shared;

/// <summary>The timed-station badge's remaining-minutes phrase: whole minutes CEILED
/// (never under-stating how long the occupant has left), floored at zero once the
/// timer lapses.</summary>
public static class TimedBadgeText
{
    /// <summary>The timed station badge's fixed title prefix.</summary>
    public const string BaseText = "Süreli masa";

    /// <summary>Whole remaining minutes, or null when the session carries no
    /// remaining time.</summary>
    public static int? RemainingMinutes(int? remainingSeconds) =>
        remainingSeconds is { } seconds ? Math.Max(0, (int)Math.Ceiling(seconds / 60.0)) : null;

    /// <summary>The badge's <c>title</c> tooltip: "kalan {n} dk"; an EXPIRED
    /// count-down — seconds at or below zero — says so instead of a zero remainder.</summary>
    public static string Tooltip(int? remainingSeconds) =>
        RemainingMinutes(remainingSeconds) is { } minutes
            ? minutes > 0 ? $"{BaseText} · kalan {minutes} dk" : $"{BaseText} · süre doldu"
            : BaseText;
}
