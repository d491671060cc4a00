/*
 * Reopens a closed session and undoes its settlement. It first checks the session's state, the
 * reason, the role flag and either an approval policy waiver or a manager PIN. It then writes
 * negated counter-rows for payments, loyalty points, coupon usages and promotion redemptions, and
 * returns paid orders and the latest tariff period to an open state. It clears the session's
 * totals, marks the table occupied, unlocks its station, and records a reversal row, an outbox
 * event and a log entry. All writes go through one SaveChangesAsync, inside a transaction when the
 * provider is relational.
 */
using RalteTor.Edge.Data;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

public sealed partial class SessionService
{
    public async Task<SessionView> ReopenAsync(long id, string? reason, string? managerPin, CancellationToken ct,
        bool rolePermit = false, bool actorHoldsPermission = false)
    {
        // The guards run in a fixed order: status, refund, bound customer, reason, then role flag.
        // Each one throws before any approval is checked or any payment data is read.
        var s = await RequireAsync(id, ct);
        if (s.Status != SessionState.Closed)
            throw new InvalidOperationException("Yalnız kapanmış (closed) hesap geri alınabilir.");
        if (s.RefundedAt != null)
            throw new InvalidOperationException("İade edilmiş hesap geri alınamaz — geri alma iadenin devamı değildir.");
        if (s.CustomerId != null)
            throw new InvalidOperationException("Müşteri bağlı hesap geri alınamaz.");
        if (string.IsNullOrWhiteSpace(reason))
            throw new InvalidOperationException("Geri alma gerekçesi zorunlu.");
        // rolePermit defaults to false, so a caller that omits it always fails here.
        if (!rolePermit)
            throw new InvalidOperationException("Hesabı geri almak için 'Kapatılan hesabı geri alma' yetkisi gerekli.");

        // When the policy waives approval, no PIN is verified and authBy stays null. That null
        // flows into the balance movements, the reversal row and the outbox payload.
        var waived = await ApprovalPolicyStore.WaivesAsync(db, ApprovalAction.ReopenSession, actorHoldsPermission, managerPin, ct);
        long? authBy = null;
        if (!waived)
        {
            // A null result from RejectSelfApproval, a failed verification, or an approver who
            // cannot elevate to "session.reopen" all end in the same exception. Otherwise the
            // approver's UserId becomes authBy.
            var approval = ov.RejectSelfApproval(await ov.VerifyAsync(managerPin, ct, true));
            if (approval is null || !approval.Ok || !approval.CanElevate("session.reopen"))
                throw new InvalidOperationException("Hesabı geri almak için geri alma yetkili yönetici PIN'i gerekli.");
            authBy = approval.UserId;
        }

        var sessionId = s.Id;
        var tableId = s.TableId;
        // A closed session without EndedAt is compared by its StartedAt instead.
        var closedAt = s.EndedAt ?? s.StartedAt;

        var otherClosings = await db.Sessions
            .Where(x => x.TableId == tableId && x.Id != sessionId && x.Status == SessionState.Closed)
            .Select(x => x.EndedAt)
            .ToListAsync(ct);
        // Only the latest closed session on the table may be reopened. If another session on the
        // same table closed an hour after this one, this throws. Other rows with a null EndedAt
        // compare false and never block.
        if (otherClosings.Any(e => e > closedAt))
            throw new InvalidOperationException("Bu masada daha yeni bir kapanış var — yalnız son hesap geri alınabilir.");

        // Any open or paused session on the table blocks the reopen, because the table is about to
        // be marked occupied again for this session.
        if (await db.Sessions.AnyAsync(x => x.TableId == tableId
                && (x.Status == SessionState.Open || x.Status == SessionState.Paused), ct))
            throw new InvalidOperationException("Masada açık oturum var — geri almadan önce o hesabı kapatın.");

        // The first shift with no ClosedAt counts as the current one. If there is none, shiftId is
        // null: cash movements get no shift, the event reports offShift, and the log gets an extra
        // note.
        var shift = await db.Shifts.FirstOrDefaultAsync(x => x.ClosedAt == null, ct);
        var shiftId = shift?.Id;

        // Non-relational providers get a null transaction and rely on the single SaveChangesAsync
        // at the end. The validation queries above run outside any transaction.
        await using var tx = db.Database.IsRelational() ? await db.Database.BeginTransactionAsync(ct) : null;

        // One timestamp is shared by every row written during this reopen.
        var now = _clock.GetUtcNow();
        var reasonText = reason.Trim();
        var originShiftId = await OriginShiftIdAsync(sessionId, ct);

        var payments = await db.Payments.Where(p => p.SessionId == sessionId).ToListAsync(ct);
        // Each reversal row written below carries ReopenLinkPrefix plus the original row's
        // LocalUuid as its key. The set built from these keys is matched against LocalUuid, so a
        // payment already reversed by an earlier reopen is skipped.
        var reversedPayments = AlreadyReopenReversed(payments.Select(p => p.IdempotencyKey));
        decimal cashOut = 0, cardOut = 0, balanceBack = 0;
        // Only positive amounts are reversed. The negative reversal rows from earlier reopens are
        // therefore never reversed again.
        foreach (var payment in payments.Where(p => p.Amount > 0 && !reversedPayments.Contains(p.LocalUuid)))
        {
            // Cash and card each add an "out" cash movement on the current shift, and balance
            // payments credit the customer back. Any other method only gets the reversal payment
            // row.
            switch (payment.Method)
            {
                case "cash":
                    db.CashMovements.Add(new LocalCashMovement
                    {
                        ShiftId = shiftId, Amount = payment.Amount, Type = "out", PaymentMethod = "cash",
                        Note = "reopen " + s.LocalUuid, CreatedAt = now
                    });
                    cashOut += payment.Amount;
                    break;
                case "card":
                    db.CashMovements.Add(new LocalCashMovement
                    {
                        ShiftId = shiftId, Amount = payment.Amount, Type = "out", PaymentMethod = "card",
                        Note = "reopen " + s.LocalUuid, CreatedAt = now
                    });
                    cardOut += payment.Amount;
                    break;
                case "balance":
                    // When the payment has no customer, or the customer is not found, no balance
                    // is credited and balanceBack is unchanged. The reversal payment is still
                    // added.
                    if (payment.CustomerId is long customerId)
                    {
                        var customer = await db.Customers.FindAsync(new object[] { customerId }, ct);
                        if (customer != null)
                        {
                            var before = customer.Balance;
                            customer.Balance += payment.Amount;
                            var movement = new LocalBalanceMovement
                            {
                                CustomerId = customerId, Delta = payment.Amount, Reason = "refund",
                                BalanceBefore = before, BalanceAfter = customer.Balance, AuthBy = authBy,
                                PaymentMethod = "balance", SessionId = sessionId, PaymentId = payment.Id, CreatedAt = now
                            };
                            db.BalanceMovements.Add(movement);
                            OutboxWriter.EnqueueBalanceMovement(db, movement, "customer.balance.refunded", s.LocalUuid, payment.LocalUuid, null);
                            balanceBack += payment.Amount;
                        }
                    }
                    break;
            }
            // Each reversed payment gets a mirror row with the amount negated. For example, a cash
            // payment of 120 yields a "reversal" row of -120.
            db.Payments.Add(new LocalPayment
            {
                SessionId = sessionId, CustomerId = payment.CustomerId, Amount = -payment.Amount, Method = payment.Method,
                Type = "reversal", Note = "Geri alma: " + reasonText, TakenAt = now,
                IdempotencyKey = ReopenLinkPrefix + payment.LocalUuid
            });
        }

        var loyalty = await db.LoyaltyMovements.Where(m => m.SessionId == sessionId).ToListAsync(ct);
        var reversedLoyalty = AlreadyReopenReversed(loyalty.Select(m => m.IdempotencyKey));
        decimal pointsTakenBack = 0;
        // Earned points are taken back only up to the customer's current total, so the total never
        // goes below zero. For example, 50 earned against 30 remaining takes back 30 and leaves 0.
        foreach (var earned in loyalty.Where(m => m.Delta > 0 && m.Reason != "refund" && !reversedLoyalty.Contains(m.LocalUuid)))
        {
            var customer = await db.Customers.FindAsync(new object[] { earned.CustomerId }, ct);
            if (customer == null) continue;
            var taken = Math.Min(earned.Delta, customer.LoyaltyPoints);
            var before = customer.LoyaltyPoints;
            customer.LoyaltyPoints -= taken;
            var movement = new LocalLoyaltyMovement
            {
                CustomerId = earned.CustomerId, Delta = -taken, Reason = "refund", SessionId = sessionId,
                PointsBefore = before, PointsAfter = customer.LoyaltyPoints,
                IdempotencyKey = ReopenLinkPrefix + earned.LocalUuid, CreatedAt = now
            };
            db.LoyaltyMovements.Add(movement);
            OutboxWriter.EnqueueLoyaltyMovement(db, movement, "customer.points.adjusted", s.LocalUuid, null, null, null, null);
            pointsTakenBack += taken;
        }
        // Spent points are returned in full with no cap. They are not added to pointsTakenBack,
        // which counts only points removed.
        foreach (var spent in loyalty.Where(m => m.Delta < 0 && m.Reason != "refund" && !reversedLoyalty.Contains(m.LocalUuid)))
        {
            var customer = await db.Customers.FindAsync(new object[] { spent.CustomerId }, ct);
            if (customer == null) continue;
            var back = -spent.Delta;
            var before = customer.LoyaltyPoints;
            customer.LoyaltyPoints += back;
            var movement = new LocalLoyaltyMovement
            {
                CustomerId = spent.CustomerId, Delta = back, Reason = "refund", SessionId = sessionId,
                MonetaryValue = spent.MonetaryValue, PointsBefore = before, PointsAfter = customer.LoyaltyPoints,
                IdempotencyKey = ReopenLinkPrefix + spent.LocalUuid, CreatedAt = now
            };
            db.LoyaltyMovements.Add(movement);
            OutboxWriter.EnqueueLoyaltyMovement(db, movement, "customer.points.refunded", s.LocalUuid, null, null, null, null);
        }

        var couponUsages = await db.CouponUsages.Where(u => u.SessionId == sessionId).ToListAsync(ct);
        var reversedCouponUsages = AlreadyReopenReversed(couponUsages.Select(u => u.IdempotencyKey));
        decimal couponBack = 0;
        // A coupon's usage count is lowered only while it is above zero. The outbox refund is
        // given both the original usage and the new reversal row's LocalUuid.
        foreach (var usage in couponUsages.Where(u => u.DiscountAmount > 0 && !reversedCouponUsages.Contains(u.LocalUuid)))
        {
            var coupon = await db.Coupons.FindAsync(new object[] { usage.CouponId }, ct);
            if (coupon != null && coupon.UsageCount > 0)
                coupon.UsageCount -= 1;
            var reversal = new LocalCouponUsage
            {
                CouponId = usage.CouponId, CustomerId = usage.CustomerId, SessionId = sessionId,
                DiscountAmount = -usage.DiscountAmount, CouponCode = usage.CouponCode, DiscountType = usage.DiscountType,
                BasketTotal = usage.BasketTotal, IdempotencyKey = ReopenLinkPrefix + usage.LocalUuid, CreatedAt = now
            };
            db.CouponUsages.Add(reversal);
            OutboxWriter.EnqueueCouponRefund(db, usage, reversal.LocalUuid, usage.CouponId, s.LocalUuid);
            couponBack += usage.DiscountAmount;
        }

        var redemptions = await db.PromotionRedemptions.Where(r => r.SessionId == sessionId).ToListAsync(ct);
        var reversedRedemptions = AlreadyReopenReversed(redemptions.Select(r => r.IdempotencyKey));
        decimal promotionBack = 0;
        // Promotions follow the same pattern as coupons but enqueue no outbox event here. Only the
        // reversal row and the usage count change.
        foreach (var redemption in redemptions.Where(r => r.DiscountAmount > 0 && !reversedRedemptions.Contains(r.LocalUuid)))
        {
            var promotion = await db.Promotions.FindAsync(new object[] { redemption.PromotionId }, ct);
            if (promotion != null && promotion.UsageCount > 0)
                promotion.UsageCount -= 1;
            db.PromotionRedemptions.Add(new LocalPromotionRedemption
            {
                PromotionId = redemption.PromotionId, CustomerId = redemption.CustomerId, SessionId = sessionId,
                DiscountAmount = -redemption.DiscountAmount, BasketTotal = redemption.BasketTotal,
                IdempotencyKey = ReopenLinkPrefix + redemption.LocalUuid, CreatedAt = now
            });
            promotionBack += redemption.DiscountAmount;
        }

        // Only orders in "paid" status go back to "open". Their LocalUuids are listed in the
        // reopen event payload.
        var paidOrders = await db.Orders.Where(o => o.SessionId == sessionId && o.Status == "paid").ToListAsync(ct);
        foreach (var order in paidOrders)
        {
            order.Status = "open";
            Enqueue(order.LocalUuid, "order.updated", new { total = order.Total, status = "open", reopened = true });
        }

        // Only the newest tariff period, by Id, is reopened: its end is cleared and its billed
        // minutes and variable amount are reset to zero.
        var period = await db.SessionTariffPeriods
            .Where(p => p.SessionId == sessionId)
            .OrderByDescending(p => p.Id)
            .FirstOrDefaultAsync(ct);
        if (period != null)
        {
            period.EndedAt = null;
            period.BilledMinutes = 0;
            period.VariableAmount = 0m;
        }

        // The session's totals, discount, payment and free-play fields are all cleared along with
        // the status change.
        s.EndedAt = null;
        s.Status = SessionState.Open;
        s.TotalAmount = 0m;
        s.DiscountAmount = 0m;
        s.DiscountAuthorizedBy = null;
        s.DiscountReason = null;
        s.PaidAmount = 0m;
        s.IsFree = false;
        s.FreeReason = null;
        s.FreeAmount = 0m;

        await SetTableStatusAsync(tableId, "occupied", ct);
        // The unlock duration is PlannedMinutes times 60, or 0 when no plan is set. For example,
        // 90 planned minutes gives 5400 seconds.
        await AgentService.EnqueueForStationAsync(db, tableId, "unlock", new { seconds = (s.PlannedMinutes ?? 0) * 60 }, ct);

        // The reversal row keeps originShiftId, which is looked up before any changes are made.
        db.Reversals.Add(new LocalReversal
        {
            SessionId = sessionId, Reason = reasonText, AuthBy = authBy, OriginShiftId = originShiftId, CreatedAt = now
        });

        var eventKeyPrefix = s.LocalUuid + ":";
        // The sequence is the number of saved "session.reopened" events whose key starts with this
        // session's uuid and a colon, plus one. A session's third reopen therefore gets sequence
        // 3.
        var previous = await db.Outbox.CountAsync(o => o.EventType == "session.reopened" && o.IdempotencyKey.StartsWith(eventKeyPrefix), ct);
        var sequence = previous + 1;
        // ResetCustomerProof runs before the payload is built, so customerBindVersion is read
        // after that call.
        ResetCustomerProof(s);
        OutboxWriter.EnqueueSessionReopened(db, s.LocalUuid, sequence, new
        {
            version = 1,
            reason = reasonText,
            authBy,
            reopenedAt = now,
            sequence,
            cashOut,
            cardOut,
            balanceBack,
            pointsTakenBack,
            couponBack,
            promotionBack,
            orderUuids = paidOrders.Select(o => o.LocalUuid).ToArray(),
            tableId,
            offShift = shiftId == null,
            customerBindVersion = s.CustomerBindVersion
        });

        var offShiftNote = shiftId == null ? " [vardiya dışı — açık vardiya yoktu]" : "";
        var tableLabel = await TableLabelAsync(tableId, ct);
        // The logged amount covers cash, card and balance only; points, coupons and promotions are
        // left out. The method is recorded as "permission" when the PIN was waived and "password"
        // otherwise.
        await LogAsync("session.reopened",
            string.Format("Masa {0} hesabı geri alındı (#{1}) — gerekçe: {2}{3}{4}",
                tableLabel, sessionId, reasonText, offShiftNote,
                waived ? " [onaylayan PIN'i sorulmadı — işletme ayarı]" : string.Empty),
            ct, cashOut + cardOut + balanceBack, waived ? "permission" : "password", sessionId, "session");

        // All tracked changes are saved in one call and then committed. If anything throws before
        // the commit, the transaction is disposed uncommitted and rolled back.
        await db.SaveChangesAsync(ct);
        if (tx != null)
            await tx.CommitAsync(ct);
        return await ViewAsync(s, ct);
    }
}
