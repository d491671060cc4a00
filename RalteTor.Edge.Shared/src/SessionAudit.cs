using System.Globalization;

namespace RalteTor.Edge.Shared;

/// <summary>
/// One attributed change to a play session, as the operator sees it under the session identity card. <c>Kind</c> is a closed
/// vocabulary and deliberately NOT overloaded: <c>start_time</c> is a correction of a wrong starting time (a typo made at arrival),
///<c>time_limit</c> a change of the allotted session duration, <c>add_time</c> minutes added, <c>tariff</c> and <c>players</c>
/// their own columns. They must never be shown as one another.
/// <para>
/// <c>UserName</c> is the account display name. An empty name leaves the account out of the meta line.
/// </para>
/// <para>
/// <c>PreviousStart</c> is nullable because a missing value must stay visibly missing rather than being filled with "now".
/// <c>PreviousKnown</c> set to <c>false</c> is the explicit marker that the earlier value was never recorded, and the new
/// starting time is the only thing known. Only <c>start_time</c> uses the start fields; every other kind leaves them <c>NULL</c>.
/// </para>
/// <para>
/// <c>FromArrival</c> marks a tariff or player change whose "previous" side is the arrival rather than a recorded edit; the
/// text then says so rather than silently inventing a before.
/// </para>
/// </summary>
public sealed record SessionChangeEntry(
    DateTimeOffset At,
    string Kind,
    string UserName,
    string? Reason = null,

    // Time column fields.
    DateTimeOffset? PreviousStart = null,
    DateTimeOffset? NewStart = null,

    // Duration and tariff column fields.
    int? PreviousMinutes = null,
    int? NewMinutes = null,
    string? PreviousTariff = null,
    string? NewTariff = null,

    // Minutes added.
    int? AddedMinutes = null,

    // Player-count columns.
    int? PreviousPlayers = null,
    int? NewPlayers = null,
    bool FromArrival = false,
    bool PreviousKnown = true);

/// <summary>A page of the newest audited changes for a session, ready to serialise.</summary>
public sealed record SessionChangesPage(long SessionId, IReadOnlyList<SessionChangeEntry> Items);

/// <summary>Display lines for the session-changes card; null when no data.</summary>
public sealed record SessionChangeLine(string? TimeText, string? Text, string? MetaText);

/// <summary>
/// Pure formatting for the last 3 changes card. Turkish wording changes here only; SQL values, enum names and device IDs stay untouched.
/// </summary>
public static class SessionChangeText
{
    // TR for user wording.
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>First that many rows render; the rest wait behind "Tümünü göster".</summary>
    public const int CollapsedCount = 3;

    /// <summary>Said where no earlier value was recorded.</summary>
    public const string PreviousNotRecorded = "önceki değer kaydedilmemiş";

    /// <summary>
    /// Renders one entry as a time-of-day, body and meta line, all in the given zone. Only the
    /// clock time is kept here, so the day of an entry that crossed midnight shows only through the
    /// start_time body.
    /// </summary>
    public static SessionChangeLine Describe(SessionChangeEntry entry, TimeZoneInfo zone)
        => new(
            TimeZoneInfo.ConvertTime(entry.At, zone).ToString("HH:mm", Tr),
            Body(entry, zone),
            Meta(entry));

    /// <summary>The changed part only.</summary>
    private static string Body(SessionChangeEntry entry, TimeZoneInfo zone)
    {
        // "gelişten itibaren" marks a change whose stored "previous" is the arrival, not a recorded edit.
        var origin = entry.FromArrival ? " (gelişten itibaren)" : string.Empty;

        // An unknown kind falls through as its raw string rather than being coerced into a known
        // wording, so a new column never masquerades as an existing one.
        return entry.Kind switch
        {
            "start_time" => StartText(entry, zone),
            "time_limit" => $"Süre {Minutes(entry.PreviousMinutes)} → {Minutes(entry.NewMinutes)}",
            "add_time" => $"Süre +{entry.AddedMinutes ?? 0} dk",
            "tariff" => $"Tarife {entry.PreviousTariff ?? "—"} → {entry.NewTariff ?? "—"}{origin}",
            "players" => $"Kişi {entry.PreviousPlayers?.ToString(Tr) ?? "—"} → {entry.NewPlayers?.ToString(Tr) ?? "—"}{origin}",
            _ => entry.Kind,
        };
    }

    private static string StartText(SessionChangeEntry entry, TimeZoneInfo zone)
    {
        // With no new start there is nothing to show a before or after for, so only the bare fact
        // of a correction is shown.
        if (entry.NewStart is not { } newStart)
        {
            return "Başlangıç düzeltildi";
        }

        // Both sides are converted to the display zone before their dates are compared, so a
        // correction across local midnight is caught even when the UTC dates agree.
        var current = TimeZoneInfo.ConvertTime(newStart, zone);

        // Unknown prior value: the marker states where the time stops being knowable instead of inventing one.
        if (!entry.PreviousKnown || entry.PreviousStart is not { } previousStart)
        {
            // Only the new time is shown, as HH:mm and without a date, since there is no earlier
            // side to compare days with.
            return $"Başlangıç → {current.ToString("HH:mm", Tr)} ({PreviousNotRecorded})";
        }

        var previous = TimeZoneInfo.ConvertTime(previousStart, zone);
        // Both sides get the same format so the arrow reads evenly; e.g. 23:50 on the 3rd
        // corrected to 00:10 on the 4th shows "03.MM 23:50 → 04.MM 00:10" style with day and
        // month.
        var format = previous.Date == current.Date ? "HH:mm" : "dd.MM HH:mm";

        return $"Başlangıç {previous.ToString(format, Tr)} → {current.ToString(format, Tr)}";
    }

    /// <summary>Open ended sessions have no minutes to show, and the word for it beats an em dash.</summary>
    private static string Minutes(int? minutes)
        => minutes is { } m ? $"{m} dk" : "süresiz";

    /// <summary>Account and reason only; nothing a device id or a user id should surface.</summary>
    private static string? Meta(SessionChangeEntry entry)
    {
        // Capacity 2 matches the at most two parts: account and reason.
        var parts = new List<string>(2);

        if (!string.IsNullOrWhiteSpace(entry.UserName))
        {
            parts.Add(entry.UserName.Trim());
        }

        if (!string.IsNullOrWhiteSpace(entry.Reason))
        {
            // The reason is trimmed after the whitespace check, so a padded reason never yields an
            // empty "gerekçe: " label.
            parts.Add("gerekçe: " + entry.Reason!.Trim());
        }

        // Null rather than an empty string, so the card can drop the meta line entirely when
        // neither account nor reason is known.
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    /// <summary>
    /// Live value of the same timestamp, labelled as such so it is never confused with the audited trail below it.
    /// Unknown state stays absent rather than rendering a made-up time.
    /// </summary>
    public static string? CurrentStartLine(string? currentTime)
        => string.IsNullOrWhiteSpace(currentTime) ? null : "Şu anki başlangıç: " + currentTime!.Trim();

    /// <summary>
    /// Label of the expand control. The collapsed state shows how many rows there are in total; the expanded state says how
    /// to put it back.
    /// </summary>
    public static string ToggleText(int total, bool expanded)
        => expanded ? "Daha az göster" : $"Tümünü göster ({total})";
}
