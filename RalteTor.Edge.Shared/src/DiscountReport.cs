/*
 * Immutable records for a discount report over a Start–End range, holding overall totals and
 * per-customer totals split by discount source.
 */
namespace RalteTor.Edge.Shared;

public sealed record DiscountReportTotals(
    int Accounts,
    decimal Loyalty,
    decimal Campaign,
    decimal Coupon,
    decimal Promotion,
    decimal Manual,
    decimal Unknown)
{
    /// <summary>
    /// Sums the six amount categories; Accounts is a count and is excluded.
    /// </summary>
    public decimal Total => Loyalty + Campaign + Coupon + Promotion + Manual + Unknown;
}

public sealed record DiscountReportCustomer(
    long? CustomerId,
    string? CustomerName,
    DiscountReportTotals Totals);

public sealed record DiscountReport(
    DateTime Start,
    DateTime End,
    DiscountReportTotals Totals,
    IReadOnlyList<DiscountReportCustomer> Customers);
