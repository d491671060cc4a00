using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// The LIVE count-up bill, from the local mirror only (offline-first — no solver, no
/// pairing, no cloud). The same `SessionBillBreakdown` the final-bill preview and the
/// legacy web app use, so the figures the customer sees add up exactly.
/// A pure function: the caller builds the `SessionView` (via `CashierRules.ElapsedSeconds`)
/// and the table's `OrderView`s.
/// </summary>
public static class PreBill
{
    /// <summary>
    /// A session without a table name falls back to its table id for the TABLE line.
    /// </summary>
    public static SessionBillBreakdown Breakdown(
        SessionView session,
        IReadOnlyList<OrderView> openOrders,
        decimal automaticDiscount = 0m)
    {
        // A missing table name falls back to the invariant-culture table id, so the TABLE line
        // never depends on the host locale.
        var tableName = session.TableName ?? session.TableId.ToString(CultureInfo.InvariantCulture);
        var amount = session.LiveAmount;
        var segmentName = session.TariffName;
        // The arrival time wins over the session start when both are set.
        var startedAt = session.ArrivedAt ?? session.StartedAt;
        // Integer division truncates partial minutes, e.g. 179 active seconds gives 2 minutes; the
        // clamp keeps a negative count at 0.
        var totalMinutes = Math.Max(0, session.ActiveSeconds / 60);
        var breakdownPeriods = (session.Periods ?? Array.Empty<SessionTariffPeriodView>())
            .Select(p => new BreakdownPeriodInput(p.TariffId, p.TariffName, p.StartedAt, p.EndedAt, p.Minutes, p.Amount))
            .ToList();
        var transferredAmount = session.TransferredAmount;
        var transferredFrom = session.TransferredFrom;
        var transferredTransfers = (session.Transfers ?? Array.Empty<SessionTransferView>())
            .Select(t => new BreakdownTransferInput(t.FromTable, t.TariffName, t.Minutes, t.Amount, t.At))
            .ToList();
        var orderLines = openOrders
            .SelectMany(o => o.Items.Select(i => new BreakdownOrderLineInput(
                o.Id, i.Id, i.Name, i.Quantity, i.LineTotal, o.TransferredFromTable, i.ProductId, i.UnitPrice)))
            .ToList();
        // A discount already on the session replaces the automatic one; the two are never added
        // together.
        var discountAmount = session.DiscountAmount > 0 ? session.DiscountAmount : automaticDiscount;
        var paidAmount = session.PaidAmount;
        var prepaidAmount = session.PrepaidAmount;
        var openingFee = session.OpeningFee;
        // The live bill never carries an opening time, so this is always null.
        DateTimeOffset? opensAt = null;

        return SessionBillBreakdown.Build(
            tableName, amount, segmentName, startedAt, opensAt, totalMinutes,
            breakdownPeriods, transferredAmount, transferredFrom, transferredTransfers,
            orderLines, discountAmount, paidAmount, prepaidAmount, openingFee);
    }
}
