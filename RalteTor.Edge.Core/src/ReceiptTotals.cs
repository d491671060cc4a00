namespace RalteTor.Edge.Core;

/// <summary>Sums a payment receipt prints for a table: what its orders bill and what was paid.</summary>
public static class ReceiptTotals
{
    /// <summary>Item quantity times unit price over the orders; refunded/cancelled orders are left out unless asked for.</summary>
    public static decimal SumBillableOrders(IEnumerable<OrderView> orders, bool includeVoided) =>
        orders.Where(o => includeVoided || o.Status is not ("refunded" or "cancelled"))
            .Sum(o => o.Items.Sum(i => i.Quantity * i.UnitPrice));

    public static decimal SumSessionPaid(IEnumerable<IEnumerable<decimal>> paymentsPerOrder) =>
        paymentsPerOrder.Sum(p => p.Sum());

    /// <summary>Never negative: an overpaid table owes nothing.</summary>
    public static decimal RemainingUntilSessionPaid(decimal billable, decimal paid) =>
        Math.Max(0m, Math.Round(billable - paid, 2, MidpointRounding.AwayFromZero));
}
