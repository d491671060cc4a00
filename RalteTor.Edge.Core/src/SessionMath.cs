/*
 * Computes session durations and hourly charges from a LocalSession's start, arrival and end times
 * and its JSON list of pause intervals. Active and occupied time share ElapsedFrom, which clips
 * each pause to the measured window and subtracts it. Calendar time ignores pauses and drives the
 * long-open check against LongOpenSessionGuard.Threshold. LongOpenSessionException carries a
 * session's figures, formatted through LongOpenSessionGuard, when closing it needs approval.
 */
using System.Text.Json;
using RalteTor.Edge.Core;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// A null End marks a pause still running, and ElapsedFrom counts it up to the window's end.
/// </summary>
public sealed record PauseInterval(DateTimeOffset Start, DateTimeOffset? End);

/// <summary>
/// Çok uzun süredir açık bir hesabın onay olmadan kapatılmasını engeller;
/// metinler Shared kuralından gelir.
/// </summary>
public sealed class LongOpenSessionException : InvalidOperationException
{
    public const string Code = "long_open_approval_required";

    public long SessionId { get; }
    public long TableId { get; }
    public string TableLabel { get; }
    public TimeSpan Elapsed { get; }
    public string DurationText { get; }
    public decimal TotalAmount { get; }
    public string Title => "Bu hesap çok uzun süredir açık";

    public LongOpenSessionException(long sessionId, long tableId, string tableName, TimeSpan elapsed, decimal totalAmount)
        : base(LongOpenSessionGuard.FormatWarningBody(tableName, tableId, elapsed, totalAmount))
    {
        SessionId = sessionId;
        TableId = tableId;
        TableLabel = LongOpenSessionGuard.FormatTableLabel(tableName, tableId);
        Elapsed = elapsed;
        DurationText = LongOpenSessionGuard.FormatDurationText(elapsed);
        // The total is rounded to two decimals with midpoints away from zero, and negatives clamp
        // to zero: 12.345 becomes 12.35, and -3.4 becomes 0.
        TotalAmount = Math.Max(0m, Math.Round(totalAmount, 2, MidpointRounding.AwayFromZero));
    }
}

public static class SessionMath
{
    public static List<PauseInterval> ReadIntervals(string? json)
    {
        // Null, empty or whitespace JSON means no pauses rather than a parse error, and a JSON
        // null also yields an empty list.
        if (string.IsNullOrWhiteSpace(json)) return new();
        return JsonSerializer.Deserialize<List<PauseInterval>>(json) ?? new();
    }

    public static string WriteIntervals(List<PauseInterval> intervals)
        => JsonSerializer.Serialize(intervals);

    /// <summary>Aktif geçen süre — duraklat aralıkları hariç.</summary>
    public static TimeSpan ActiveElapsed(LocalSession session, DateTimeOffset now)
        => ElapsedFrom(session, session.StartedAt, now);

    /// <summary>
    /// Masada geçen süre — başlangıçtan bitişe kadar duraklat aralıkları düşülür.
    /// Başlangıç olarak varsa <c>ArrivedAt</c>, yoksa <c>StartedAt</c> kullanılır.
    /// </summary>
    public static TimeSpan OccupiedElapsed(LocalSession session, DateTimeOffset now)
        => ElapsedFrom(session, session.ArrivedAt ?? session.StartedAt, now);

    /// <summary>
    /// Takvim süresi — girişten bitişe (ya da şimdiye) kadar, duraklat aralıkları düşülmez.
    /// </summary>
    public static TimeSpan CalendarElapsed(LocalSession session, DateTimeOffset now)
        => LongOpenSessionGuard.CalendarElapsed(
            session.ArrivedAt ?? session.StartedAt,
            session.EndedAt ?? now);

    /// <summary>Oturum eşik süresinden uzun süredir açık mı?</summary>
    public static bool IsLongOpen(LocalSession session, DateTimeOffset now)
        => CalendarElapsed(session, now) > LongOpenSessionGuard.Threshold;

    private static TimeSpan ElapsedFrom(LocalSession session, DateTimeOffset from, DateTimeOffset now)
    {
        var to = session.EndedAt ?? now;
        // An empty or inverted window, such as an end recorded before arrival, yields zero instead
        // of a negative span.
        if (to <= from) return TimeSpan.Zero;
        var paused = TimeSpan.Zero;
        foreach (var iv in ReadIntervals(session.PausedIntervalsJson))
        {
            // Each pause is clipped to the window from `from` to `to`. For example, with a window
            // of 10:00–11:00, a pause of 09:50–10:10 adds only 10 minutes.
            var s = iv.Start < from ? from : iv.Start;
            var e = iv.End ?? to;
            if (e > to) e = to;
            if (e > s) paused += e - s;
        }
        var elapsed = to - from - paused;
        // Overlapping pause intervals are each counted, so the paused total can exceed the window;
        // clamping keeps the result at zero or above.
        return elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed;
    }

    /// <summary>
    /// Saatlik ücret — tam dakikalar üzerinden hesaplanır, kuruşa yuvarlanır.
    /// </summary>
    public static decimal Amount(TimeSpan activeElapsed, decimal hourlyRate)
    {
        // Partial minutes are dropped before pricing. For example, 90.9 minutes at a rate of 50
        // bills 90 / 60 × 50 = 75.00.
        var minutes = (int)Math.Floor(activeElapsed.TotalMinutes);
        if (minutes < 0) minutes = 0;
        return Math.Round(minutes / 60m * hourlyRate, 2, MidpointRounding.AwayFromZero);
    }

    public static int? RemainingSeconds(LocalSession session, DateTimeOffset now)
    {
        if (session.PlannedMinutes is not { } plan) return null;
        // The result goes negative once the plan is overrun, and the active seconds are truncated
        // toward zero by the int cast.
        return plan * 60 - (int)ActiveElapsed(session, now).TotalSeconds;
    }
}
