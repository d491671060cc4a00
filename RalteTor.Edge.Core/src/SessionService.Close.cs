/*
 * Closes an active or paused table session in one pass. It settles the open orders, bills the
 * sitting time up to a cut-off moment, and applies one discount route, with an optional free
 * remainder. From these it derives the net, outstanding, overpaid and credit amounts, then writes
 * payment rows, outbox events and log entries. Approvals for long-open sessions and free closes
 * are resolved before any amounts are computed. Entity changes made directly on the shared db
 * context are committed by the single SaveChangesAsync near the end, after which the refreshed
 * session view is returned.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

public sealed partial class SessionService
{
    /// <summary>
    /// Seansı kapatır: açık siparişler ödendi sayılır, süre ücreti kesinleşir, indirimler uygulanır
    /// ve tahsilat kaydedilir. <paramref name="freeClose"/> ile ikramlı kapatma,
    /// <paramref name="finalPayment"/> ile kısmi tahsilat (veresiye) yapılabilir.
    /// </summary>
    public async Task<SessionView> CloseAsync(long id, string paymentMethod,
        long? customerId, DiscountInput? discount, string? couponCode, int? pointsToRedeem, bool useBonus,
        decimal? finalPayment, bool freeClose, string? freeReason, string? freeManagerPin, CancellationToken ct,
        DateTimeOffset? quotedAt = null, IReadOnlyList<DiscountLine>? discountBreakdown = null,
        bool freeRolePermit = false, decimal? cashAmount = null, decimal? cardAmount = null,
        bool applyVisitDiscount = false, bool applyCampaign = false, string? managerPin = null,
        bool longOpenActorHoldsPermission = false)
    {
        // The method is checked before the session is even loaded, so a bad method fails without
        // reading or touching anything.
        if (!freeClose) // ikramlı kapatmada yöntem seçilmez
            EnsureSelectablePaymentMethod(paymentMethod);
        var session = await RequireAsync(id, ct);
        // Any session that is not active or paused is returned as its current view, so a repeated
        // close call does not bill or collect a second time.
        if (session.Status is not (SessionState.Active or SessionState.Paused))
            return await ViewAsync(session, ct);

        // This single instant is reused as the end time, the bonus UsedAt, each payment's TakenAt
        // and the close event's EndedAt, so every record agrees.
        var endedAt = _clock.GetUtcNow();
        // Takes the first non-blank PIN in the order managerPin, freeManagerPin, then the manual
        // discount's ManagerPin; for example managerPin " " and freeManagerPin "1234" gives
        // "1234".
        var effectiveManagerPin = !string.IsNullOrWhiteSpace(managerPin)
            ? managerPin
            : !string.IsNullOrWhiteSpace(freeManagerPin)
                ? freeManagerPin
                : discount?.ManagerPin;
        OverrideResult? longOpenApproval = null; var longOpenLocalFallback = false;
        // Long-open approval is only required when SessionMath.IsLongOpen holds at endedAt.
        if (SessionMath.IsLongOpen(session, endedAt))
        {
            longOpenApproval = await RequireLongOpenApprovalAsync(
                session, endedAt, effectiveManagerPin, longOpenActorHoldsPermission, ct);
            // A null approval is recorded as a local fallback; the close log later notes that no
            // approver PIN was asked and logs the auth method as "permission".
            longOpenLocalFallback = longOpenApproval is null;
        }
        (OverrideResult? freeApprover, var freePasswordUsed) = freeClose
            ? await AuthorizeFreeCloseAsync(freeRolePermit, string.IsNullOrWhiteSpace(freeManagerPin) ? managerPin : freeManagerPin, ct)
            : (null, "none");
        // Null unless this is a free close, so non-free closes never carry a free reason.
        var resolvedFreeReason = freeClose ? FreeClosePolicy.ResolveReason(freeReason) : null;

        // Önceden ödeme alınmış seansta ikram yalnız kalan tutarı kapsar.
        var partialFree = freeClose && await db.Payments.Where(p => p.SessionId == session.Id)
            .AnyAsync(p => p.Amount > 0, ct);
        // A free close with a blank or "mixed" method is recorded as "cash", giving the
        // zero-amount free payment and the close event one concrete method.
        if (freeClose)
        {
            if (string.IsNullOrWhiteSpace(paymentMethod) || paymentMethod == "mixed")
                paymentMethod = "cash";
        }
        // Fiyat teklifi alınan an, seans başlangıcı ile kapanış arasındaysa ücret o ana kadar kesilir.
        var billedUntil = quotedAt is { } quoted && quoted > session.StartedAt
            ? (quoted < endedAt ? quoted : endedAt)
            : quotedAt.HasValue ? session.StartedAt : endedAt;
        // Placed after the free-close substitution, so this only rejects a blank method left on a
        // non-free close.
        if (string.IsNullOrWhiteSpace(paymentMethod))
            throw new InvalidOperationException("Ödeme yöntemi gerekli.");

        // An explicit customerId wins; otherwise the customer already bound to the session is
        // used.
        var effectiveCustomerId = customerId ?? session.CustomerId;
        // A partial collection leaves a credit (veresiye) balance that must belong to a customer,
        // so it is refused without one.
        if (!freeClose && finalPayment.HasValue && !effectiveCustomerId.HasValue)
            throw new InvalidOperationException("Veresiye (kısmi tahsilat) için müşteri seçilmelidir.");
        if (!freeClose && PaymentMethods.NeedsCustomer(paymentMethod) && !effectiveCustomerId.HasValue)
            throw new InvalidOperationException($"'{paymentMethod}' ödemesi için müşteri gerekli.");

        var verificationRequired = await SettingsService.LoyaltyVerificationRequiredAsync(db, ct);
        // A customerId that differs from the bound one is a rebind; passing the same id as the
        // bound customer skips this block.
        if (customerId.HasValue && customerId != session.CustomerId)
        {
            // With loyalty verification on, an already bound customer cannot be swapped here;
            // binding a customer to a session with none is still allowed.
            if (verificationRequired && session.CustomerId.HasValue)
                throw new InvalidOperationException("Hesaba bağlı müşteriyi değiştirmek için yönetici onay kodu ile doğrulama gerekli.");
            // An id not found locally is bound through a snapshot named after the id, for example
            // 42 becomes "#42".
            var customer = await db.Customers.FindAsync(new object[] { customerId.Value }, ct)
                ?? new SnapshotCustomer { Id = customerId.Value, Name = $"#{customerId.Value}" };
            await RecordCustomerBindAsync(session, customerId, customer, ct);
        }
        // Re-read from the session so later steps use whatever the bind stored, not the raw
        // argument.
        effectiveCustomerId = session.CustomerId;
        // Customer benefits are open when verification is off, or when the session holds proof
        // still valid at endedAt.
        var benefitsAllowed = !verificationRequired || HasValidCustomerBenefitProof(session, endedAt);
        // Points redemption without valid proof aborts the close, preferring the specific block
        // description over the generic message.
        if (pointsToRedeem is > 0 && !benefitsAllowed)
            throw new InvalidOperationException(DescribeCustomerBenefitBlock(session, effectiveCustomerId, endedAt)
                ?? "Puan kullanımı için müşteri QR kodu veya yönetici onay kodu ile doğrulanmalıdır.");

        // Açık siparişler ödendi sayılır.
        var orders = await db.Orders.Include(o => o.Items)
            .Where(o => o.SessionId == session.Id && o.Status == "open").ToListAsync(ct);
        // ordersSum collects the totals of the orders flipped to paid; it becomes part of gross
        // below.
        var ordersSum = 0m;
        foreach (var o in orders)
        {
            o.Status = "paid";
            ordersSum += o.Total;
            Enqueue(o.LocalUuid, "order.updated", new { o.Total, status = "paid", _migrated = true });
            // Two outbox entries per order: the order update and the finalized order carrying the
            // session and payment method.
            OutboxWriter.EnqueueOrderFinalized(db, o, session.LocalUuid, paymentMethod, actor);
        }
        // Minutes are counted up to billedUntil, not endedAt, so a quoted price is not exceeded by
        // time spent after the quote.
        var runningMinutes = RunningMinutes(session, billedUntil);

        if (useBonus && benefitsAllowed && effectiveCustomerId is long bonusCid)
        {
            var bonusCustomer = await db.Customers.FindAsync(new object[] { bonusCid }, ct);
            if (bonusCustomer is not null && bonusCustomer.BonusMinutes > 0)
            {
                // Bonus minutes cover at most the running minutes; for example 30 bonus and 75
                // running gives used 30, leaving 0 bonus and 45 billable minutes.
                var used = Math.Min(bonusCustomer.BonusMinutes, runningMinutes);
                bonusCustomer.BonusMinutes -= used;
                runningMinutes -= used;
                if (used > 0)
                {
                    // Keyed by the session uuid, so the outbox holds one bonus-used entry per
                    // session.
                    OutboxWriter.EnqueueWithKey(db, string.Concat(session.LocalUuid, ":customer.bonus.used"),
                        "customer.bonus.used", new
                        {
                            Device = 1, ReferenceId = bonusCid, Minutes = used,
                            SessionLocalUuid = session.LocalUuid, UsedAt = endedAt
                        }, actor);
                }
            }
        }

        // Rental is priced from the minutes left after bonus deduction, so bonus minutes are never
        // charged.
        var rentalSum = await BillSittingAsync(session, billedUntil, runningMinutes, ct);
        await StampRunningPeriodAsync(session, billedUntil, runningMinutes, ct);

        // Devam eden duraklamanın açık aralığı kapanış anında kapatılır.
        if (session.Status == SessionState.Paused)
        {
            // Only the last interval with no End is closed; when none is open the intervals are
            // written back unchanged.
            var intervals = SessionMath.ReadIntervals(session.PausedIntervalsJson);
            var open = intervals.FindLastIndex(i => i.End is null);
            if (open >= 0) intervals[open] = intervals[open] with { End = endedAt };
            session.PausedIntervalsJson = SessionMath.WriteIntervals(intervals);
        }
        session.EndedAt = endedAt;
        session.Status = SessionState.Closed;
        session.AutoPauseEndsAt = null;
        // Gross is rental plus orders plus amounts transferred in from other sessions; for example
        // 120 + 80 + 0 = 200.
        session.TotalAmount = rentalSum + ordersSum + session.TransferredAmount;
        var gross = session.TotalAmount;

        var discountLines = new List<DiscountLine>(); var autoDiscount = 0m;
        // Automatic visit and campaign discounts are only computed when benefits are allowed and
        // neither a coupon nor points are used, so autoDiscount stays 0 on those routes.
        if (benefitsAllowed && (applyVisitDiscount || applyCampaign) && string.IsNullOrEmpty(couponCode)
            && !(pointsToRedeem is > 0))
        {
            var localNow = _clock.GetLocalNow();
            // A zero, non-applying offer stands in when the visit discount is not requested, the
            // service is absent or no customer is bound.
            VisitDiscountOffer visit = applyVisitDiscount && visitDiscounts is not null && effectiveCustomerId is long visitCustomer
                ? await visitDiscounts.ComputeForCustomerAsync(visitCustomer, gross, localNow, ct,
                    session.CustomerVerifiedVisitDaysJson)
                : new(false, 0, 0m, 0m, 0m, 0, 0m);
            var campaign = applyCampaign && campaigns is not null
                ? await campaigns.ComputeAsync(session.ArrivedAt ?? session.StartedAt, effectiveCustomerId,
                    gross, localNow, ct)
                : new CampaignOffer(false, 0L, string.Empty, string.Empty, 0m, 0m, 0m, true);
            // Combine decides which of the two offers apply; when both do, their amounts add up.
            var campaignGuard = CustomerCampaignService.Combine(visit, campaign, null, false, false, true, null);
            if (campaignGuard.VisitApplies)
            {
                autoDiscount += visit.DiscountAmount;
                discountLines.Add(new DiscountLine("loyalty",
                    visit.DiscountAmount, $"Ziyaret indirimi ({visit.VisitNumber}. ziyaret)"));
            }
            if (campaignGuard.CampaignApplies)
            {
                autoDiscount += campaign.DiscountAmount;
                discountLines.Add(new DiscountLine("campaign", campaign.DiscountAmount,
                    $"Kampanya: {campaign.CampaignName}"));
            }
            // Rounded to cents away from zero, for example 12.345 becomes 12.35.
            autoDiscount = Math.Round(autoDiscount, 2, MidpointRounding.AwayFromZero);
        }

        long? authorizedBy = null;
        string? discountReason = null;
        var passwordApproved = false;
        var manualDiscount = 0m;
        var discountKind = "manual";
        IReadOnlyList<DiscountLine>? breakdownSource = null;
        var discountAmount = 0m;
        // Exactly one discount route runs, by priority: coupon, points, manual discount, automatic
        // discounts, then a promotion as the last resort.
        if (!string.IsNullOrEmpty(couponCode))
        {
            var check = await coupons.ValidateAsync(couponCode, gross, effectiveCustomerId, ct);
            // An invalid coupon yields no discount but still leaves a reason naming the rejected
            // code.
            discountAmount = check.Valid ? check.Discount : 0m;
            discountReason = check.Valid ? $"Kupon: {check.Code}" : $"Kupon (geçersiz): {couponCode}";
            discountKind = "coupon";
            // Usage is recorded only for a valid coupon that actually discounts something.
            if (check.Valid && discountAmount > 0)
                await coupons.RecordUsageAsync(couponCode, effectiveCustomerId, session.Id, discountAmount,
                    ct, gross, session.LocalUuid, null, null);
        }
        else if (pointsToRedeem is > 0 && effectiveCustomerId is long cid)
        {
            var redeem = await loyalty.RedeemAsync(cid, pointsToRedeem.Value, ct,
                session.Id, session.LocalUuid, gross, session.CustomerVerificationCode,
                session.CustomerBindVersion <= 0 ? null : session.CustomerBindVersion);
            // A failed redemption aborts the whole close with the loyalty service's message.
            if (!redeem.Ok)
                throw new InvalidOperationException(redeem.Message);
            discountAmount = redeem.Value;
            discountReason = $"Puan: {redeem.Points}";
            discountKind = "loyalty";
        }
        else if (discount is not null)
        {
            (manualDiscount, authorizedBy) = await DiscountPolicy.ApplyAsync(ov, db, gross, discount, ct);
            // The manual amount stacks on top of any automatic visit or campaign discount already
            // computed.
            discountAmount = manualDiscount + autoDiscount;
            // Manuel indirim yazılırken ziyaret/kampanya birikmiş olabilir: döküm ve gerekçe bunu yansıtır.
            discountReason = ComposeDiscountReason(discountLines, discount.Reason);
            // With automatic lines present, the breakdown is rebuilt from them plus the manual
            // line; otherwise the caller's breakdown is used as given.
            if (discountLines.Count != 0)
                breakdownSource = [.. discountLines, .. ManualLine(manualDiscount, discount.Reason)];
            else
                breakdownSource = discountBreakdown;
            // The manual discount counts as password-approved when the policy returned an
            // authorizer.
            passwordApproved = authorizedBy.HasValue;
        }
        else if (autoDiscount > 0)
        {
            discountAmount = autoDiscount;
            discountReason = ComposeDiscountReason(discountLines, null);
            // The kind follows the first automatic line, so it is "loyalty" whenever the visit
            // discount applied.
            discountKind = discountLines[0].Type;
            breakdownSource = discountLines;
        }
        else
        {
            // Distinct product ids from the orders just settled feed the promotion's category
            // check.
            var productIds = orders.SelectMany(o => o.Items).Where(i => i.ProductId.HasValue)
                .Select(i => i.ProductId!.Value).Distinct().ToList();
            // No products means no category query at all.
            var categoryIds = productIds.Count == 0
                ? new List<long>()
                : (await db.Products.Where(p => productIds.Contains(p.Id) && p.CategoryId != null)
                    .Select(p => p.CategoryId!.Value).ToListAsync(ct)).Distinct().ToList();
            var promo = await promotions.EvaluateAsync(gross, effectiveCustomerId, categoryIds, ct);
            // A promotion is only recorded as redeemed when it applies with a positive discount.
            if (promo.Applies && promo.Discount > 0)
            {
                discountAmount = promo.Discount;
                discountReason = $"Kampanya: {promo.Name}";
                discountKind = "promotion";
                await promotions.RecordRedemptionAsync(promo.PromotionId, effectiveCustomerId,
                    session.Id, discountAmount, gross, ct, session.LocalUuid);
            }
        }
        // The discount is capped at gross, for example 250 on a gross of 200 becomes 200, so net
        // never goes negative.
        if (discountAmount > gross) discountAmount = gross;
        discountAmount = Math.Round(discountAmount, 2, MidpointRounding.AwayFromZero);

        // The sum of the session's payment rows before this close adds any final payment.
        var paidSoFar = Math.Round((await db.Payments.Where(p => p.SessionId == session.Id)
            .Select(p => p.Amount).ToListAsync(ct)).Sum(), 2, MidpointRounding.AwayFromZero);
        var discountBeforeFree = discountAmount;
        var freeRemainder = 0m;
        if (partialFree)
        {
            // The free remainder is what is still unpaid after discount and prepayments; for
            // example gross 200, discount 20, paid 50 gives 130, raising the discount to 150.
            freeRemainder = Math.Round(Math.Max(0m, gross - discountBeforeFree - paidSoFar), 2,
                MidpointRounding.AwayFromZero);
            if (freeRemainder > 0)
            {
                discountAmount = Math.Round(discountBeforeFree + freeRemainder, 2, MidpointRounding.AwayFromZero);
                discountReason = string.IsNullOrWhiteSpace(discountReason)
                    ? $"İkram: kalan ({resolvedFreeReason})"
                    : $"{discountReason} + İkram: kalan ({resolvedFreeReason})";
            }
        }
        // A long-open approver becomes the authorizer only when no discount authorizer was set.
        authorizedBy ??= longOpenApproval?.UserId;

        session.DiscountAmount = discountAmount;
        session.DiscountAuthorizedBy = authorizedBy;
        session.DiscountReason = discountReason;
        // The breakdown is built from the discount before the free part, so the free remainder is
        // added as its own "free" line.
        IReadOnlyList<DiscountLine> breakdown = DiscountBreakdown.Build(breakdownSource, discountBeforeFree,
            discountKind, discountReason);
        if (freeRemainder > 0)
            breakdown = [.. breakdown, new DiscountLine("free", freeRemainder, $"İkram: kalan ({resolvedFreeReason})")];

        // Continuing the example, net is 200 - 150 = 50 and outstanding is 50 - 50 = 0;
        // outstanding never drops below zero.
        var net = Math.Round(gross - discountAmount, 2, MidpointRounding.AwayFromZero);
        var outstanding = Math.Round(net - paidSoFar, 2, MidpointRounding.AwayFromZero);
        if (outstanding < 0) outstanding = 0m;

        // Frees the table, closes any seated reservation, marks open kitchen items served and
        // queues a lock for the table's station.
        await SetTableStatusAsync(session.TableId, "available", ct);
        await CloseSeatedReservationAsync(session.Id, false, ct);
        await CloseOpenKitchenItemsAsync(session.Id, "served", ct);
        await AgentService.EnqueueForStationAsync(db, session.TableId, "lock", new { reason = "session_closed" }, ct);

        // The discount event and log entries are only written when some discount remains after
        // capping.
        if (discountAmount > 0)
        {
            Enqueue($"discount-{session.LocalUuid}", "discount.applied", new
            {
                scope = "session", safe = gross, amount = discountAmount,
                percent = DiscountMath.EffectivePercent(gross, discountAmount),
                authorizedBy, reason = discountReason,
                autoAmount = autoDiscount, manualAmount = manualDiscount, freeAmount = freeRemainder
            });
            var tableName = await TableLabelAsync(session.TableId, ct);
            if (autoDiscount > 0)
                await LogAsync("session.auto_discount",
                    $"Masa {tableName} hesabına (#{session.Id}) ₺{autoDiscount:N2} otomatik indirim uygulandı " +
                    $"({ComposeDiscountReason(discountLines, null) ?? "otomatik"})",
                    ct, autoDiscount, null, session.Id, "session");
            // The manual portion is the discount before the free part minus automatic discounts;
            // on the coupon, points and promotion routes it is the whole discount.
            var manual = Math.Round(discountBeforeFree - autoDiscount, 2, MidpointRounding.AwayFromZero);
            if (manual > 0)
                await LogAsync("session.discount",
                    $"Masa {tableName} hesabına (#{session.Id}) ₺{manual:N2} iskonto uygulandı " +
                    $"({discountReason ?? "gerekçesiz"})",
                    ct, manual, passwordApproved ? "password" : null, session.Id, "session");
        }

        decimal collectNow;
        if (freeClose)
        {
            // Only a free close with no prior payments is fully free; a partial free keeps IsFree
            // false and stores the remainder as FreeAmount.
            session.IsFree = !partialFree;
            session.FreeReason = resolvedFreeReason;
            session.FreeAmount = session.IsFree ? net : freeRemainder;
            // The free-close approver fills the authorizer only if nothing earlier set it.
            authorizedBy ??= freeApprover?.UserId;
            collectNow = 0m;
        }
        else
        {
            // A requested final payment is rounded and clamped to [0, outstanding]; for example
            // outstanding 50 and 70 requested collects 50, while 20 collects 20 and leaves 30 as
            // credit.
            collectNow = finalPayment.HasValue
                ? Math.Clamp(Math.Round(finalPayment.Value, 2, MidpointRounding.AwayFromZero), 0m, outstanding)
                : outstanding;
        }

        // Prior payments beyond net are refunded, for example paid 120 and net 100 gives 20; a
        // fully free session refunds nothing.
        var overpaid = session.IsFree ? 0m : Math.Round(paidSoFar - net, 2, MidpointRounding.AwayFromZero);
        if (overpaid < 0) overpaid = 0m;
        if (overpaid > 0)
            await RefundChangeDueAsync(session, overpaid, endedAt, ct);

        // After a refund the session counts as paid exactly net; otherwise it is prior payments
        // plus what is collected now.
        var totalPaid = overpaid > 0 ? net : Math.Round(paidSoFar + collectNow, 2, MidpointRounding.AwayFromZero);
        // For a partial free close outstanding is already 0 after the remainder, so no credit
        // arises.
        var creditAmount = session.IsFree ? 0m : Math.Round(outstanding - collectNow, 2, MidpointRounding.AwayFromZero);
        session.PaidAmount = totalPaid;
        // Written again because the free-close branch may have filled authorizedBy after the first
        // assignment.
        session.DiscountAuthorizedBy = authorizedBy;

        if (effectiveCustomerId.HasValue)
        {
            // Doğrulanmamış müşteri bağlantısı manuel sayılır.
            if (session.CustomerProof is null || verificationRequired && !benefitsAllowed)
            {
                session.CustomerProof = "manual";
                session.CustomerVerificationCode = null;
                session.CustomerVerificationExpiresAt = null;
            }
        }

        // The close event reports minutes of occupied time, starts from arrival when known, and
        // carries billedUntil as the quoted moment.
        Enqueue(session.LocalUuid, "session.closed", new
        {
            EndedAt = endedAt,
            Minutes = (int)SessionMath.OccupiedElapsed(session, endedAt).TotalMinutes,
            StartedAt = session.ArrivedAt ?? session.StartedAt,
            QuotedAt = billedUntil,
            RentalAmount = rentalSum,
            OrdersAmount = ordersSum,
            DiscountAmount = discountAmount,
            NetAmount = net,
            TotalAmount = gross,
            DiscountAuthorizedBy = authorizedBy,
            PaymentMethod = paymentMethod,
            CustomerId = effectiveCustomerId,
            PrepaidAmount = paidSoFar,
            CollectedAmount = collectNow,
            PaidAmount = totalPaid,
            CreditAmount = creditAmount,
            IsFree = session.IsFree,
            FreeReason = session.FreeReason,
            PartialFree = freeRemainder > 0,
            FreeAmount = freeRemainder,
            AppliedDiscount = discountAmount,
            DiscountBreakdown = breakdown.Select(line => new { line.Type, line.Amount, Note = line.Label }).ToList(),
            Final = true,
            OverpaidAmount = overpaid,
            CustomerProof = effectiveCustomerId.HasValue ? session.CustomerProof ?? "manual" : null,
            CustomerVerificationCode = effectiveCustomerId.HasValue ? session.CustomerVerificationCode : null,
            CustomerBindVersion = session.CustomerBindVersion <= 0 ? (int?)null : session.CustomerBindVersion,
            ActorCredentialId = actor?.CredentialId,
            ActorUserName = string.IsNullOrWhiteSpace(actor?.UserName) ? null : actor.UserName
        });

        if (collectNow > 0)
        {
            // Balance payments are debited from a customer, so one is required before any row is
            // written.
            if (paymentMethod == "balance" && !effectiveCustomerId.HasValue)
                throw new InvalidOperationException("Bakiye ödemesi için müşteri gerekli.");
            // SplitFinalCollection turns the method and optional cash/card amounts into
            // method-amount pairs; each pair gets its own payment row, outbox entry and
            // settlement.
            foreach (var (method, amount) in SplitFinalCollection(paymentMethod, collectNow, cashAmount, cardAmount))
            {
                // Each final payment row carries the whole session discount, not a share of it.
                var payment = new LocalPayment
                {
                    SessionId = session.Id, CustomerId = effectiveCustomerId, Amount = amount,
                    DiscountAmount = discountAmount, Method = method, Type = "final", TakenAt = endedAt
                };
                db.Payments.Add(payment);
                OutboxWriter.EnqueueSessionPayment(db, payment, session.LocalUuid, "final", actor);
                await PaymentRouter.SettleAsync(db, payment, method, effectiveCustomerId, session.Id, null, ct, actor);
            }
        }
        else if (session.IsFree)
        {
            var freePayment = new LocalPayment
            {
                SessionId = session.Id, CustomerId = effectiveCustomerId, Amount = 0m,
                DiscountAmount = discountAmount, Method = paymentMethod, Type = "free",
                Note = session.FreeReason, TakenAt = endedAt
            };
            db.Payments.Add(freePayment);
            OutboxWriter.EnqueueSessionPayment(db, freePayment, session.LocalUuid, "free", actor);
        }

        var tableLabel = await TableLabelAsync(session.TableId, ct);
        if (session.IsFree)
        {
            // The free-close approver is named when a password was used for it; otherwise the
            // long-open approver, if any.
            var approver = freePasswordUsed == "password" ? freeApprover : longOpenApproval;
            var authMethod = freePasswordUsed == "password" || longOpenApproval is not null ? "password" : null;
            var approvedBy = approver is null ? "" : " — onaylayan: " + await ov.ApproverLabelAsync(approver, ct);
            var message = $"Masa {tableLabel} ücretsiz kapatıldı (#{session.Id}) — ₺{net:N2} ikram edildi " +
                $"({session.FreeReason}){approvedBy}";
            // The same message is logged under both the free and the closed action.
            await LogAsync("session.free", message, ct, net, authMethod, session.Id, "session");
            await LogAsync("session.closed", message, ct, net, authMethod, session.Id, "session");
        }
        else
        {
            // Only one suffix is shown, by priority: free remainder, then credit, then refunded
            // overpayment.
            var suffix = freeRemainder > 0
                ? $" — ₺{freeRemainder:N2} ikram edildi ({session.FreeReason})"
                : creditAmount > 0
                    ? $" — ₺{creditAmount:N2} veresiye"
                    : overpaid > 0
                        ? $" — ₺{overpaid:N2} peşin fazlası iade edildi"
                        : string.Empty;
            var longOpenNote = longOpenApproval is not null
                ? " — onaylayan: " + await ov.ApproverLabelAsync(longOpenApproval, ct)
                : longOpenLocalFallback ? " [onaylayan PIN'i sorulmadı — işletme ayarı]" : string.Empty;
            await LogAsync("session.closed",
                $"Masa {tableLabel} hesabı kapatıldı (#{session.Id}) — ₺{totalPaid:N2} tahsil edildi " +
                $"({paymentMethod}){suffix}{longOpenNote}",
                ct, totalPaid, longOpenApproval is not null ? "password" : longOpenLocalFallback ? "permission" : null,
                session.Id, "session");
            // A partial free close gets a separate free log entry alongside the closed entry.
            if (freeRemainder > 0)
            {
                var approver = freePasswordUsed == "password" ? freeApprover : longOpenApproval;
                var authMethod = freePasswordUsed == "password" || longOpenApproval is not null ? "password" : null;
                var approvedBy = approver is null ? "" : " — onaylayan: " + await ov.ApproverLabelAsync(approver, ct);
                await LogAsync("session.free",
                    $"Masa {tableLabel} hesabının kalanı ikram edildi (#{session.Id}) — ₺{totalPaid:N2} tahsil edildi, " +
                    $"₺{freeRemainder:N2} ikram ({session.FreeReason}){approvedBy}",
                    ct, freeRemainder, authMethod, session.Id, "session");
            }
        }

        await CustomerInboxService.CloseForSessionAsync(db, session.LocalUuid, endedAt, ct);

        LoyaltyEarn? earn = null;
        if (effectiveCustomerId is long earnCustomerId)
        {
            // Points are earned on the amount actually paid, only with allowed benefits; otherwise
            // the result shows zero earned and the current balance.
            earn = totalPaid > 0 & benefitsAllowed
                ? await loyalty.EarnAsync(earnCustomerId, totalPaid, ct, session.Id, session.LocalUuid, null)
                : new LoyaltyEarn(0, await loyalty.PointsAsync(earnCustomerId, ct));
        }

        // Commits the changes staged on the db context above in one save.
        await db.SaveChangesAsync(ct);
        await LogPricingDiagnosticAsync(session);

        var view = await ViewAsync(session, ct);
        // Points fields are filled only when a customer is bound to the closed session.
        return earn is null
            ? view
            : view with { PointsEarned = earn.Earned, PointsBalanceAfter = earn.Balance };
    }
}
