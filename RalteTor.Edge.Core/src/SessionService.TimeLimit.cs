/*
 * Changes the total time limit of an open session to a number of minutes, to the minutes a money
 * amount buys, or to unlimited, and can take an extra cash or card prepayment at the same time.
 * The change runs inside one transaction on relational stores. A payment idempotency key turns a
 * repeated request into a plain read. Lowering the limit below what was prepaid passes an approval
 * gate: either a policy waiver or a valid manager PIN, plus a reason in both cases. After that the
 * session is updated, resumed or unlocked if time remains, queued as an event and logged. Any
 * top-up payment is recorded before the commit.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// Süre oturumlarının tüm kararları buradan geçer: açma, masaya geri alma, durdurma/devam,
/// uzatma, ürün siparişleri ve tek çıkış hesabı. Arayüz yalnız bu sonuçları gösterir.
/// </summary>
public sealed partial class SessionService
{
    /// <summary>
    /// Açık süre oturumunun toplam süresini değiştirir: dakika, tutar karşılığı ya da süresiz.
    /// İsteğe bağlı ek peşin nakit ya da kartla alınır. Süre peşinin altına iniyorsa işletme
    /// ayarı ya da yetkili yönetici PIN'i ve gerekçe gerekir.
    /// </summary>
    public async Task<SessionView> SetTimeLimitAsync(
        long id, TimeLimitChange change, CancellationToken ct, bool actorHoldsPermission = false)
    {
        // Non-relational providers such as in-memory get no transaction, so the steps below are
        // not atomic there.
        await using var tx = db.Database.IsRelational()
            ? await db.Database.BeginTransactionAsync(ct) : null;
        var s = await RequireAsync(id, ct);
        var paymentKey = TimeLimitPaymentKey(change.IdempotencyKey);
        // If a payment with this derived key already exists, the request was already applied, so
        // the current view is returned unchanged. With no key there is no check.
        if (paymentKey is not null && await db.Payments.AnyAsync(p => p.IdempotencyKey == paymentKey, ct))
            return await ViewAsync(s, ct);
        if (s.Status is not (SessionState.Active or SessionState.Paused))
            throw new InvalidOperationException("Yalnız açık oturumların süre sınırı düzenlenebilir.");
        // Negative or missing deltas become zero, and the rest is rounded to cents, e.g. -5 → 0
        // and 12.345 → 12.35.
        var prepaidTopUp = Math.Round(Math.Max(decimal.Zero, change.PrepaidDelta ?? 0m), 2, MidpointRounding.AwayFromZero);
        // A blank method defaults to cash. The method is validated only when there is a positive
        // top-up.
        var prepaidMethod = string.IsNullOrWhiteSpace(change.PrepaidMethod) ? "cash" : change.PrepaidMethod.Trim();
        if (prepaidTopUp > 0 && prepaidMethod is not ("cash" or "card"))
            throw new InvalidOperationException("Süre peşini yalnız nakit ya da kartla alınır.");

        var before = await SessionCurveAsync(s, ct);
        // Null when the session is currently unlimited.
        var oldPlanned = before.CurrentTotalMinutes;
        int? after;
        string mode;
        // Unlimited wins over an amount, and an amount wins over typed minutes, when several are
        // set.
        if (change.Unlimited)
        {
            after = null;
            mode = "unlimited";
        }
        else if (change.TotalAmount is { } budget)
        {
            after = MinutesForBudget(before, budget);
            mode = "amount";
        }
        else if (change.TotalMinutes is { } typed)
        {
            EnsureTotalMinutes(before, typed);
            after = typed;
            mode = "minutes";
        }
        else throw new InvalidOperationException("Toplam dakika, toplam tutar ya da süresiz seçilmeli.");

        // Unlimited to unlimited also counts as equal (null == null), so nothing is written or
        // logged.
        if (after == oldPlanned && prepaidTopUp == 0)
            return await ViewAsync(s, ct);

        var prepaid = await TimePrepaidAsync(s.Id, ct);
        // Unlimited targets price at 0. This value only feeds the approval check and its message.
        var previewPrice = after is { } limited
            ? before.Price(limited)
            : 0m;
        OverrideResult? approval = null;
        var reasonText = string.IsNullOrWhiteSpace(change.Reason) ? null : change.Reason.Trim();
        // An unlimited target never needs approval.
        var lowering = after is { } candidateLimit
            ? TimeLimitRules.RequiresManagerApproval(candidateLimit, oldPlanned, previewPrice, prepaid)
            : false;
        var approvedByPolicy = false;
        if (lowering)
        {
            approvedByPolicy = await ApprovalPolicyStore.WaivesAsync(
                db, ApprovalAction.SessionEdit, actorHoldsPermission, change.ManagerPin, ct);
        }
        // A policy waiver skips the PIN but not the reason.
        if (approvedByPolicy && reasonText is null)
            throw new InvalidOperationException(
                "Süreyi peşinin altına indirmek için gerekçe yazın.");
        // The PIN path rejects a missing PIN, a failed check, self-approval and a manager lacking
        // both elevations. The reason is checked last, so a valid PIN without a reason still
        // fails.
        if (lowering && !approvedByPolicy && after.HasValue)
        {
            var newLimit = after.Value;
            var reason = $"Yeni süre ({newLimit} dk = {TimeLimitRules.Money(previewPrice)}) " +
                         $"süreye alınan {TimeLimitRules.Money(prepaid)} peşinin altına " +
                         "iniyor — yönetici onayı ve gerekçe gerekli.";
            if (string.IsNullOrWhiteSpace(change.ManagerPin))
                throw new ManagerPinRequiredException(reason);
            var decision = await ov.VerifyAsync(change.ManagerPin, ct, true);
            approval = decision;
            if (!decision.Ok) throw new ManagerPinRequiredException("Yönetici onayı geçersiz.");
            ov.RejectSelfApproval(decision);
            if (!decision.CanElevate("session.edit_start") && !decision.CanElevate("session.refund"))
                throw new ManagerPinRequiredException(
                    "Bu yöneticinin süre azaltma onayı yetkisi yok.");
            if (reasonText is null)
                throw new InvalidOperationException(
                    "Süreyi peşinin altına indirmek için gerekçe yazın.");
        }
        // Stored relative to minutes already closed, e.g. a total of 120 with 45 closed gives 75.
        s.PlannedMinutes = after is null ? null : after.Value - before.ClosedMinutes;
        s.AutoPausedPlannedMinutes = null;
        var now = _clock.GetUtcNow();

        // Otomatik duraklatılmış oturum, yeni sınırda süresi kalıyorsa devam ettirilir.
        if (s.Status == SessionState.Paused && s.AutoPauseEndsAt is not null
            && (s.PlannedMinutes is null || SessionMath.RemainingSeconds(s, now) > 0))
        {
            // The open pause interval is closed at now so paused time stops accruing before the
            // session goes active again.
            var intervals = SessionMath.ReadIntervals(s.PausedIntervalsJson);
            var open = intervals.FindLastIndex(i => i.End is null);
            if (open >= 0)
                intervals[open] = intervals[open] with { End = now };
            s.PausedIntervalsJson = SessionMath.WriteIntervals(intervals);
            s.Status = SessionState.Active;
            s.AutoPauseEndsAt = null;
            Enqueue(s.LocalUuid, "session.resumed", new { at = now });
            var resumedLabel = await TableLabelAsync(s.TableId, ct);
            await LogAsync("session.resumed",
                $"Masa {resumedLabel} süre sınırı güncellenerek devam ettirildi (#{s.Id})",
                ct, null, null, s.Id, "session");
        }

        // The station is unlocked only when the session runs and time remains or it is unlimited;
        // otherwise it stays locked.
        if (s.Status == SessionState.Active && (s.PlannedMinutes is null || SessionMath.RemainingSeconds(s, now) > 0))
        {
            // Remaining seconds are clamped at 0, and an unlimited session (null) sends 0.
            await AgentService.EnqueueForStationAsync(db, s.TableId, "unlock",
                new { remainingSeconds = Math.Max(0, SessionMath.RemainingSeconds(s, now) ?? 0) }, ct);
        }

        // deltaMinutes is null whenever either side is unlimited.
        Enqueue(s.LocalUuid, "session.extended", new
        {
            kind = after is null ? "unlimited" : "set",
            plannedMinutes = s.PlannedMinutes,
            totalMinutes = after,
            previousTotalMinutes = oldPlanned,
            deltaMinutes = after - oldPlanned,
            becameLimited = oldPlanned is null && after is not null,
            mode,
            totalAmount = change.TotalAmount,
            reason = reasonText,
        });

        var label = await TableLabelAsync(s.TableId, ct);
        var head = $"Masa {label} (#{s.Id}) süre sınırı {TimeoutLabel(oldPlanned)} → {TimeoutLabel(after)}";
        var amountPart = change.TotalAmount is { } amount
            ? " (" + TimeLimitRules.Money(amount) + " karşılığı)"
            : string.Empty;
        var prepaidPart = prepaidTopUp > 0
            ? $" · ek peşin {TimeLimitRules.Money(prepaidTopUp)} ({(prepaidMethod == "card" ? "kart" : "nakit")})"
            : string.Empty;
        var approverPart = approval is not null
            ? " · peşin altına indirildi, onaylayan: " + await ov.ApproverLabelAsync(approval, ct)
            : string.Empty;
        var text = string.Concat(
            head,
            amountPart,
            prepaidPart,
            approverPart,
            approvedByPolicy ? " · peşin altına indirildi [onaylayan PIN'i sorulmadı — işletme ayarı]" : string.Empty,
            reasonText is not null ? " · gerekçe: " + reasonText : string.Empty);
        // The amount is logged only for a top-up. The auth kind is "password" when a PIN approved
        // the change, otherwise "permission".
        await LogAsync("session.time_limit", text, ct,
            prepaidTopUp > 0 ? prepaidTopUp : null,
            approval is not null ? "password" : "permission",
            s.Id, "session");
        await db.SaveChangesAsync(ct);

        // The payment carries the same key, so a retry after this point hits the early return
        // above.
        if (prepaidTopUp > 0)
        {
            s.PrepaidAmount = Math.Round(s.PrepaidAmount + prepaidTopUp, 2, MidpointRounding.AwayFromZero);
            await CollectPaymentAsync(s.Id, prepaidTopUp, prepaidMethod, "advance", "Süre peşini", null, ct, paymentKey);
        }

        // Committing after the payment means a failure in CollectPaymentAsync rolls back the limit
        // change too.
        if (tx is not null)
            await tx.CommitAsync(ct);

        var view = await ViewAsync(s, ct);
        // The reservation note uses the remaining seconds of the fresh view, so it reflects the
        // new limit.
        var note = await UpcomingReservationNoteAsync(s.TableId, view.RemainingSeconds, ct);
        return note is not null ? view with { ReservationNote = note } : view;
    }
}
