/*
 * Cancels sessions and applies commands that come in from the panel: close, pause, mid-session
 * collection, time-limit change and tariff change. It also takes a payment collected locally at
 * the till. Each public method loads the session with RequireAsync and checks its status first.
 * Methods that write directly then change the tracked orders, payments, pause intervals, table,
 * reservation and kitchen items, queue outbox events, write an audit log, and commit with a single
 * SaveChangesAsync at the end. Panel commands mostly answer a state mismatch with Already or
 * NotOpen instead of throwing, so a repeated queue delivery changes nothing. Payment paths store
 * an idempotency key on the payment so the same collection is written only once.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

public sealed partial class SessionService
{
    /// <summary>
    /// Yanlış açılmış oturumu iptal eder. İptal yetkisi veya iptal yetkili yönetici PIN'i ve
    /// zorunlu gerekçe gerekir. Açık adisyonların stoğu geri yüklenir ve adisyonlar iptal edilir;
    /// masa serbest kalır, mutfak kuyruğu temizlenir, canlı QR oturumu kapanır, istasyon kilitlenir.
    /// İptal kaydı ve denetim izi yazılır.
    /// </summary>
    public async Task<SessionView> CancelAsync(long id, string reason, string managerPin, CancellationToken ct, bool rolePermit = false)
    {
        var s = await RequireAsync(id, ct);
        // A session that is already closed or cancelled is returned as it stands, so a repeated
        // cancel does no harm and does not ask for a PIN again.
        if (s.Status is not (SessionState.Open or SessionState.Paused))
            return await ViewAsync(s, ct);
        // The reason is checked before authorization, so a blank reason fails before any PIN
        // check.
        if (string.IsNullOrWhiteSpace(reason))
            throw new InvalidOperationException("İptal gerekçesi zorunlu.");
        // The approver can come back null, which is why it is read with ?. below; via is passed on
        // to the audit log.
        var (approver, _, via) = await AuthorizeReversalAsync(rolePermit, managerPin, "session.cancel",
            "Oturum iptali için iptal yetkisi veya iptal yetkili yönetici PIN'i gerekli.", ct);
        // Açık adisyonların içindeki ürüne bağlı stok geri yüklenir.
        var orders = await db.Orders.Include(o => o.Items)
            .Where(o => o.SessionId == s.Id && o.Status == "open").ToListAsync(ct);
        // For each open order, stock goes back first, then the order is marked cancelled, queued
        // as finalized, and logged as its own removed-order entry.
        foreach (var o in orders)
        {
            await StockService.ReturnForOrderItemsAsync(db, o.Items, ct, actor);
            o.Status = "cancelled";
            Enqueue(o.LocalUuid, "order.updated", new { o.Total, Status = "cancelled", Finalized = true });
            // Oturum iptali, içindeki açık adisyonları da siliyor — her biri ayrı bir
            // silinen-adisyon kaydı.
            var orderTable = await TableLabelAsync(s.TableId, ct);
            await LogAsync("order.removed", $"Masa {orderTable} adisyonu (#{o.Id}) oturum iptaliyle silindi",
                ct, o.Total, null, o.Id, "order");
        }
        // EndedAt must be set here, because the QR inbox close and the reversal record below both
        // read s.EndedAt!.Value.
        s.Status = SessionState.Cancelled;
        s.EndedAt = _clock.GetUtcNow();
        await SetTableStatusAsync(s.TableId, "available", ct);
        // The second argument is true here and false in CloseFromPanelAsync, so the reservation
        // helper can tell a cancel from a normal close.
        await CloseSeatedReservationAsync(s.Id, true, ct);
        // İptal, oturumdaki mutfak kalemlerini ekrandan kaldırır.
        await CloseOpenKitchenItemsAsync(s.Id, "cancelled", ct);
        // Oturum iptali canlı QR "Açık" oturumu da kapatır (aksi halde telefondaki eski
        // token/oturum iptali sonrası yeniden oturum açabilirdi).
        await CustomerInboxService.CloseForSessionAsync(db, s.LocalUuid, s.EndedAt!.Value, ct);
        // The table's station gets a lock command whose reason says the session was cancelled.
        await AgentService.EnqueueForStationAsync(db, s.TableId, "lock", new { reason = "session_cancelled" }, ct);
        Enqueue(s.LocalUuid, "session.cancelled", new { Reason = reason.Trim(), AuthorizedBy = approver?.UserId, Ended = s.EndedAt });
        // The reversal row keeps the trimmed reason, the approver and the shift the session came
        // from, stamped with the same end time.
        db.Reversals.Add(new LocalReversal
        {
            SessionId = s.Id, Reason = reason.Trim(), AuthBy = approver?.UserId,
            OriginShiftId = await OriginShiftIdAsync(s.Id, ct), CreatedAt = s.EndedAt!.Value
        });
        var iptalTable = await TableLabelAsync(s.TableId, ct);
        await LogAsync("session.cancelled", $"Masa {iptalTable} hesabı iptal edildi (#{s.Id}) — gerekçe: {reason.Trim()}",
            ct, null, via, s.Id, "session");
        // Nothing above is saved until this call, so a failure earlier in the method leaves no
        // partial cancel in the database.
        await db.SaveChangesAsync(ct);
        return await ViewAsync(s, ct);
    }

    /// <summary>Panelden kapatma: açık adisyonlar ödendi sayılır, tahsilatlar yazılır, masa boşalır. Ek: indirim.</summary>
    public async Task<PanelCommandResult> CloseFromPanelAsync(long id, PanelClosure closure, CancellationToken ct)
    {
        var s = await RequireAsync(id, ct);
        // A second close delivery returns Already; a cancelled session returns NotOpen.
        if (s.Status == SessionState.Closed) return PanelCommandResult.Already;
        if (s.Status is not (SessionState.Open or SessionState.Paused)) return PanelCommandResult.NotOpen;
        var now = _clock.GetUtcNow();
        // The panel's end time is used only if it is not in the future, and it is never earlier
        // than the start. Example: start 10:00, now 12:00; a requested 12:30 becomes 12:00, and
        // 09:30 becomes 10:00.
        var endedAt = closure.EndedAt is { } e && e <= now ? e : now;
        if (endedAt < s.StartedAt) endedAt = s.StartedAt;
        // A blank method falls back to "cash", and that value goes into each order-finalized event
        // and the log note.
        var paymentMethod = string.IsNullOrWhiteSpace(closure.PaymentMethod) ? "cash" : closure.PaymentMethod;

        var orders = await db.Orders.Include(o => o.Items)
            .Where(o => o.SessionId == s.Id && o.Status == "open").ToListAsync(ct);
        // Orders are settled as paid with no stock change, unlike the cancel path, which returns
        // stock.
        foreach (var o in orders)
        {
            o.Status = "paid";
            Enqueue(o.LocalUuid, "order.updated", new { o.Total, Status = "paid", Finalized = true, Closed = true });
            OutboxWriter.EnqueueOrderFinalized(db, o, s.LocalUuid, paymentMethod, actor);
        }

        // Duraklatılmış oturumda açık kalan duraklatma aralığı kapanış anında kapatılır
        // (negatif süre yasak).
        if (s.Status == SessionState.Paused)
        {
            var intervals = SessionMath.ReadIntervals(s.PausedIntervalsJson);
            // Only the last interval with no End is closed. If none is open, the list is written
            // back unchanged.
            var open = intervals.FindLastIndex(i => i.End is null);
            if (open >= 0)
            {
                // The stop time is clamped to the interval start. Example: a pause opened at 11:50
                // and a panel end time of 11:40 give a zero-length interval, not a negative one.
                var stop = endedAt < intervals[open].Start ? intervals[open].Start : endedAt;
                intervals[open] = intervals[open] with { End = stop };
            }
            s.PausedIntervalsJson = SessionMath.WriteIntervals(intervals);
        }

        // The total is the panel's session, order and transferred amounts added, then rounded half
        // away from zero: 100 + 20.005 + 0 gives 120.01.
        var total = Math.Round(closure.SessionAmount + closure.OrderAmount + closure.TransferredAmount, 2, MidpointRounding.AwayFromZero);
        // A negative discount becomes 0, and the discount reason is set only when the discount is
        // above zero.
        var discount = Math.Round(Math.Max(0m, closure.DiscountAmount), 2, MidpointRounding.AwayFromZero);
        s.EndedAt = endedAt;
        s.Status = SessionState.Closed;
        s.AutoPauseEndsAt = null;
        s.TotalAmount = total;
        // Negatif indirim yazılmaz.
        s.DiscountAmount = discount;
        s.DiscountReason = discount > 0m ? "Panelden kapatıldı" : null;
        s.DiscountAuthorizedBy = null;
        // İkram: ücretsiz kapanışta panelin toplam tutarı ikram tutarı olarak yazılır.
        s.IsFree = closure.IsFree;
        s.FreeReason = closure.IsFree ? closure.FreeReason : null;
        // The complimentary amount comes from the panel's TotalAmount, not from the total computed
        // above.
        s.FreeAmount = closure.IsFree ? Math.Round(Math.Max(0m, closure.TotalAmount), 2, MidpointRounding.AwayFromZero) : 0m;
        // Tahsilatın tutarı panelin hesaplamasıdır; Edge onu yeniden türetmez.
        // İkramda tahsil edilen tutar 0 yazılır.
        s.PaidAmount = closure.IsFree ? 0m : Math.Round(Math.Max(0m, closure.PaidAmount), 2, MidpointRounding.AwayFromZero);

        // Zero and negative collections are skipped. Each written payment carries the whole
        // session discount on its DiscountAmount.
        foreach (var pay in closure.Collections.Where(c => c.Amount > 0m))
        {
            var payment = new LocalPayment
            {
                SessionId = s.Id, CustomerId = s.CustomerId,
                Amount = Math.Round(pay.Amount, 2, MidpointRounding.AwayFromZero), DiscountAmount = discount, Method = pay.Method,
                Type = "final", Note = "Panelden kapatıldı", TakenAt = endedAt,
                SyncStatus = SyncStatus.Pending
            };
            db.Payments.Add(payment);
            // Only cash, card and transfer go through PaymentRouter; any other method is just
            // recorded as a payment row.
            if (pay.Method is "cash" or "card" or "transfer")
                await PaymentRouter.SettleAsync(db, payment, pay.Method, s.CustomerId, s.Id, null, ct, actor);
        }

        await SetTableStatusAsync(s.TableId, "available", ct);
        await CloseSeatedReservationAsync(s.Id, false, ct);
        // Oturum panelden kapanınca da kart Bugün/Dün filtresinden düşer.
        await CloseOpenKitchenItemsAsync(s.Id, "served", ct);
        await AgentService.EnqueueForStationAsync(db, s.TableId, "lock", new { reason = "session_closed" }, ct);
        await CustomerInboxService.CloseForSessionAsync(db, s.LocalUuid, endedAt, ct);

        // Panelden kapatma da oturum-kapanış kaydı bırakır.
        var masa = await TableLabelAsync(s.TableId, ct);
        // The closer's name is appended only when the panel sent one.
        var closedBy = string.IsNullOrWhiteSpace(closure.ClosedByName) ? string.Empty : " — kapatan: " + closure.ClosedByName;
        var note = s.IsFree
            ? $"Masa {masa} hesabı panelden ücretsiz kapatıldı (#{s.Id}) — ₺{s.FreeAmount:N2} ikram edildi{closedBy}"
            : $"Masa {masa} hesabı panelden kapatıldı (#{s.Id}) — ₺{s.PaidAmount:N2} tahsil edildi ({paymentMethod})"
              + (discount > 0m ? $", ₺{discount:N2} indirim" : string.Empty) + closedBy;
        // The logged amount is the complimentary amount for a free close and the collected amount
        // otherwise.
        await LogAsync("session.closed", note, ct, s.IsFree ? s.FreeAmount : s.PaidAmount,
            null, s.Id, "session");

        await db.SaveChangesAsync(ct);
        return PanelCommandResult.Applied;
    }

    /// <summary>Panel duraklat. Süresi dolup otomatik duraklamış oturumda duraklatma
    /// kalıcı yapılır. Yalnız duraklatıcı STATE geçişinde uygulanır; zaten duraklıysa ilk
    /// sinyalin anı korunur.</summary>
    public async Task<PanelCommandResult> PauseFromPanelAsync(long id, DateTimeOffset? pausedAt, CancellationToken ct)
    {
        var s = await RequireAsync(id, ct);
        // An auto-pause from an expired time limit is made permanent by clearing AutoPauseEndsAt.
        // No new interval is added, since one is already open.
        if (s.Status == SessionState.Paused && s.AutoPauseEndsAt is not null)
        {
            s.AutoPauseEndsAt = null;
            var label = await TableLabelAsync(s.TableId, ct);
            await LogAsync("session.paused", $"Masa {label} süresi doldu — panel duraklatmayı kalıcı yaptı (#{s.Id})",
                ct, null, null, s.Id, "session");
            await db.SaveChangesAsync(ct);
            return PanelCommandResult.Applied;
        }
        // A manual pause already in place returns Already, so the first pause moment is kept.
        if (s.Status == SessionState.Paused) return PanelCommandResult.Already;
        if (s.Status != SessionState.Open) return PanelCommandResult.NotOpen;
        // The requested moment is clamped by PanelMoment to lie between the session start and now.
        var at = PanelMoment(s, pausedAt);
        var intervals = SessionMath.ReadIntervals(s.PausedIntervalsJson);
        // The interval stays open with a null End until it is closed later, for example by
        // CloseFromPanelAsync.
        intervals.Add(new PauseInterval(at, null));
        s.PausedIntervalsJson = SessionMath.WriteIntervals(intervals);
        s.Status = SessionState.Paused;
        s.AutoPauseEndsAt = null;
        var table = await TableLabelAsync(s.TableId, ct);
        await LogAsync("session.paused", $"Masa {table} oturumu panelden duraklatıldı (#{s.Id})",
            ct, null, null, s.Id, "session");
        await db.SaveChangesAsync(ct);
        return PanelCommandResult.Applied;
    }

    /// <summary>Panel ara tahsilatı: oturuma bağlı.
    /// Kuyruktan mükerrer girerse anahtar ile tek kez işlenir.</summary>
    public async Task<PanelCommandResult> CollectFromPanelAsync(long id, PanelPayment panelPayment, CancellationToken ct)
    {
        // The key is built from the cloud payment id and checked before the session is loaded, so
        // a duplicate still returns Already after the session has closed.
        var key = $"panel-payment:{panelPayment.CloudPaymentId}";
        if (await db.Payments.AnyAsync(p => p.IdempotencyKey == key, ct)) return PanelCommandResult.Already;
        var s = await RequireAsync(id, ct);
        if (s.Status is not (SessionState.Open or SessionState.Paused)) return PanelCommandResult.NotOpen;
        var amount = Math.Round(panelPayment.Amount, 2, MidpointRounding.AwayFromZero);
        var payment = new LocalPayment
        {
            SessionId = s.Id, CustomerId = s.CustomerId, Amount = amount,
            Method = panelPayment.Method, Type = panelPayment.Type == "advance" ? "advance" : "partial",
            Note = string.IsNullOrWhiteSpace(panelPayment.Note) ? "Panelde alındı" : panelPayment.Note,
            TakenAt = PanelMoment(s, panelPayment.PaidAt), IdempotencyKey = key, SyncStatus = SyncStatus.Pending
        };
        db.Payments.Add(payment);
        // PaidAmount adds up the rounded amount: 100.00 already paid plus 25.505 gives 125.51.
        s.PaidAmount = Math.Round(s.PaidAmount + amount, 2, MidpointRounding.AwayFromZero);
        // Only cash, card and transfer are settled through PaymentRouter; other methods are only
        // recorded.
        if (panelPayment.Method is "cash" or "card" or "transfer")
            await PaymentRouter.SettleAsync(db, payment, panelPayment.Method, s.CustomerId, s.Id, null, ct, actor);
        var label = await TableLabelAsync(s.TableId, ct);
        await LogAsync("session.payment", $"Masa {label}: panelde ₺{amount:N2} ara tahsilat alındı ({panelPayment.Method}) (#{s.Id})",
            ct, amount, null, s.Id, "session");
        await db.SaveChangesAsync(ct);
        return PanelCommandResult.Applied;
    }

    /// <summary>Panelden süre değişikliği — belirle, uzat, kaldır.</summary>
    public async Task<PanelCommandResult> ChangeTimeLimitFromPanelAsync(long id, string action, int? minutes, CancellationToken ct)
    {
        var before = await RequireAsync(id, ct);
        // Status is checked here, before the switch, so a closed session answers NotOpen even for
        // an unreadable action.
        if (before.Status is not (SessionState.Open or SessionState.Paused)) return PanelCommandResult.NotOpen;
        switch (action)
        {
            case "unlimited": await SetTimeLimitAsync(id, new TimeLimitChange(null, null, true, null, null, null, null, null), ct, true); break;
            // "set" or "extend" with null, zero or negative minutes falls through to the default
            // case and throws.
            case "set" when minutes is > 0: await SetTimeLimitAsync(id, new TimeLimitChange(minutes, null, false, null, null, null, null, null), ct, true); break;
            case "extend" when minutes is > 0: await AddTimeAsync(id, minutes.Value, ct); break;
            default: throw new InvalidOperationException("Süre isteği okunamadı.");
        }
        return PanelCommandResult.Applied;
    }

    /// <summary>Panel tarife girdisi PC'deki tek tarife değiştirme yoluna gider.</summary>
    public async Task<PanelCommandResult> ChangeTariffFromPanelAsync(long id, long tariffId, CancellationToken ct)
    {
        var before = await RequireAsync(id, ct);
        if (before.Status is not (SessionState.Open or SessionState.Paused)) return PanelCommandResult.NotOpen;
        // Asking for the tariff the session already has changes nothing and returns Already.
        if (before.TariffId == tariffId) return PanelCommandResult.Already;
        // The final false is passed to the shared tariff change helper.
        await ChangeTariffAsync(id, tariffId, ct, false);
        return PanelCommandResult.Applied;
    }

    /// <summary>
    /// The same clamp as the close end time: a future or missing moment becomes now, and anything
    /// before the start becomes the start.
    /// </summary>
    private DateTimeOffset PanelMoment(LocalSession s, DateTimeOffset? requested)
    {
        var now = _clock.GetUtcNow();
        var moment = requested is { } at && at <= now ? at : now;
        return moment < s.StartedAt ? s.StartedAt : moment;
    }

    /// <summary>Geri alım anahtarlarından ({prefix}{anahtar}) önek atılmış anahtar kümesini çıkarır.</summary>
    private static HashSet<string> AlreadyReopenReversed(IEnumerable<string> idempotencyKeys)
        => idempotencyKeys.Where(key => key is not null && key.StartsWith(ReopenLinkPrefix, StringComparison.Ordinal))
            .Select(key => key[ReopenLinkPrefix.Length..])
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>Açık oturumdan ara tahsilat/avans alır. Anahtar verilirse aynı tahsilat tek kez yazılır.</summary>
    public async Task<SessionView> CollectPaymentAsync(long id, decimal amount, string method, string type, string note,
        long? customerId, CancellationToken ct, string? idempotencyKey = null)
    {
        // The method is validated before the session is even loaded.
        EnsureCanonicalPaymentMethod(method);
        var s = await RequireAsync(id, ct);
        // A blank key turns into null, which turns off the duplicate check and the recovery in the
        // catch below.
        var key = string.IsNullOrWhiteSpace(idempotencyKey) ? null : idempotencyKey.Trim();
        // A repeated key returns the current view even if the session has closed since then.
        if (key != null && await db.Payments.AnyAsync(p => p.IdempotencyKey == key, ct))
            return await ViewAsync(s, ct);
        if (s.Status is not (SessionState.Open or SessionState.Paused))
            throw new InvalidOperationException("Yalnız açık oturumdan ara tahsilat alınabilir.");
        if (string.IsNullOrWhiteSpace(method))
            throw new InvalidOperationException("Ödeme yöntemi gerekli.");
        amount = Math.Round(amount, 2, MidpointRounding.AwayFromZero);
        // The check runs after rounding: 0.004 rounds to 0.00 and is rejected, while 0.005 rounds
        // to 0.01 and is accepted.
        if (amount < 0.01m)
            throw new InvalidOperationException("Tutar en az ₺0,01 olmalı.");
        var paymentType = type == "advance" ? "advance" : "partial";
        // Without an explicit customer, the session's customer pays. A balance payment needs one
        // of the two.
        var payer = customerId ?? s.CustomerId;
        if (method == "balance" && payer is null)
            throw new InvalidOperationException("Bakiye ödemesi için müşteri gerekli.");
        var payment = new LocalPayment
        {
            SessionId = s.Id, CustomerId = payer, Amount = amount,
            Method = method, Type = paymentType, Note = note,
            TakenAt = _clock.GetUtcNow(), IdempotencyKey = key
        };
        db.Payments.Add(payment);
        s.PaidAmount = Math.Round(s.PaidAmount + amount, 2, MidpointRounding.AwayFromZero);
        // Unlike the panel paths, this path queues a session-payment outbox event and settles
        // every method.
        OutboxWriter.EnqueueSessionPayment(db, payment, s.LocalUuid, paymentType, actor);
        await PaymentRouter.SettleAsync(db, payment, method, payer, s.Id, null, ct, actor);
        try
        {
            // A unique key clash from a write running at the same time shows up here as a
            // DbUpdateException.
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException) when (key != null)
        {
            // Aynı anahtarla eşzamanlı yazılmış tahsilat: mevcut kaydın görünümü döner.
            db.ChangeTracker.Clear();
            // If no stored payment has the key, the failure had some other cause, so it is
            // rethrown.
            if (!await db.Payments.AnyAsync(p => p.IdempotencyKey == key, ct))
                throw;
            // The session is reloaded so the view shows the payment the other writer saved.
            var current = await RequireAsync(id, ct);
            return await ViewAsync(current, ct);
        }
        return await ViewAsync(s, ct);
    }
}
