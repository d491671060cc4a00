/*
 * Prints the closing bill of a finished or closed session and returns the print outcome along with
 * the receipt. It loads the session and refuses any other state with a 409. It then gathers the
 * orders not paid on their own, works out the amount still owed, and collects the table, tariff,
 * customer, opening fee, time periods, payment methods and loyalty points. These go into a
 * SessionView, which ReceiptBuilder formats to the resolved printer's column width before
 * printing.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Core;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

public partial class Program
{
    // Closing bill of a finished session; open tables use the order slip instead.
    static async Task<IResult> PrintClosedSessionReceiptAsync(long id, EdgeDbContext db, SessionService sessions,
        PrinterSettingsService printers, CancellationToken ct)
    {
        var session = await db.Sessions.FindAsync(new object[] { id }, ct);
        if (session is null) return Results.NotFound();
        // Cancelled sessions get their own message; every other non-final state gets the
        // open-table message. Both return a 409 JSON body with an "error" field.
        if (session.Status is not (SessionState.Finished or SessionState.Closed))
        {
            var message = session.Status == SessionState.Cancelled
                ? "Bu hesap iptal edildi; iptal edilen hesabın fişi basılmaz."
                : "Oturum henüz kapatılmadı; hesap fişi kapanıştan sonra basılır. Açık masa için \"Adisyon Yazdır\"ı kullanın.";
            return Results.Json(new { error = message }, statusCode: 409);
        }

        var sessionOrderIds = await db.Orders
            .Where(o => o.SessionId == id)
            .Select(o => o.Id)
            .ToListAsync(ct);
        // An order with any payment linked through OrderId counts as settled on its own and is
        // left off this receipt. Distinct keeps one entry per order even when an order has several
        // payments.
        var separatelyPaid = await db.Payments
            .Where(p => p.OrderId != null && sessionOrderIds.Contains(p.OrderId.Value))
            .Select(p => p.OrderId!.Value)
            .Distinct()
            .ToListAsync(ct);
        var orders = await db.Orders.Include(o => o.Items)
            .Where(o => o.SessionId == id && !separatelyPaid.Contains(o.Id))
            .ToListAsync(ct);
        // Each line total is recomputed as Quantity * UnitPrice; the order total is taken as
        // stored.
        var orderViews = orders.Select(o => new OrderView(o.Id, o.LocalUuid, o.TableId, o.SessionId,
                o.Total, o.Status,
                o.Items.Select(i => new OrderItemView(i.Id, i.ProductId, i.Name, i.Quantity, i.UnitPrice,
                    i.Quantity * i.UnitPrice, null, null)).ToList(),
                null, null, null))
            .ToList();
        var ordersTotal = orderViews.Sum(o => o.Total);
        // Example: total 250, orders 80, transferred 30 gives 140; with orders of 300 the result
        // is -80, which is floored to 0.
        var remaining = Math.Max(0m, Math.Round(session.TotalAmount - ordersTotal - session.TransferredAmount,
            2, MidpointRounding.AwayFromZero));

        var table = await db.Tables.FindAsync(new object[] { session.TableId }, ct);
        var tariff = await db.Tariffs.FindAsync(new object[] { session.TariffId }, ct);
        var customer = session.CustomerId is { } customerId
            ? await db.Customers.FindAsync(new object[] { customerId }, ct)
            : null;
        var openingFee = await sessions.BilledOpeningFeeAsync(session, ct);
        // The periods are given the remaining amount minus the share of the opening fee that
        // OpeningFeeWithin finds inside it.
        var periods = await sessions.PeriodsForReceiptAsync(session,
            remaining - SessionBillBreakdown.OpeningFeeWithin(remaining, openingFee), ct);

        var payments = await db.Payments.Where(p => p.SessionId == id).ToListAsync(ct);
        // For payments cash, card, cash in Id order, this yields "cash+card" (ordinal, first
        // occurrence kept).
        var paymentMethods = payments.Count != 0
            ? string.Join('+', payments.OrderBy(p => p.Id).Select(p => p.Method).Distinct(StringComparer.Ordinal))
            : null;

        // Only the latest positive "earn" movement counts. Without one, the balance falls back to
        // the customer's current points, or null when there is no customer.
        var earned = await db.LoyaltyMovements
            .Where(m => m.SessionId == id && m.Reason == "earn" && m.Delta > 0)
            .OrderByDescending(m => m.Id)
            .FirstOrDefaultAsync(ct);
        int? pointsEarned = earned?.Delta;
        int? pointsBalance = earned is not null ? earned.PointsAfter : customer?.LoyaltyPoints;

        // A session with no EndedAt is measured up to the current UTC time.
        var elapsed = SessionMath.ActiveElapsed(session, session.EndedAt ?? DateTimeOffset.UtcNow);
        var view = new SessionView(session.Id, session.LocalUuid, session.TableId, table?.Name,
            session.TariffId, session.Status, session.StartedAt, session.PlannedMinutes,
            (int)elapsed.TotalSeconds, null, remaining, customer?.Name, session.PrepaidAmount,
            session.TransferredAmount, session.TransferredFrom, ordersTotal,
            Math.Round(payments.Sum(p => p.Amount), 2, MidpointRounding.AwayFromZero), 0m,
            session.PlayerCount, session.TotalAmount, session.DiscountAmount, session.CustomerId, periods,
            null, null, session.ArrivedAt, 0m, null, null, null, false, null, null, false, null, null, null,
            null, false, null, null, null, openingFee);

        var printer = await printers.ResolveAsync(ct);
        var receipt = ReceiptBuilder.BuildSessionReceipt(view, orderViews, remaining, tariff?.Name,
            session.EndedAt, paymentMethods, session.IsFree, session.FreeReason,
            await SettingsService.ReceiptFooterMessageAsync(db, ct),
            session.IsFree ? 0m : session.FreeAmount, pointsEarned, pointsBalance, printer.Columns,
            await SettingsService.ReceiptHeaderAsync(db, ct));
        var printed = await printer.Printer.PrintAsync(receipt, ct);
        return PrintResult(printers.Logged(printed), receipt);
    }
}
