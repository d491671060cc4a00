/*
 * Covers parsing of typed amounts and minutes, prepaid amount suggestions, the manager-approval
 * rule for time limits, and the business-day cutover.
 */
namespace RalteTor.Edge.Shared.Tests;

public class TimeRulesTests
{
    /// <summary>
    /// A currency sign is accepted, as are both Turkish grouping and plain dot decimals. 0.004 is
    /// positive so it passes and comes back as 0, while zero, "1,2,3" and blank give null.
    /// </summary>
    [Theory]
    [InlineData("₺1.250,50", 1250.50)]
    [InlineData("150.5", 150.5)]
    [InlineData("0,004", 0.0)]
    [InlineData("0", null)]
    [InlineData("1,2,3", null)]
    [InlineData(" ", null)]
    public void ParsePositive(string text, double? expected) =>
        Assert.Equal((decimal?)expected, TimeLimitRules.ParsePositive(text));

    /// <summary>
    /// Only whole minutes from 1 to 1440 are accepted.
    /// </summary>
    [Theory]
    [InlineData("1440", 1440)]
    [InlineData("1441", null)]
    [InlineData("0", null)]
    [InlineData("1.5", null)]
    public void ParseMinutes(string text, int? expected) => Assert.Equal(expected, TimeLimitRules.ParseMinutes(text));

    /// <summary>
    /// The four chips rise by a fixed step: a rate of 60 gives 50, 75, 100 and 125, and a 400
    /// minimum charge starts them at 400.
    /// </summary>
    [Theory]
    [InlineData(60.0, null, 50, 25)]
    [InlineData(150.0, null, 100, 50)]
    [InlineData(300.0, 400.0, 400, 100)]
    [InlineData(null, null, 50, 50)]
    public void AmountChips(double? rate, double? minCharge, decimal first, decimal step)
    {
        var chips = TimeLimitRules.AmountChips((decimal?)rate, (decimal?)minCharge);
        Assert.Equal([first, first + step, first + 2 * step, first + 3 * step], chips);
    }

    /// <summary>
    /// Approval is needed when the limit shrinks, or an open session is limited, and the charge
    /// falls short of a positive prepaid amount. A charge equal to the prepaid amount needs none.
    /// </summary>
    [Theory]
    [InlineData(90, 120, 50, 100, true)]     // shorter, charge under prepaid
    [InlineData(150, 120, 50, 100, false)]   // adding minutes is clean
    [InlineData(90, null, 50, 100, true)]    // limiting an open session
    [InlineData(90, 120, 100, 100, false)]
    [InlineData(90, 120, 50, 0, false)]
    public void RequiresManagerApproval(int newTotal, int? current, decimal charge, decimal prepaid, bool expected) =>
        Assert.Equal(expected, TimeLimitRules.RequiresManagerApproval(newTotal, current, charge, prepaid));

    /// <summary>
    /// Times before the cutover hour belong to the previous day. 04:00 with cutover 4 is already
    /// the new day, and cutover 0 keeps every time on its calendar date.
    /// </summary>
    [Theory]
    [InlineData(3, 30, 4, 9)]
    [InlineData(4, 0, 4, 10)]
    [InlineData(23, 59, 0, 10)]
    [InlineData(0, 30, 30, 9)]   // hours over 23 clamp to 23
    public void BusinessDay_of(int hour, int minute, int cutover, int expectedDay) =>
        Assert.Equal(new DateTime(2024, 5, expectedDay), BusinessDay.Of(new DateTime(2024, 5, 10, hour, minute, 0), cutover));
}
