/*
 * Drives CheckoutMath's money and input helpers with table rows, where each row is the inputs plus
 * the expected result, so the rows state the rules.
 */
namespace RalteTor.Edge.Shared.Tests;

public class CheckoutMathTests
{
    /// <summary>
    /// The discount is the debt less the target, floored at zero, with paid floored at zero first:
    /// 100 − 30 = 70, and 70 − 50 = 20.
    /// </summary>
    [Theory]
    [InlineData(100, 30, 50, 20)]   // debt 70, target 50
    [InlineData(100, 30, 90, 0)]    // target above debt
    [InlineData(100, -10, 100, 0)]  // negative paid counts as zero
    [InlineData(100, 150, 0, 0)]    // overpaid: no debt
    public void DiscountForCollection(decimal total, decimal paid, decimal target, decimal expected) =>
        Assert.Equal(expected, CheckoutMath.DiscountForCollection(total, paid, target));

    /// <summary>
    /// The first row expects 20, so the net of 99.995 is taken as 100 before the 120 paid is
    /// compared; paying less or exactly the net refunds nothing.
    /// </summary>
    [Theory]
    [InlineData(99.995, 120, 20)]
    [InlineData(100, 80, 0)]
    [InlineData(100, 100, 0)]
    public void OverpaymentRefund(decimal net, decimal paid, decimal expected) =>
        Assert.Equal(expected, CheckoutMath.OverpaymentRefund(net, paid));

    /// <summary>
    /// A percent applies to the gross (10% of 250 is 25), and a negative gross gives 0 rather than
    /// a negative discount.
    /// </summary>
    [Theory]
    [InlineData(250, null, 10.0, 25)]   // percent
    [InlineData(250, 30.0, 10.0, 30)]   // amount wins
    [InlineData(20, 30.0, null, 20)]    // capped at gross
    [InlineData(-5, 30.0, null, 0)]
    [InlineData(100, null, null, 0)]
    public void FlatDiscount(decimal gross, double? amount, double? percent, decimal expected) =>
        Assert.Equal(expected, CheckoutMath.FlatDiscount(gross, (decimal?)amount, (decimal?)percent));

    /// <summary>
    /// Overpayment and exact payment both settle, but a zero bill with nothing paid does not.
    /// </summary>
    [Theory]
    [InlineData(100, 120, true, "Müşteriye iade", 20)]
    [InlineData(100, 100, true, "Kalan", 0)]
    [InlineData(100, 40, false, "Kalan", 60)]
    [InlineData(0, 0, false, "Kalan", 0)]
    public void SettlementText_picks_refund_close_or_collect(decimal net, decimal paid, bool closes, string label, decimal amount)
    {
        var text = CheckoutMath.SettlementText(net, paid);
        Assert.Equal((closes, label, amount), (text.Settled, text.RemainingLabel, text.RemainingAmount));
    }

    /// <summary>
    /// Non-digits are dropped and at most four digits are kept. The previous value tells a deletion
    /// from typing, so deleting the colon from "12:3" also removes the 2, giving "13".
    /// </summary>
    [Theory]
    [InlineData("1230", null, "12:30")]
    [InlineData("12", "1", "12:")]
    [InlineData("12", "12:", "12")]
    [InlineData("123", "12:3", "13")]
    [InlineData("a1b2c3d4e5", null, "12:34")]
    public void FormatTimeInput(string input, string? previous, string expected) =>
        Assert.Equal(expected, CheckoutMath.FormatTimeInput(input, previous));
}
