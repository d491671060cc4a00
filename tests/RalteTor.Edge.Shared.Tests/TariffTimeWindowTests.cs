/*
 * Checks tariff windows given as "HH:mm" text against a minute of the day, with an optional
 * weekday filter.
 */
namespace RalteTor.Edge.Shared.Tests;

public class TariffTimeWindowTests
{
    /// <summary>
    /// A Block window whose end is before its start matches nothing; only WrapsMidnight covers
    /// 22:00 to 02:00.
    /// </summary>
    [Theory]
    [InlineData("10:00", "12:00", 10 * 60, TariffSlotRule.Block, true)]   // ends inclusive
    [InlineData("10:00", "12:00", 12 * 60, TariffSlotRule.Block, true)]
    [InlineData("10:00", "12:00", 12 * 60 + 1, TariffSlotRule.Block, false)]
    [InlineData("22:00", "02:00", 23 * 60 + 30, TariffSlotRule.WrapsMidnight, true)]
    [InlineData("22:00", "02:00", 60, TariffSlotRule.WrapsMidnight, true)]
    [InlineData("22:00", "02:00", 12 * 60, TariffSlotRule.WrapsMidnight, false)]
    [InlineData("22:00", "02:00", 23 * 60 + 30, TariffSlotRule.Block, false)]
    public void Matches(string start, string end, int minute, TariffSlotRule rule, bool expected) =>
        Assert.Equal(expected, TariffTimeWindow.Matches(minute, start, end, rule));

    /// <summary>
    /// A null day matches any day, and 0 matches this Sunday while 1 does not.
    /// </summary>
    [Theory]
    [InlineData(null, true)]
    [InlineData(0, true)]    // 2024-01-07 is a Sunday
    [InlineData(1, false)]
    public void MatchesLocalMoment_checks_the_day(int? day, bool expected) =>
        Assert.Equal(expected, TariffTimeWindow.MatchesLocalMoment(day, "09:00", "17:00", new DateTime(2024, 1, 7, 10, 0, 0)));

    /// <summary>
    /// The result is hours × 60 plus minutes, so 09:30 is 570. A missing minute part counts as 0,
    /// and so does an unreadable hour, which makes "x:15" equal to 15.
    /// </summary>
    [Theory]
    [InlineData("09:30", 570)]
    [InlineData("9", 540)]
    [InlineData("", 0)]
    [InlineData("x:15", 15)]
    public void MinuteOfDay(string text, int expected) => Assert.Equal(expected, TariffTimeWindow.MinuteOfDay(text));
}
