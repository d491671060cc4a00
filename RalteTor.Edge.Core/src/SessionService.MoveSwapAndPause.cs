/*
 * Handles the customer-binding and table-level operations on a single session: whether the bound
 * customer may receive loyalty benefits, rebinding a customer, moving a session to a free table,
 * swapping two occupied tables, correcting the start time, and manual or timed pausing and
 * resuming. Each mutating method follows the same path: load the session with RequireAsync, check
 * its state, change entity fields, queue an outbox event, write an audit log, then call
 * SaveChangesAsync once so all changes persist together, and return ViewAsync. Swaps are also
 * serialized through swapGate and, on relational providers, a transaction. AutoPauseExpiredAsync
 * sets AutoPauseEndsAt, AutoResumeExpiredAsync acts only while it is set, and PauseAsync clears it
 * to make a timed pause permanent.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;
using RalteTor.Edge.Agent.Protocol;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

public sealed partial class SessionService
{
    /// <summary>
    /// Returns null when the session's customer may receive loyalty benefits, otherwise the reason
    /// they are blocked. The checks run in a fixed order. For example, a session bound to customer
    /// 5 with effective customer 7 stops at the rebind check, while an unbound session with
    /// effective customer 7 falls through to the next mismatch check.
    /// </summary>
    public static string? DescribeCustomerBenefitBlock(LocalSession? s, long? effectiveCustomerId, DateTimeOffset now)
    {
        if (s is null) return "Oturum bulunamadı.";
        if (effectiveCustomerId is null)
            return "Sadakat indirimi ve puan için müşteri QR kodu veya yönetici onay kodu ile doğrulanmalıdır.";
        // Reached only when the session already has a customer and it differs from the effective
        // one, so changing an existing binding gets its own message.
        if (s.CustomerId is { } bound && bound != effectiveCustomerId)
            return "Hesaba bağlı müşteriyi değiştirmek için yönetici onay kodu ile doğrulama gerekli.";
        // After the check above, a remaining mismatch can only mean the session has no customer
        // bound.
        if (s.CustomerId != effectiveCustomerId)
            return "Sadakat indirimi ve puan için müşteri QR kodu veya yönetici onay kodu ile doğrulanmalıdır.";
        // A valid proof for this exact customer ends the checks with no block.
        if (HasValidCustomerBenefitProof(s, now)) return null;
        // Reports an expired verification separately from a missing one. An expiry exactly equal
        // to now already counts as expired because the comparison is <=.
        if (CustomerProofKinds.GrantsBenefit(s.CustomerProof)
            && !string.IsNullOrWhiteSpace(s.CustomerVerificationCode)
            && s.CustomerVerificationExpiresAt is { } exp
            && exp <= now)
        {
            return "Müşteri doğrulama kodunun süresi dolmuş — indirim ve puan için QR kodu veya yönetici onay kodu ile yeniden doğrulayın.";
        }
        // The literal "legacy" proof marker gets its own re-verification message.
        if (s.CustomerProof == "legacy")
            return "Yeniden açılan hesapta sadakat indirimi ve puan için müşteri QR kodu veya yönetici onay kodu ile yeniden doğrulanmalıdır.";
        // Fallback for any other proof state, such as the "manual" marker set by
        // ResetCustomerProof.
        return "Müşteri doğrulanmadı (elle bağlandı) — sadakat indirimi ve puan için QR kodu okutun veya yönetici onay kodu ile doğrulayın.";
    }

    /// <summary>
    /// Drops all verification state after any bind change. A bound customer is marked "manual" and
    /// an unbound session gets null, so a rebind never inherits the previous customer's proof.
    /// CustomerBindVersion is incremented on every reset, including unbinding.
    /// </summary>
    private static void ResetCustomerProof(LocalSession s)
    {
        s.CustomerProof = s.CustomerId is null ? null : "manual";
        s.CustomerVerificationCode = null;
        s.CustomerVerificationExpiresAt = null;
        s.CustomerVerifiedVisitDaysJson = null;
        s.CustomerBindVersion++;
    }

    /// <summary>
    /// CustomerId must be assigned before ResetCustomerProof, because the reset reads it to choose
    /// between "manual" and null.
    /// </summary>
    private async Task RecordCustomerBindAsync(LocalSession s, long? customerId, SnapshotCustomer? customer, CancellationToken ct)
    {
        s.CustomerId = customerId;
        ResetCustomerProof(s);
        await RecordCustomerAttachmentEffectsAsync(s, customerId, customer, ct);
    }

    private async Task RecordCustomerAttachmentEffectsAsync(
        LocalSession s,
        long? customerId,
        SnapshotCustomer? customer,
        CancellationToken ct)
    {
        // Only persisted sessions (Id above zero) can have payment rows. For those, every
        // non-"balance" payment whose CustomerId differs is moved to the new customer, or to null
        // when unbinding.
        if (s.Id > 0)
        {
            var unpaid = await db.Payments
                .Where(p => p.SessionId == s.Id && p.Method != "balance" && p.CustomerId != customerId)
                .ToListAsync(ct);
            foreach (var payment in unpaid) payment.CustomerId = customerId;
        }

        // The event carries the new customerId, which is null when the binding is removed.
        Enqueue(
            s.LocalUuid,
            "session.customer_attached",
            new { customerId, at = _clock.GetUtcNow().UtcDateTime });
        // The message branches on the customer snapshot, not on customerId, to choose between the
        // removed and introduced wording.
        await LogAsync(
            "session.customer_attached",
            customer is null
                ? $"Masa {await TableLabelAsync(s.TableId, ct)} hesabından (#{s.Id}) müşteri bağı kaldırıldı"
                : $"Masa {await TableLabelAsync(s.TableId, ct)} hesabına (#{s.Id}) müşteri tanıtıldı: {customer.Name}",
            ct,
            entityId: s.Id);
    }

    /// <summary>
    /// Masadaki açık oturumu boş bir masaya taşır; açık fişler de yeni masaya geçer.
    /// Dolu hedefle yer değiştirme ayrı uçtadır.
    /// </summary>
    public async Task<SessionView> MoveAsync(long id, long targetTableId, CancellationToken ct,
        string? managerPin = null, bool longOpenActorHoldsPermission = false)
    {
        var s = await RequireAsync(id, ct);
        // Only Open or Paused sessions can move. Closed or transferred sessions throw before any
        // table is read.
        if (s.Status is not (SessionState.Open or SessionState.Paused))
            throw new InvalidOperationException("Kapanmış/aktarılmış oturum taşınamaz.");
        // Moving to the current table returns the view unchanged, with no event, no log and no
        // save.
        if (targetTableId == s.TableId) return await ViewAsync(s, ct);      // no-op — aynı masa kalır

        var target = await db.Tables.FindAsync([targetTableId], ct)
            ?? throw new KeyNotFoundException($"table {targetTableId} not found");
        var targetHasOpenSession = await HasOpenSessionOnTableAsync(targetTableId, ct);
        // MoveBlockMessage yields null when the target is usable. Any non-null text, such as for a
        // target that already holds an open session, becomes the exception message.
        if (TableAvailabilityGate.MoveBlockMessage(TableAvailabilityGate.Evaluate(
                targetTableId,
                target,
                hasOpenSession: targetHasOpenSession)) is { } availabilityReason)
        {
            throw new InvalidOperationException(availabilityReason);
        }

        var now = _clock.GetUtcNow();
        OverrideResult? longOpenApprover = null;
        var longOpenPinWaived = false;
        // Long-open sessions need approval to move. A null result from
        // RequireLongOpenApprovalAsync is treated as a waived PIN, which later selects
        // "permission" instead of "password" in the log.
        if (SessionMath.IsLongOpen(s, now))
        {
            longOpenApprover = await RequireLongOpenApprovalAsync(s, now, managerPin, longOpenActorHoldsPermission, ct);
            longOpenPinWaived = longOpenApprover is null;
        }

        // The old table id is captured before TableId is overwritten, so the event and the log can
        // still name it.
        var fromTableId = s.TableId;
        await SetTableStatusAsync(fromTableId, "available", ct);   // eski masa boşalır
        s.TableId = targetTableId;
        target.Status = "occupied";
        // Only open orders follow the session to the new table. Orders in other states keep their
        // old TableId.
        var openOrders = await db.Orders.Where(o => o.SessionId == s.Id && o.Status == "open").ToListAsync(ct);
        foreach (var o in openOrders) o.TableId = targetTableId;                // fişler hâlâ aynı oturumun

        Enqueue(s.LocalUuid, "session.moved", new { fromTableId, toTableId = targetTableId, orderIds = openOrders.Select(o => o.Id).ToArray() });
        // Adds the approver's label when a PIN was checked, a waiver note when it was skipped, and
        // nothing for a session that is not long-open.
        var moveApprovalNote = longOpenApprover is not null ? " — onaylayan: " + await ov.ApproverLabelAsync(longOpenApprover, ct)
            : longOpenPinWaived ? " [onaylayan PIN'i sorulmadı — işletme ayarı]" : string.Empty;
        await LogAsync("session.transferred",
            $"Oturum (#{s.Id}) Masa {await TableLabelAsync(fromTableId, ct)} → Masa {target.Name} taşındı{moveApprovalNote}",
            ct,
            via: longOpenApprover is not null ? "password" : longOpenPinWaived ? "permission" : null,
            entityId: s.Id);
        // The table status changes, the order updates, the event and the log are all saved in this
        // single call.
        await db.SaveChangesAsync(ct);
        return await ViewAsync(s, ct);
    }

    /// <summary>
    /// Atomically swaps two fully occupied table assignments. Payments, orders, timing,
    /// customer bindings, adisyon links, and sync streams stay attached to their sessions.
    /// </summary>
    public async Task<SessionView> SwapAsync(
        long sourceId,
        long targetId,
        long expectedSourceTableId,
        long expectedTargetTableId,
        CancellationToken ct)
    {
        // Both argument guards run before the gate or transaction is taken, so invalid requests
        // fail cheaply.
        if (sourceId == targetId)
            throw new InvalidOperationException("Aynı oturum kendisiyle yer değiştiremez.");
        if (expectedSourceTableId == expectedTargetTableId)
            throw new InvalidOperationException("Yer değiştirme için iki farklı masa gereklidir.");

        // swapGate serializes swaps. A transaction is opened only on relational providers;
        // otherwise tx stays null and each commit step is skipped.
        using var _ = await swapGate.EnterAsync(ct);
        await using var tx = db.Database.IsRelational()
            ? await db.Database.BeginTransactionAsync(ct)
            : null;

        var source = await RequireAsync(sourceId, ct);
        var target = await RequireAsync(targetId, ct);
        if (source.Status is not (SessionState.Open or SessionState.Paused)
            || target.Status is not (SessionState.Open or SessionState.Paused))
        {
            throw new InvalidOperationException("Yer değiştirme için iki oturum da açık olmalıdır.");
        }

        // Makes a repeated request succeed without changes. If source sat on table 3 and target on
        // table 8, then after the first swap source is on 8 and target on 3, so a retry with the
        // same arguments lands here.
        var alreadySwapped = source.TableId == expectedTargetTableId
            && target.TableId == expectedSourceTableId;
        if (alreadySwapped)
        {
            if (tx is not null) await tx.CommitAsync(ct);
            return await ViewAsync(source, ct);
        }

        // Any layout other than the expected or the already-swapped one means the screen is stale,
        // so nothing is changed.
        var expectedLayoutIntact = source.TableId == expectedSourceTableId
            && target.TableId == expectedTargetTableId;
        if (!expectedLayoutIntact)
        {
            throw new InvalidOperationException(
                "Masa yerleşimi bu ekran açıldıktan sonra değişti. Masaları yenileyip tekrar deneyin.");
        }

        var tables = await db.Tables
            .Where(table => table.Id == expectedSourceTableId || table.Id == expectedTargetTableId)
            .ToListAsync(ct);
        // The two ids are known to differ, so a count other than 2 means at least one table row is
        // missing.
        if (tables.Count != 2)
            throw new KeyNotFoundException("Yer değiştirme masalarından biri bulunamadı.");

        // Rejects the swap if a third Open or Paused session sits on either table, since
        // exchanging only two sessions would leave that one sharing a table.
        var otherTableSessionOpen = await db.Sessions.AnyAsync(session =>
            session.Id != sourceId
            && session.Id != targetId
            && (session.Status == SessionState.Open || session.Status == SessionState.Paused)
            && (session.TableId == expectedSourceTableId || session.TableId == expectedTargetTableId), ct);
        if (otherTableSessionOpen)
            throw new InvalidOperationException("Masalardan birinde başka bir açık oturum bulundu. İşlem yapılmadı.");

        var sourceTable = tables.Single(table => table.Id == expectedSourceTableId);
        var targetTable = tables.Single(table => table.Id == expectedTargetTableId);
        // Exchanges table ids directly. Payments, timing and customer fields on the sessions are
        // not touched.
        source.TableId = expectedTargetTableId;
        target.TableId = expectedSourceTableId;
        sourceTable.Status = "occupied";
        targetTable.Status = "occupied";

        // Each open order follows its own session: source orders go to the target's former table,
        // and target orders go to the source's former table.
        var openOrders = await db.Orders
            .Where(order => (order.SessionId == sourceId || order.SessionId == targetId) && order.Status == "open")
            .ToListAsync(ct);
        foreach (var order in openOrders)
            order.TableId = order.SessionId == sourceId ? expectedTargetTableId : expectedSourceTableId;

        var swappedAt = _clock.GetUtcNow();
        // A single event is queued under the source session's uuid, carrying both uuids and both
        // original table ids.
        Enqueue(source.LocalUuid, "session.swapped", new
        {
            schema = 1,
            sourceUuid = source.LocalUuid,
            targetUuid = target.LocalUuid,
            sourceFromTableId = expectedSourceTableId,
            targetFromTableId = expectedTargetTableId,
            at = swappedAt
        });
        await LogAsync(
            "session.swapped",
            $"Masa {sourceTable.Name} (#{source.Id}) ↔ Masa {targetTable.Name} (#{target.Id}) yer değiştirildi",
            ct,
            entityId: source.Id);

        // The save runs before the commit. If saving throws, the transaction is disposed without
        // being committed.
        await db.SaveChangesAsync(ct);
        if (tx is not null) await tx.CommitAsync(ct);
        return await ViewAsync(source, ct);
    }

    /// <summary>
    /// Oturumun başlangıç saatini düzeltir; varış ve başlangıç anları birlikte kaydırılır.
    /// Tolerans aşımı veya ileri saat yönetici onayı ister; rol yetkisi, sınır içindeki
    /// geçmişe dönük düzeltmelerde onayı kaldırır.
    /// </summary>
    public async Task<SessionView> SetStartTimeAsync(
        long id,
        DateTimeOffset startedAt,
        CancellationToken ct,
        string? managerPin = null,
        bool unlimitedByRole = false)
    {
        var s = await RequireAsync(id, ct);
        if (s.Status is not (SessionState.Open or SessionState.Paused))
            throw new InvalidOperationException("Kapanmış/aktarılmış oturumun başlangıç saati değiştirilemez.");

        var toleranceMinutes = await ReadStartToleranceMinutesAsync(ct);
        var now = _clock.GetUtcNow();
        // The baseline is ArrivedAt, falling back to StartedAt when no arrival time has been
        // recorded.
        var previousArrivedAt = s.ArrivedAt ?? s.StartedAt;
        var shiftMinutes = Math.Abs((startedAt - previousArrivedAt).TotalMinutes);
        var intoFuture = startedAt > now;
        // A future start time always counts as beyond tolerance, whatever the size of the shift.
        var beyondTolerance = shiftMinutes > toleranceMinutes || intoFuture;
        var beyondRoleLimit = !SessionStartCorrection.WithinRoleApprovedShift(startedAt - previousArrivedAt);
        // A role exemption skips the PIN only for non-future shifts within the role limit. For
        // example, with a 15-minute tolerance, a 40-minute earlier shift by an unlimited role
        // needs no PIN, but a future time always needs one.
        var onlyEarlierAllowedForRole = beyondTolerance && unlimitedByRole && !intoFuture && !beyondRoleLimit;
        OverrideResult? pinApprover = null;
        if (beyondTolerance && !onlyEarlierAllowedForRole)
        {
            // The PIN is verified, self-approval is rejected, and the approver must be Ok and able
            // to elevate "session.edit_start"; otherwise the request throws.
            var verified = await ov.VerifyAsync(managerPin, ct, true);
            var approver = ov.RejectSelfApproval(verified);
            if (approver is null || !approver.Ok || !approver.CanElevate("session.edit_start"))
            {
                throw new ManagerPinRequiredException(
                    StartCorrectionPinMessage(intoFuture, beyondRoleLimit && unlimitedByRole, toleranceMinutes));
            }
            pinApprover = approver;
        }

        // StartedAt moves by the same delta as ArrivedAt and is clamped to now. For example,
        // ArrivedAt 10:00, StartedAt 10:05 and a new start of 09:30 give a delta of -30 minutes,
        // so StartedAt becomes 09:35.
        var newStartedAt = s.StartedAt + (startedAt - previousArrivedAt);
        if (newStartedAt > now) newStartedAt = now;
        // The old StartedAt is kept so the event can report both the previous and the new values.
        var globalStartedAt = s.StartedAt;
        s.ArrivedAt = startedAt;
        s.StartedAt = newStartedAt;
        Enqueue(s.LocalUuid, "session.extended", new
        {
            globalStartedAt = newStartedAt,
            arrivedAt = startedAt,
            previousGlobalStartedAt = globalStartedAt,
            previousArrivedAt
        });
        // The tolerance note and the "via" value are added only when the shift exceeded tolerance.
        // A missing PIN approver there means the role exemption applied.
        await LogAsync("session.start_edited",
            $"Masa {await TableLabelAsync(s.TableId, ct)} (#{s.Id}) başlangıç saati {previousArrivedAt.LocalDateTime:dd.MM.yyyy HH:mm} → {startedAt.LocalDateTime:dd.MM.yyyy HH:mm} değiştirildi" +
            (beyondTolerance
                ? $" (tolerans aşımı, {shiftMinutes:N0} dk — {(pinApprover is null ? "PIN'siz düzeltme yetkisi" : "yönetici onayı, onaylayan: " + await ov.ApproverLabelAsync(pinApprover, ct))})"
                : string.Empty),
            ct,
            via: beyondTolerance ? (pinApprover is null ? "permission" : "password") : null,
            entityId: s.Id);
        await db.SaveChangesAsync(ct);
        return await ViewAsync(s, ct);
    }

    /// <summary>
    /// Picks the most specific reason, checking a future time first, then the role limit, then the
    /// plain tolerance.
    /// </summary>
    private static string StartCorrectionPinMessage(bool intoFuture, bool roleLimitExceeded, int toleranceMinutes)
    {
        if (intoFuture)
            return "Başlangıç saati geleceğe alınamaz — yönetici PIN'i gerekli.";
        if (roleLimitExceeded)
        {
            return
                $"Başlangıç saati {SessionStartCorrection.RoleApprovedShiftLimit.TotalHours:N0} saatten fazla kaydırılıyor; " +
                "bu büyüklükte düzeltme yetkiden bağımsız yönetici PIN'i ister.";
        }
        return
            $"Başlangıç saati en fazla {toleranceMinutes} dakika kaydırılabilir; daha fazlası için yönetici PIN'i gerekli.";
    }

    /// <summary>
    /// Açık oturumu duraklatır — yeni mola segmenti açılır ve AutoPauseEndsAt temizlenir.
    /// Otomatik duraklatılmış oturumda ise duraklatmayı kalıcı yapar.
    /// </summary>
    public async Task<SessionView> PauseAsync(long id, CancellationToken ct)
    {
        var s = await RequireAsync(id, ct);

        // An Open session gets a new pause interval with no end, and any pending auto-resume time
        // is cleared.
        if (s.Status == SessionState.Open)
        {
            var intervals = SessionMath.ReadIntervals(s.PausedIntervalsJson);
            intervals.Add(new PauseInterval(_clock.GetUtcNow(), null));
            s.PausedIntervalsJson = SessionMath.WriteIntervals(intervals);
            s.Status = SessionState.Paused;
            Enqueue(s.LocalUuid, "session.paused", new { at = _clock.GetUtcNow() });
            s.AutoPauseEndsAt = null;
            var pauseTable = await TableLabelAsync(s.TableId, ct);
            await LogAsync("session.paused", $"Masa {pauseTable} oturumu duraklatıldı (#{s.Id})", ct, entityId: s.Id);
            await db.SaveChangesAsync(ct);
        }
        else if (s.Status == SessionState.Paused
                 && s.AutoPauseEndsAt is not null)
        {
            s.AutoPauseEndsAt = null;
            // Purposeful pause beats the timer: the open interval is no longer auto-resumed.
            var pauseTable = await TableLabelAsync(s.TableId, ct);
            await LogAsync(
                "session.paused",
                $"Masa {pauseTable} süresi doldu — kasiyer duraklatmayı kalıcı yaptı (#{s.Id})",
                ct, entityId: s.Id);
            await db.SaveChangesAsync(ct);
        }

        return await ViewAsync(s, ct);
    }

    /// <summary>
    /// Planlı süresi dolan açık oturumu, masada kilitlenebilir cihaz varsa otomatik duraklatır,
    /// istasyona kilit komutu gönderir ve tolerans sonunda devam ettirilmek üzere işaretler.
    /// </summary>
    public async Task<SessionView> AutoPauseExpiredAsync(long id, int toleranceMinutes = 1, CancellationToken ct = default)
    {
        var s = await RequireAsync(id, ct);
        var now = _clock.GetUtcNow();
        // Pauses only when the plan has run out. RemainingSeconds must match <= 0, so a null
        // result never pauses. The AutoPausedPlannedMinutes guard allows one auto-pause per plan
        // value, so changing PlannedMinutes re-arms it.
        if (s.Status == SessionState.Open
            && s.PlannedMinutes is { } planned
            && s.AutoPausedPlannedMinutes != planned   // bu planda zaten otomatik duraklatıldıysa atla
            && SessionMath.RemainingSeconds(s, now) is <= 0)
        {
            // A table with no lockable device is never auto-paused, and nothing is saved.
            if (!await IsLockableAsync(s.TableId, ct))
                return await ViewAsync(s, ct);

            // Clamps the tolerance to between 1 and 10 minutes, so 0 becomes 1 and 30 becomes 10.
            toleranceMinutes = Math.Clamp(toleranceMinutes, 1, 10);
            var intervals = SessionMath.ReadIntervals(s.PausedIntervalsJson);
            intervals.Add(new PauseInterval(now, null));
            s.PausedIntervalsJson = SessionMath.WriteIntervals(intervals);
            s.Status = SessionState.Paused;
            // AutoPauseEndsAt marks when AutoResumeExpiredAsync may reopen the session.
            s.AutoPauseEndsAt = now.AddMinutes(toleranceMinutes);
            s.AutoPausedPlannedMinutes = planned;
            OutboxWriter.Enqueue(db, s.LocalUuid, "session.paused", new { at = now });
            // The lock command carries the clamped tolerance, matching the AutoPauseEndsAt value
            // just stored.
            await AgentService.EnqueueForStationAsync(db, s.TableId, "lock",
                new { reason = "time_expired", toleranceMinutes }, ct);
            var expiredTable = await TableLabelAsync(s.TableId, ct);
            await LogSystemAsync("session.paused", $"Masa {expiredTable} süresi doldu — otomatik duraklatıldı (#{s.Id}, {toleranceMinutes} dk tolerans)", ct, s.Id);
            await db.SaveChangesAsync(ct);
        }
        return await ViewAsync(s, ct);
    }

    /// <summary>
    /// A table counts as lockable when any agent device has a StationId equal to the table id.
    /// </summary>
    public Task<bool> IsLockableAsync(long tableId, CancellationToken ct) =>
        db.AgentDevices.AnyAsync(a => a.StationId == tableId, ct);

    /// <summary>Tolerans süresi dolmuş duraklatılmış oturumu otomatik devam ettirir.</summary>
    public async Task<SessionView> AutoResumeExpiredAsync(long id, CancellationToken ct = default)
    {
        var s = await RequireAsync(id, ct);
        var now = _clock.GetUtcNow();
        // Acts only on timer-driven pauses. A pause made permanent by PauseAsync has a null
        // AutoPauseEndsAt and stays paused.
        if (s.Status == SessionState.Paused
            && s.AutoPauseEndsAt is not null)
        {
            var intervals = SessionMath.ReadIntervals(s.PausedIntervalsJson);
            // Closes the last open interval at now. If no open interval exists, the session is
            // still reopened with its intervals unchanged.
            var lastOpen = intervals.FindLastIndex(i => i.End is null);
            if (lastOpen >= 0)
                intervals[lastOpen] = intervals[lastOpen] with { End = now };
            s.PausedIntervalsJson = SessionMath.WriteIntervals(intervals);
            s.Status = SessionState.Open;
            s.AutoPauseEndsAt = null;
            OutboxWriter.Enqueue(db, s.LocalUuid, "session.resumed", new { at = now });
            // Sends the unlock command to the station, paired with the lock sent during
            // auto-pause.
            await AgentService.EnqueueForStationAsync(db, s.TableId, "unlock",
                new { restart = 0, restored = true }, ct);
            var resumeTable = await TableLabelAsync(s.TableId, ct);
            await LogSystemAsync("session.resumed", $"Masa {resumeTable} tolerans süresi doldu — otomatik devam ettirildi (#{s.Id})", ct, s.Id);
            await db.SaveChangesAsync(ct);
        }

        return await ViewAsync(s, ct);
    }
}
