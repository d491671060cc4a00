/*
 * Refunds a closed session by reversing what it collected and granted. It first checks the
 * session's state, the refund reason and the caller's authority, and asks for extra approval when
 * the session ended on a different business day. Cash and card payments become outgoing cash
 * movements, and balance payments are credited back to the customer. Loyalty points the session
 * earned are taken back and points it redeemed are restored. Coupon usages get reversal rows, and
 * the session's live orders return their stock and are marked refunded. Everything is persisted by
 * one SaveChangesAsync, inside a transaction on relational providers, before the refreshed view is
 * returned.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

public sealed partial class SessionService
{
    /// <summary>
    /// rolePermit and managerPin both go to AuthorizeReversalAsync. crossDayApprovedByCaller lets a
    /// caller that already obtained manager approval skip the cross-day prompt. Throws
    /// InvalidOperationException when the session is not closed, the reason is blank, or a
    /// cross-day refund lacks approval.
    /// </summary>
    public async Task<SessionView> RefundAsync(
        long id, string reason, string? managerPin, CancellationToken ct,
        bool rolePermit = false, bool crossDayApprovedByCaller = false)
    {
        var s = await RequireAsync(id, ct);
        // A session already stamped with RefundedAt returns its view before any validation, so a
        // repeated call writes nothing.
        if (s.RefundedAt is not null) return await ViewAsync(s, ct);            // zaten iade — idempotent
        if (s.Status != SessionState.Closed)
            throw new InvalidOperationException("Yalnız kapanmış (closed) oturum iade edilebilir.");
        if (string.IsNullOrWhiteSpace(reason))
            throw new InvalidOperationException("İade gerekçesi zorunlu.");

        // viaPin reports that a PIN authorized the refund, and below it also counts as cross-day
        // approval.
        var (approver, viaPin, approverName) = await AuthorizeReversalAsync(
            rolePermit, managerPin, "session.refund",
            "İade için iade yetkisi veya iade yetkili yönetici PIN'i gerekli.", ct);

        var now = _clock.GetUtcNow();
        // The first shift with no ClosedAt receives the cash movements; with none open, shiftId is
        // null and the event and log mark the refund as outside a shift.
        var shift = await db.Shifts.FirstOrDefaultAsync(x => x.ClosedAt == null, ct);
        var shiftId = shift?.Id;

        // Boundary-crossing gate. The session's business day is anchored to its END TIME.
        var cutoverHour = CutoverHour;
        var tz = Zone;
        // A session with no EndedAt is always treated as belonging to another business day;
        // otherwise its end time and now are compared with the same cutover hour and zone.
        var otherBusinessDay = s.EndedAt is not { } endedAt
            || BusinessDay.Of(endedAt, cutoverHour, tz) != BusinessDay.Of(now, cutoverHour, tz);
        // Because of short-circuiting, the approval prompt is awaited only when the day differs
        // and neither a PIN nor caller approval applies; any non-null result counts as approval.
        var managerApproved = viaPin
            || crossDayApprovedByCaller   // cihaz/Sessions yanı yönetici PIN yolu
            || (otherBusinessDay
                && await ov.ApprovalNotAskedAsync(
                    managerPin, "Farklı iş gününe ait hesabın iadesi",
                    self => self.CanElevate("session.refund"), ct) is not null);
        if (otherBusinessDay && !managerApproved)
            throw new InvalidOperationException(
                "Farklı iş gününe ait kapanış — iade için yönetici (admin/iskonto) PIN'i ile onay gerekli.");

        // Non-relational providers get no transaction (tx is null). On relational ones, an
        // exception before CommitAsync disposes the uncommitted transaction, which rolls it back.
        await using var tx = db.Database.IsRelational()
            ? await db.Database.BeginTransactionAsync(ct) : null;

        var reasonText = reason.Trim();
        var payments = await db.Payments.Where(p => p.SessionId == s.Id).ToListAsync(ct);
        var refunded = 0m; var balanceRefund = 0m;
        // Only positive amounts are reversed, and methods other than cash, card and balance fall
        // through the switch untouched.
        foreach (var p in payments.Where(p => p.Amount > 0))
        {
            switch (p.Method)
            {
                case "cash":
                case "card":
                    // Iptal-pay'ı aynen yansıt — nakit KASADA ÇIKAR, kart/POS masrafı olmaz.
                    db.CashMovements.Add(new LocalCashMovement
                    {
                        ShiftId = shiftId, Amount = p.Amount, Type = "out",
                        PaymentMethod = p.Method, Note = $"refund {s.LocalUuid}", CreatedAt = now
                    });
                    // Cash and card share this total, which is reported as refundedCash.
                    refunded += p.Amount;
                    break;
                case "balance":
                    // Bakiye-pays: ön ödemeli bakiyeye GERİ YÜKLE (tahsil yansımaz), snapshot bırak.
                    if (p.CustomerId is { } customerId &&
                        await db.Customers.FindAsync(new object[] { customerId }, ct) is { } customer)
                    {
                        var before = customer.Balance;
                        customer.Balance += p.Amount;
                        var movement = new LocalBalanceMovement
                        {
                            CustomerId = customerId, Delta = p.Amount, Reason = "refund",
                            BalanceBefore = before, BalanceAfter = customer.Balance,
                            AuthBy = approver?.UserId, PaymentMethod = "balance",
                            SessionId = s.Id, PaymentId = p.Id, CreatedAt = now
                        };
                        db.BalanceMovements.Add(movement);
                        OutboxWriter.EnqueueBalanceMovement(db, movement, "customer.balance.refunded", s.LocalUuid, p.LocalUuid);
                        balanceRefund += p.Amount;
                    }
                    break;
            }
        }

        // Puanlar: bu seans kazandırdıysa kazanılan puan geri alınır (bakiyeyi aşmaz),
        // bu seans harcattıysa harcanan puan geri yüklenir.
        var loyaltyRefunded = 0m;
        var loyaltyMovements = await db.LoyaltyMovements.Where(m => m.SessionId == s.Id).ToListAsync(ct);
        foreach (var m in loyaltyMovements.Where(m => m.Reason == "earn" && m.Delta > 0))
        {
            if (await db.Customers.FindAsync(new object[] { m.CustomerId }, ct) is { } customer)
            {
                // Take-back is capped at the current points, e.g. 50 earned but 30 held gives take
                // 30, points 0 and a movement delta of -30; loyaltyRefunded counts 30, not 50.
                var take = Math.Min(m.Delta, customer.LoyaltyPoints);
                var pointsBefore = customer.LoyaltyPoints;
                customer.LoyaltyPoints -= take;
                var movement = new LocalLoyaltyMovement
                {
                    CustomerId = m.CustomerId, Delta = -take, Reason = "refund",
                    SessionId = s.Id, PointsBefore = pointsBefore, PointsAfter = customer.LoyaltyPoints, CreatedAt = now
                };
                db.LoyaltyMovements.Add(movement);
                OutboxWriter.EnqueueLoyaltyMovement(db, movement, "customer.points.adjusted", s.LocalUuid);
                loyaltyRefunded += take;
            }
        }
        // Redeemed points are restored in full with no cap, and they are not added to
        // loyaltyRefunded, which covers only earned-point take-backs.
        foreach (var m in loyaltyMovements.Where(m => m.Reason == "redeem" && m.Delta < 0))
        {
            if (await db.Customers.FindAsync(new object[] { m.CustomerId }, ct) is { } customer)
            {
                var back = -m.Delta;
                var pointsBefore = customer.LoyaltyPoints;
                customer.LoyaltyPoints += back;
                var movement = new LocalLoyaltyMovement
                {
                    CustomerId = m.CustomerId, Delta = back, Reason = "refund",
                    SessionId = s.Id, MonetaryValue = m.MonetaryValue,
                    PointsBefore = pointsBefore, PointsAfter = customer.LoyaltyPoints, CreatedAt = now
                };
                db.LoyaltyMovements.Add(movement);
                OutboxWriter.EnqueueLoyaltyMovement(db, movement, "customer.points.refunded", s.LocalUuid);
            }
        }

        // Kuponlar: kullanım sayısı geri alınır, her kullanım ters kayıtla yansıtılır.
        var commRefunded = 0m;
        var couponUsages = await db.CouponUsages.Where(u => u.SessionId == s.Id).ToListAsync(ct);
        foreach (var u in couponUsages)
        {
            // UsageCount is decremented only when above zero, so it never goes negative; the
            // reversal row is written even when the coupon is not found.
            if (await db.Coupons.FindAsync(new object[] { u.CouponId }, ct) is { } coupon && coupon.UsageCount > 0)
                coupon.UsageCount -= 1;
            var reversalUsage = new LocalCouponUsage
            {
                CouponId = u.CouponId, CustomerId = u.CustomerId, SessionId = s.Id,
                DiscountAmount = -u.DiscountAmount,
                CouponCode = u.CouponCode, DiscountType = u.DiscountType, BasketTotal = u.BasketTotal,
                IdempotencyKey = "refund:" + u.LocalUuid, CreatedAt = now
            };
            db.CouponUsages.Add(reversalUsage);
            OutboxWriter.EnqueueCouponRefund(db, u, reversalUsage.LocalUuid, u.CouponId, s.LocalUuid);
            // For usages of 10 and 5, the reversal rows carry -10 and -5 while commRefunded
            // reaches 15.
            commRefunded += u.DiscountAmount;  // pozitif toplam
        }

        // Orders already refunded or in any other status are excluded, so a second pass cannot
        // return their stock again.
        var orders = await db.Orders
            .Include(o => o.Items)
            .Where(o => o.SessionId == s.Id && (o.Status == "open" || o.Status == "paid" || o.Status == "finalized"))
            .ToListAsync(ct);
        foreach (var o in orders)
        {
            await StockService.ReturnForOrderItemsAsync(db, o.Items, ct, actor);
            o.Status = "refunded";
            Enqueue(o.LocalUuid, "order.updated", new
            {
                total = o.Total, status = o.Status, refunded = true
            });
        }

        s.RefundedAt = now;
        s.RefundReason = reasonText;
        s.RefundedBy = approver?.UserId;
        // OriginShiftId is resolved from the session itself, independent of the currently open
        // shiftId.
        var reversal = new LocalReversal
        {
            SessionId = s.Id, Reason = reasonText,
            AuthBy = approver?.UserId, OriginShiftId = await OriginShiftIdAsync(s.Id, ct)
        };
        reversal.CreatedAt = now;
        db.Reversals.Add(reversal);
        Enqueue(s.LocalUuid, "session.refunded", new
        {
            reason = reasonText, authBy = approver?.UserId, refundedAt = now,
            refundedCash = refunded, refundedBalance = balanceRefund,
            loyaltyRefunded, commRefunded, orphan = shiftId is null
        });

        var otherDayMark = otherBusinessDay ? " [farklı iş günü — yönetici onaylı]" : "";
        var orphanMark = shiftId is null ? " [vardiya dışı — açık vardiya yoktu]" : "";
        var tableLabel = await TableLabelAsync(s.TableId, ct);
        // The logged amount is cash, card and balance refunds only; loyalty and coupon figures
        // appear just in the event.
        await LogAsync("session.refunded",
            $"Masa {tableLabel} hesabı iade edildi (#{s.Id}) — gerekçe: {reasonText}{otherDayMark}{orphanMark}",
            ct, refunded + balanceRefund, approverName, s.Id, "session");

        // All rows and changes added to db above are written in this single save, and the
        // transaction commits only after it succeeds.
        await db.SaveChangesAsync(ct);
        if (tx is not null) await tx.CommitAsync(ct);
        // The view is rebuilt after commit, so it reflects the stamped refund.
        return await ViewAsync(s, ct);
    }
}
