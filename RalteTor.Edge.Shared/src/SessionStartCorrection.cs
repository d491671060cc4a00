namespace RalteTor.Edge.Shared;

using System.Globalization;

/// <summary>
/// The start time resolved for a live session. <c>ConfirmationPrompt</c> is non-null when
/// the change is large enough, or crosses into the previous day, so that the operator has to
/// confirm it before it is saved.
/// </summary>
public sealed record TypedStartTime(DateTimeOffset StartedAt, string ConfirmationPrompt)
{
    /// <summary>
    /// True when the resolved start carries a prompt that the operator has to confirm.
    /// </summary>
    public bool RequiresConfirmation => ConfirmationPrompt is not null;
}

/// <summary>
/// Resolves the time the operator typed into a live session's printout.
///
/// An edit arrives as nothing more than a time of day, so the typed time is read as within
/// a day of now, and the result carries the prompt that makes the operator confirm a start
/// that moves far back or onto the previous day.
/// </summary>
public static class SessionStartCorrection
{
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// The longest shift, in either direction, that counts as role-approved.
    /// </summary>
    public static readonly TimeSpan RoleApprovedShiftLimit = TimeSpan.FromHours(12);

    /// <summary>
    /// How far a same-day start has to move back from the start it replaces before the
    /// change is worth confirming; a few minutes of re-timing does not ask for confirmation.
    /// </summary>
    public static readonly TimeSpan BackwardConfirmationThreshold = TimeSpan.FromMinutes(30);

    public static TypedStartTime ResolveTypedTime(
        TimeSpan typedTime,
        DateTimeOffset? currentStart,
        DateTimeOffset now,
        TimeZoneInfo zone)
    {
        // The zone is required because both the date of "today" and each offset depend on it.
        ArgumentNullException.ThrowIfNull(zone);

        // The typed time is today's occurrence unless that occurrence lies in the future,
        // in which case the session was started yesterday.
        var today = TimeZoneInfo.ConvertTime(now, zone).Date;
        var todaysOccurrence = AtLocalTime(today + typedTime, zone);

        // Equal to now still counts as today; only a strictly future occurrence is moved back a
        // day. At 10:00, a typed 10:00 stays today, while a typed 10:05 becomes yesterday at
        // 10:05.
        if (todaysOccurrence <= now)
        {
            return new TypedStartTime(todaysOccurrence, SameDayBackwardConfirmation(
                todaysOccurrence, currentStart, zone));
        }

        // Yesterday's occurrence gets its own offset from the zone, so a clock change between the
        // two days is reflected in the result.
        var yesterdaysOccurrence = AtLocalTime(today.AddDays(-1) + typedTime, zone);
        return new TypedStartTime(yesterdaysOccurrence,
            YesterdayConfirmation(yesterdaysOccurrence, currentStart, zone));
    }

    /// <summary>
    /// The session start read in the zone the settings name, that is in the cafe's own clock.
    /// </summary>
    public static string FormatStart(DateTimeOffset startedAt, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTime(startedAt, zone).ToString("dd.MM HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// True for a shift whose length, in either direction, stays within
    /// <see cref="RoleApprovedShiftLimit"/>.
    /// </summary>
    public static bool WithinRoleApprovedShift(TimeSpan shift) =>
        shift.Duration() <= RoleApprovedShiftLimit;

    private static string? SameDayBackwardConfirmation(
        DateTimeOffset todaysOccurrence,
        DateTimeOffset? currentStart,
        TimeZoneInfo zone)
    {
        // An unknown start has nothing to confirm against, and a start moved back by less
        // than the threshold is not worth confirming.
        if (currentStart is not { } current
            || current - todaysOccurrence < BackwardConfirmationThreshold)
        {
            return null;
        }

        return "Başlangıç bugün, "
            + $"{PromptStart(todaysOccurrence, zone)} — {FormatDuration(current - todaysOccurrence)} geri alınacak. Onaylıyor musunuz?";
    }

    /// <summary>
    /// Month names come from the Turkish culture so that they match the Turkish prompt text.
    /// </summary>
    private static string PromptStart(DateTimeOffset startedAt, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTime(startedAt, zone).ToString("d MMM HH:mm", Turkish);

    private static string YesterdayConfirmation(DateTimeOffset yesterdaysOccurrence,
        DateTimeOffset? currentStart, TimeZoneInfo zone)
    {
        // The prompt always builds: with no current start it announces yesterday unadorned,
        // which is exactly what the operator is being asked to confirm.
        var yesterday = PromptStart(yesterdaysOccurrence, zone);
        var change = currentStart is { } current
            ? current - yesterdaysOccurrence
            : (TimeSpan?)null;
        // A missing current start leads to the plain announcement, without a duration.
        if (change is not { } shift)
        {
            return $"Başlangıç dün, {yesterday} olacak. Onaylıyor musunuz?";
        }

        // A start behind the current one is taken back, one ahead of it moved forward.
        var direction = shift >= TimeSpan.Zero ? "geri" : "ileri";
        // The duration is printed unsigned and the word carries the direction. A current start of
        // 09:00 and a resolved start of yesterday at 22:00 give "11 saat geri".
        return $"Başlangıç dün, {yesterday} — {FormatDuration(shift.Duration())} {direction} alınacak. Onaylıyor musunuz?";
    }

    private static string FormatDuration(TimeSpan duration)
    {
        // Hours are truncated total hours, so spans over a day stay in hours. For example, 26h15m
        // prints as "26 saat 15 dk", and under a minute prints as "0 dk".
        var hours = (int)duration.TotalHours;
        var minutes = duration.Minutes;
        return hours == 0 ? $"{minutes} dk" : minutes == 0 ? $"{hours} saat" : $"{hours} saat {minutes} dk";
    }

    // The given wall-clock time in the zone, with the zone's offset at that time.
    private static DateTimeOffset AtLocalTime(DateTime localDateTime, TimeZoneInfo zone) =>
        new(localDateTime, zone.GetUtcOffset(localDateTime));
}
