/*
 * Tests whether a minute of the day, or a local moment's weekday and time, falls in a window given
 * as "HH:mm" strings. Both ends are inclusive. When the start is later than the end, the window
 * crosses midnight, and only the WrapsMidnight rule accepts it.
 */
namespace RalteTor.Edge.Shared;

public static class TariffTimeWindow
{
    public const TariffSlotRule Current = TariffSlotRule.WrapsMidnight;

    public static bool Matches(int minuteOfDay, string startTime, string endTime,
        TariffSlotRule rule = TariffSlotRule.WrapsMidnight)
    {
        var start = MinuteOfDay(startTime);
        var end = MinuteOfDay(endTime);

        // Equal ends give a one-minute window, so 10:00 to 10:00 matches only minute 600.
        if (start <= end)
            return minuteOfDay >= start && minuteOfDay <= end;

        // For example, 22:00 to 02:00 is 1320 to 120, so minutes 1400 and 60 match, while any
        // other rule rejects every minute.
        return rule == TariffSlotRule.WrapsMidnight
            && (minuteOfDay >= start || minuteOfDay <= end);
    }

    public static bool MatchesLocalMoment(int? dayOfWeek, string startTime, string endTime,
        DateTime localMoment, TariffSlotRule rule = TariffSlotRule.WrapsMidnight)
    {
        // A null day matches any day; otherwise values follow DayOfWeek, with Sunday as 0.
        if (dayOfWeek.HasValue && dayOfWeek.GetValueOrDefault() != (int)localMoment.DayOfWeek)
            return false;

        return Matches(localMoment.Hour * 60 + localMoment.Minute,
            startTime, endTime, rule);
    }

    public static bool Wraps(string startTime, string endTime) =>
        MinuteOfDay(startTime) > MinuteOfDay(endTime);

    public static bool IsZeroLength(string startTime, string endTime) =>
        MinuteOfDay(startTime) == MinuteOfDay(endTime);

    public static int MinuteOfDay(string time)
    {
        if (string.IsNullOrEmpty(time))
            return 0;

        // Missing or non-numeric parts count as zero and nothing is range-checked, so "9" gives
        // 540 and "x:y" gives 0.
        var parts = time.Split(':');
        var hour = parts.Length > 0 && int.TryParse(parts[0], out var h) ? h : 0;
        var minute = parts.Length > 1 && int.TryParse(parts[1], out var m) ? m : 0;
        return hour * 60 + minute;
    }
}
