/*
 * Maps moments onto business days that start at a cutover hour, clamped to 0–23, and gives each
 * day's start and end.
 */
namespace RalteTor.Edge.Shared;

public static class BusinessDay
{
    public const int DefaultCutoverHour = 0;

    public static DateTime Of(DateTimeOffset moment, int cutoverHour = DefaultCutoverHour, TimeZoneInfo? zone = null)
    {
        // Converts to the given zone, or to the machine's local zone, before applying the hour
        // rule.
        var converted = TimeZoneInfo.ConvertTime(moment, zone ?? TimeZoneInfo.Local);
        return Of(converted.DateTime, cutoverHour);
    }

    public static DateTime Of(DateTime localMoment, int cutoverHour = DefaultCutoverHour)
    {
        var hour = Normalize(cutoverHour);
        // With cutover 4, 03:30 on the 10th belongs to the 9th, while 04:00 belongs to the 10th.
        return localMoment.Hour >= hour
            ? localMoment.Date
            : localMoment.Date.AddDays(-1);
    }

    public static (DateTime Start, DateTime End) Window(DateTime day, int cutoverHour = DefaultCutoverHour)
    {
        var hour = Normalize(cutoverHour);
        var start = day.Date.AddHours(hour);
        return (start, start.AddDays(1));
    }

    private static int Normalize(int cutoverHour) =>
        Math.Clamp(cutoverHour, 0, 23);
}
