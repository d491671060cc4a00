namespace RalteTor.Edge.Shared;

/// <summary>
/// One session's clock, anchored at a fixed LOCAL instant rather than re-derived
/// from a relative value on every receipt. For a countdown the pivot is the end of
/// the limit; otherwise it is the moment the session started running. A reply moves
/// the anchor only when it differs by more than <see cref="SessionClock.JitterTolerance"/>.
/// </summary>
public readonly record struct SessionClockAnchor(long SessionId, bool CountsDown, DateTimeOffset Pivot);

/// <summary>
/// Converts each reply's relative seconds into one fixed local anchor, so the shown clock ticks
/// smoothly between replies.
/// </summary>
public static class SessionClock
{
    /// <summary>Identical states read a second apart must not re-tick the anchor.</summary>
    public static readonly TimeSpan JitterTolerance = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The anchor for the state just received: unchanged while it still reads the
    /// same moment, re-fixed the instant a reply disproves it.
    /// </summary>
    /// <param name="remainingSeconds">null when the session has no time limit.</param>
    /// <param name="activeSeconds">the elapsed runtime, used when there is no countdown.</param>
    /// <param name="receivedAt">the LOCAL instant of the reply.</param>
    public static SessionClockAnchor Anchor(
        SessionClockAnchor? previous, long sessionId, int? remainingSeconds, int activeSeconds, DateTimeOffset receivedAt)
    {
        // Switching between countdown and running clock always re-anchors, even when the pivots
        // happen to line up.
        var countsDown = remainingSeconds is not null;
        var pivot = remainingSeconds is { } remaining
            ? receivedAt.AddSeconds(remaining)
            // Without a countdown the pivot is the start of the elapsed runtime.
            : receivedAt.AddSeconds(-Math.Max(0, activeSeconds));

        // A different session or a move of more than two seconds replaces the anchor; within that
        // band the old pivot is kept so the display does not jump by a second.
        if (previous is { } prior && prior.SessionId == sessionId && prior.CountsDown == countsDown
            && (pivot - prior.Pivot).Duration() <= JitterTolerance)
        {
            return prior;
        }

        return new SessionClockAnchor(sessionId, countsDown, pivot);
    }

    /// <summary>Remaining whole seconds at <paramref name="now"/>, rounded up.</summary>
    public static int RemainingSeconds(SessionClockAnchor anchor, DateTimeOffset now)
        => (int)Math.Ceiling((anchor.Pivot - now).TotalSeconds);

    /// <summary>Elapsed whole seconds at <paramref name="now"/>, rounded down and never negative.</summary>
    public static int ElapsedSeconds(SessionClockAnchor anchor, DateTimeOffset now)
        => Math.Max(0, (int)Math.Floor((now - anchor.Pivot).TotalSeconds));

    /// <summary>Seconds past the anchor for a countdown, 0 until the time is up.</summary>
    public static int OverrunSeconds(SessionClockAnchor anchor, DateTimeOffset now)
        => anchor.CountsDown ? Math.Max(0, -RemainingSeconds(anchor, now)) : 0;

    /// <summary>
    /// The clock every surface shows: the remaining time for a countdown — and, once
    /// it is gone, the OVERRUN — else the elapsed runtime.
    /// </summary>
    public static string CounterText(SessionClockAnchor anchor, DateTimeOffset now)
        => anchor.CountsDown
            ? TimeLimitRules.CounterText(RemainingSeconds(anchor, now), 0)
            : TimeLimitRules.ElapsedText(ElapsedSeconds(anchor, now));

}
