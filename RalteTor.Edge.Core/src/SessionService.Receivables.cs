/*
 * Manages customer debt: it records manual receivables, collects payments against manual and
 * session receivables, and deletes, clears or waives debt. Each mutating method stages its row
 * changes, an outbox event keyed by the row's LocalUuid and the event name, and a log entry on the
 * shared db context, then calls SaveChangesAsync once. Bulk collection spreads one amount across a
 * customer's open receivables by calling the per-receivable collectors. It gives each of them a
 * key derived from its own, so a retried request can find the earlier payments and continue from
 * where it stopped. Manual receivable views are rebuilt from stored rows and their payments after
 * each change.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

public sealed partial class SessionService
{
    /// <summary>
    /// Pays off a customer's open receivables in order of ClosedAt, then SessionId, then
    /// ReceivableId, until the amount is used up. It requires an idempotency key, a method of cash,
    /// card or balance, and an amount of at least 0.01 after rounding. Each receivable is paid
    /// through its own collector, which saves separately.
    /// </summary>
    public async Task<CustomerCollectionResult> CollectCustomerReceivablesAsync(
        long customerId,
        decimal amount,
        string method,
        string? note,
        string? idempotencyKey,
        CancellationToken ct)
    {
        // A null key throws here; a key of only whitespace becomes empty after Trim and throws
        // just below.
        var key = idempotencyKey?.Trim() ?? throw new InvalidOperationException("Tahsilat işlem anahtarı gerekli.");
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new InvalidOperationException("Tahsilat işlem anahtarı gerekli.");
        }

        // The method is matched case-insensitively after trimming, so " Cash" is accepted. A null
        // method yields null, which is not in the allowed set, so it is rejected.
        var normalizedMethod = method?.Trim().ToLowerInvariant();
        if (normalizedMethod is not ("cash" or "card" or "balance"))
        {
            throw new InvalidOperationException("Ödeme yöntemi nakit, kart veya bakiye olmalı.");
        }

        // Rounding happens before the minimum check, so 0.004 becomes 0.00 and is rejected, while
        // 10.005 becomes 10.01.
        amount = decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
        if (amount < 0.01m)
        {
            throw new InvalidOperationException("Tutar en az ₺0,01 olmalı.");
        }

        // A missing customer does not stop a cash or card collection; only the name falls back to
        // a placeholder. The balance method does require the customer.
        var customer = await db.Customers.FindAsync([customerId], ct);
        var customerName = customer?.Name ?? $"Silinmiş müşteri (#{customerId})";

        // The trailing '#' keeps one key's child payments apart from those of a longer key. For
        // example, the prefix "K#" does not match child keys that start with "K1#".
        var prefix = $"{key}#";
        var existingPayments = await db.Payments.AsNoTracking()
            .Where(payment => payment.IdempotencyKey != null && payment.IdempotencyKey.StartsWith(prefix))
            .ToListAsync(ct);
        // Sums every payment already stored under this key's children. This lets a retry tell how
        // much of the requested amount was collected before.
        var replayedCollected = decimal.Round(existingPayments.Sum(payment => payment.Amount), 2, MidpointRounding.AwayFromZero);
        // A repeated request whose earlier payments already cover the amount returns what was
        // collected under this key, with the open debt as it stands now. It reports zero settled
        // debts and no allocations, because the earlier allocations are not rebuilt. A repeated
        // request that stopped part way continues with the part not yet collected.
        if (existingPayments.Count > 0 && replayedCollected >= amount)
        {
            var replayedDebt = await OpenDebtAsync(customerId, ct);
            return new CustomerCollectionResult(
                customerId,
                customerName,
                amount,
                replayedCollected,
                0,
                replayedDebt,
                Array.Empty<ReceivableAllocationView>());
        }

        // The sort makes the allocation order the same on every call, so a retry reaches the same
        // receivables and builds the same child keys.
        var receivables = await ListReceivablesAsync(null, customerId, ct);
        var rows = receivables
            .OrderBy(row => row.ClosedAt)
            .ThenBy(row => row.SessionId)
            .ThenBy(row => row.ReceivableId)
            .ToList();

        if (rows.Count == 0)
        {
            throw new InvalidOperationException("Bu müşterinin açık borcu yok.");
        }

        var totalOpen = decimal.Round(rows.Sum(row => row.RemainingAmount), 2, MidpointRounding.AwayFromZero);
        // Only the part not yet collected must fit in the open debt. Example: an amount of 100
        // with 40 already collected and 70 open checks 60 against 70, which passes.
        if (amount - replayedCollected > totalOpen)
        {
            throw new InvalidOperationException($"Tahsilat toplam borç ₺{totalOpen:N2} tutarını aşamaz.");
        }

        // The balance is checked once against the whole uncollected part before any payment is
        // made. The manual collector checks it again for each receivable it pays.
        if (normalizedMethod == "balance")
        {
            var snap = customer ?? throw new InvalidOperationException("Müşteri bulunamadı.");
            if (snap.Balance < amount - replayedCollected)
            {
                throw new InvalidOperationException("Yetersiz bakiye.");
            }
        }

        var allocations = new List<ReceivableAllocationView>();
        var settledCount = 0;
        var left = amount - replayedCollected;

        foreach (var row in rows)
        {
            if (left <= 0)
            {
                break;
            }

            // Takes as much of each receivable as is left, up to its remaining amount. Rows with
            // nothing remaining are skipped.
            var apply = Math.Min(left, row.RemainingAmount);
            if (apply <= 0)
            {
                continue;
            }

            ReceivableView updated;
            // Kind "manual" is compared ordinally. Manual rows get the child key
            // prefix+"manual-{id}", and other rows get prefix+"session-{sessionId}". When a manual
            // child key was already used, the manual collector returns the stored view instead of
            // paying again.
            if (string.Equals(row.Kind, "manual", StringComparison.Ordinal))
            {
                updated = await CollectManualReceivableAsync(
                    row.ReceivableId,
                    apply,
                    normalizedMethod,
                    note,
                    $"{prefix}manual-{row.ReceivableId}",
                    ct);
            }
            else
            {
                updated = await CollectReceivableAsync(row.SessionId, apply, normalizedMethod, note, $"{prefix}session-{row.SessionId}", ct);
            }

            // Rounding after each step keeps left at two decimals, so the left <= 0 check at the
            // top of the loop ends the loop cleanly.
            left = decimal.Round(left - apply, 2, MidpointRounding.AwayFromZero);
            // A receivable counts as settled only when the view returned after payment shows
            // nothing remaining.
            if (updated.RemainingAmount <= 0)
            {
                settledCount++;
            }

            allocations.Add(new ReceivableAllocationView(
                updated.Kind,
                updated.SessionId,
                updated.ReceivableId,
                updated.TableName,
                apply,
                updated.RemainingAmount));
        }

        // left started at the uncollected part, so the result includes the earlier collected
        // amount. Example: amount 100, 40 collected before, left 0 at the end gives collected 100.
        var collected = decimal.Round(amount - left, 2, MidpointRounding.AwayFromZero);
        // Open debt is read again after the payments so that it reflects the saved state.
        var remainingDebt = await OpenDebtAsync(customerId, ct);

        return new CustomerCollectionResult(customerId, customerName, amount, collected, settledCount, remainingDebt, allocations);
    }

    /// <summary>
    /// Totals the remaining amounts of every receivable that ListReceivablesAsync returns for the
    /// customer, rounded to two decimals.
    /// </summary>
    private async Task<decimal> OpenDebtAsync(long customerId, CancellationToken ct)
    {
        var receivables = await ListReceivablesAsync(null, customerId, ct);
        return decimal.Round(receivables.Sum(row => row.RemainingAmount), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Builds views of manual receivables, for one customer or for all when customerId is null,
    /// newest first. Session id 0 and Kind "manual" mark these views as manual. The paid amount is
    /// the sum of payments linked through ReceivableId.
    /// </summary>
    private async Task<List<ReceivableView>> ManualReceivableViewsAsync(long? customerId, CancellationToken ct)
    {
        var query = db.Receivables.AsNoTracking();
        if (customerId is { } cid)
        {
            query = query.Where(row => row.CustomerId == cid);
        }

        var receivables = await query.ToListAsync(ct);
        // An empty result returns early and skips the payment and customer queries.
        if (receivables.Count == 0)
        {
            return new List<ReceivableView>();
        }

        // The ids are cast to long? so that Contains matches the type of the payment's
        // ReceivableId in the query.
        var ids = receivables.Select(row => (long?)row.Id).ToList();
        var payments = await db.Payments.AsNoTracking()
            .Where(payment => ids.Contains(payment.ReceivableId))
            .ToListAsync(ct);
        // Customer names are looked up in one query. Receivables whose customer is gone get the
        // deleted-customer label.
        var customers = await db.Customers.AsNoTracking()
            .Where(customer => receivables.Select(row => row.CustomerId).Contains(customer.Id))
            .ToDictionaryAsync(customer => customer.Id, customer => customer.Name, ct);

        return receivables
            .OrderByDescending(row => row.CreatedAt)
            .Select(row =>
            {
                // The amount and the remaining amount are both kept at zero or above. Example: an
                // amount of 50 with 60 paid shows a remaining amount of 0, not -10.
                var amount = Math.Max(0m, decimal.Round(row.Amount, 2, MidpointRounding.AwayFromZero));
                var paid = decimal.Round(payments.Where(p => p.ReceivableId == row.Id).Sum(p => p.Amount), 2, MidpointRounding.AwayFromZero);
                return new ReceivableView(
                    0,
                    row.LocalUuid,
                    row.CustomerId,
                    customers.TryGetValue(row.CustomerId, out var name) ? name : $"Silinmiş müşteri (#{row.CustomerId})",
                    string.IsNullOrWhiteSpace(row.Note) ? "Cari hesap" : row.Note!,
                    row.CreatedAt,
                    amount,
                    paid,
                    Math.Max(0m, decimal.Round(amount - paid, 2, MidpointRounding.AwayFromZero)),
                    "manual",
                    row.Id,
                    row.Note);
            })
            .ToList();
    }

    /// <summary>
    /// Creates a manual receivable for an existing customer. When rolePermit is false, it needs a
    /// verified approver that can elevate "wallet.adjust".
    /// </summary>
    public async Task<ReceivableView> CreateReceivableAsync(
        long customerId,
        decimal amount,
        string? note,
        string? managerPin,
        CancellationToken ct,
        bool rolePermit = false)
    {
        OverrideResult? approver = null;
        // A PIN that is given must verify, even when rolePermit is true. The approver then passes
        // through WithoutSelfApproval before the permission check.
        if (!string.IsNullOrWhiteSpace(managerPin))
        {
            approver = await ov.VerifyAsync(managerPin, ct, true);
            if (!approver.Ok)
            {
                throw new InvalidOperationException("Yönetici onayı geçersiz.");
            }

            approver = ov.WithoutSelfApproval(approver, !rolePermit);
        }

        if (!rolePermit)
        {
            // A blank PIN leaves approver null, so without rolePermit the request fails here.
            if (approver is null || !approver.Ok || !approver.CanElevate("wallet.adjust"))
            {
                throw new InvalidOperationException("Alacak kaydı için cüzdan yetkisi veya cüzdan yetkili yönetici PIN'i gerekli.");
            }
        }

        var customer = await db.Customers.FindAsync([customerId], ct)
            ?? throw new InvalidOperationException("Alacak için müşteri seçilmelidir.");

        amount = decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
        if (amount < 0.01m)
        {
            throw new InvalidOperationException("Tutar en az ₺0,01 olmalı.");
        }

        // A note that is empty after trimming is stored as null, so the log message leaves out the
        // note suffix.
        var cleanNote = note?.Trim();
        var row = new LocalReceivable
        {
            CustomerId = customerId,
            Amount = amount,
            Note = string.IsNullOrEmpty(cleanNote) ? null : cleanNote,
            CreatedAt = _clock.GetUtcNow(),
            CredentialId = actor?.CredentialId,
            CreatedBy = actor?.UserName,
            AuthorizedBy = approver?.UserId,
        };

        db.Receivables.Add(row);
        OutboxWriter.EnqueueWithKey(db, $"{row.LocalUuid}:receivable.created", "receivable.created",
            new
            {
                v = 1,
                receivableUuid = row.LocalUuid,
                customerId,
                amount,
                note = row.Note,
                createdAt = row.CreatedAt,
            }, actor);

        // via is "password" only when a manager PIN approved the action.
        await LogAsync(
            "receivable.created",
            $"{customer.Name} adına ₺{amount:N2} alacak kaydedildi" +
                (row.Note is null ? string.Empty : " — " + row.Note),
            ct,
            amount: amount,
            via: approver is null ? null : "password",
            entityId: customerId,
            entityType: "customer");
        await db.SaveChangesAsync(ct);

        // The row Id is only known after the save, so the view is looked up afterwards. First
        // throws if the view is not found.
        var views = await ManualReceivableViewsAsync(customerId, ct);
        return views.First(view => view.ReceivableId == row.Id);
    }

    /// <summary>
    /// Collects one payment against a manual receivable. The key is unique per payment: reusing it
    /// for the same receivable returns the current view without paying, and reusing it for a
    /// different receivable throws.
    /// </summary>
    public async Task<ReceivableView> CollectManualReceivableAsync(
        long receivableId,
        decimal amount,
        string method,
        string? note,
        string? idempotencyKey,
        CancellationToken ct)
    {
        var key = idempotencyKey?.Trim() ?? throw new InvalidOperationException("Tahsilat işlem anahtarı gerekli.");
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new InvalidOperationException("Tahsilat işlem anahtarı gerekli.");
        }

        var row = await db.Receivables.FirstOrDefaultAsync(x => x.Id == receivableId, ct)
            ?? throw new KeyNotFoundException($"Alacak bulunamadı (#{receivableId}).");

        // The duplicate check runs before the method and amount are validated, so a replay
        // succeeds even if its other arguments differ.
        var duplicate = await db.Payments.FirstOrDefaultAsync(payment => payment.IdempotencyKey == key, ct);
        if (duplicate is not null)
        {
            if (duplicate.ReceivableId != row.Id)
            {
                throw new InvalidOperationException("Tahsilat işlem anahtarı başka bir alacakta kullanılmış.");
            }

            var replayViews = await ManualReceivableViewsAsync(row.CustomerId, ct);
            return replayViews.First(view => view.ReceivableId == row.Id);
        }

        var normalizedMethod = method?.Trim().ToLowerInvariant();
        if (normalizedMethod is not ("cash" or "card" or "balance"))
        {
            throw new InvalidOperationException("Ödeme yöntemi nakit, kart veya bakiye olmalı.");
        }

        amount = decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
        if (amount < 0.01m)
        {
            throw new InvalidOperationException("Tutar en az ₺0,01 olmalı.");
        }

        // The remaining amount comes from the rebuilt view, which is the amount minus the sum of
        // payments, never below zero.
        var before = (await ManualReceivableViewsAsync(row.CustomerId, ct)).First(view => view.ReceivableId == row.Id);
        if (before.RemainingAmount <= 0)
        {
            throw new InvalidOperationException("Bu alacağın kalanı yok.");
        }

        // Overpaying is rejected. Example: with 30.00 remaining, 30.01 throws, while 30.00 is
        // accepted and leaves 0.
        if (amount > before.RemainingAmount)
        {
            throw new InvalidOperationException($"Tahsilat kalan ₺{before.RemainingAmount:N2} tutarını aşamaz.");
        }

        if (normalizedMethod == "balance")
        {
            var snap = await db.Customers.FindAsync([row.CustomerId], ct) ?? throw new InvalidOperationException("Müşteri bulunamadı.");
            if (snap.Balance < amount)
            {
                throw new InvalidOperationException("Yetersiz bakiye.");
            }
        }

        var at = _clock.GetUtcNow();
        // Every payment here is stored with Type "partial", even one that clears the whole
        // remaining amount.
        var payment = new LocalPayment
        {
            ReceivableId = row.Id,
            CustomerId = row.CustomerId,
            Amount = amount,
            Method = normalizedMethod,
            Type = "partial",
            Note = string.IsNullOrWhiteSpace(note) ? "Alacak tahsilatı" : note.Trim(),
            TakenAt = at,
            IdempotencyKey = key,
        };

        db.Payments.Add(payment);
        OutboxWriter.EnqueueWithKey(db, $"{payment.LocalUuid}:receivable.payment", "receivable.payment",
            new
            {
                v = 1,
                paymentUuid = payment.LocalUuid,
                receivableUuid = row.LocalUuid,
                customerId = row.CustomerId,
                amount,
                method = normalizedMethod,
                takenAt = at,
            }, actor);

        // The payment is passed to PaymentRouter while it is still staged, before the save below.
        await PaymentRouter.SettleAsync(db, payment, normalizedMethod, row.CustomerId, null, null, ct, actor);
        await LogAsync(
            "receivable.collected",
            $"{before.CustomerName} alacağından ₺{amount:N2} tahsil edildi (cari #{row.Id})",
            ct,
            amount: amount,
            entityId: row.CustomerId,
            entityType: "customer");
        // If the save fails and a payment with this key exists for this receivable, the collection
        // is treated as done and the stored view is returned. Any other failure is rethrown.
        // Clearing the tracker also drops this call's staged outbox and log changes.
        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            db.ChangeTracker.Clear();
            var saved = await db.Payments.FirstOrDefaultAsync(x => x.IdempotencyKey == key, ct);
            if (saved?.ReceivableId != row.Id)
            {
                throw;
            }
        }

        var views = await ManualReceivableViewsAsync(row.CustomerId, ct);
        return views.First(view => view.ReceivableId == row.Id);
    }

    /// <summary>
    /// Removes a manual receivable and stages a receivable.deleted event. The method returns true
    /// on success and throws KeyNotFoundException for an unknown id, so it never returns false.
    /// </summary>
    public async Task<bool> DeleteManualReceivableAsync(long receivableId, CancellationToken ct)
    {
        var row = await db.Receivables.FirstOrDefaultAsync(x => x.Id == receivableId, ct)
            ?? throw new KeyNotFoundException($"Alacak bulunamadı (#{receivableId}).");

        var customer = await db.Customers.FindAsync([row.CustomerId], ct);
        var customerName = customer?.Name ?? $"Müşteri #{row.CustomerId}";

        db.Receivables.Remove(row);
        OutboxWriter.EnqueueWithKey(db, $"{row.LocalUuid}:receivable.deleted", "receivable.deleted",
            new
            {
                v = 1,
                receivableUuid = row.LocalUuid,
                receivableId = row.Id,
                customerId = row.CustomerId,
                deletedAt = _clock.GetUtcNow(),
            }, actor);

        await LogAsync(
            "receivable.deleted",
            $"{customerName} adına açılmış ₺{row.Amount:N2} tutarındaki alacak kaydı silindi (#{row.Id})",
            ct,
            amount: row.Amount,
            entityId: row.CustomerId,
            entityType: "customer");
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Clears all of a customer's debt. It deletes every manual receivable and waives the open
    /// amount of each closed, unrefunded, non-free session by raising its discount. Everything is
    /// saved together.
    /// </summary>
    public async Task<ClearReceivablesResult> ClearCustomerReceivablesAsync(long customerId, string? reason, CancellationToken ct)
    {
        var customer = await db.Customers.FindAsync([customerId], ct);
        var customerName = customer?.Name ?? $"Silinmiş müşteri (#{customerId})";

        var manualRows = await db.Receivables
            .Where(x => x.CustomerId == customerId)
            .ToListAsync(ct);

        decimal clearedTotal = 0m;
        var manualCount = manualRows.Count;

        foreach (var row in manualRows)
        {
            // The full Amount is counted even when part of it was already paid, so clearedTotal
            // can be larger than the open debt.
            clearedTotal += row.Amount;
            db.Receivables.Remove(row);
            OutboxWriter.EnqueueWithKey(db, $"{row.LocalUuid}:receivable.deleted", "receivable.deleted",
                new
                {
                    v = 1,
                    receivableUuid = row.LocalUuid,
                    receivableId = row.Id,
                    customerId = row.CustomerId,
                    deletedAt = _clock.GetUtcNow(),
                }, actor);
        }

        var openSessions = await db.Sessions
            .Where(s => s.CustomerId == customerId
                && s.Status == SessionState.Closed
                && s.RefundedAt == null
                && !s.IsFree)
            .ToListAsync(ct);

        int sessionCount = 0;
        foreach (var session in openSessions)
        {
            // due is the total minus the discount, and open is due minus what was paid, both kept
            // at zero or above. Example: total 120, discount 20 and paid 50 give open 50. The
            // discount then becomes 70, so due equals paid.
            var due = Math.Max(0m, decimal.Round(session.TotalAmount - session.DiscountAmount, 2, MidpointRounding.AwayFromZero));
            var open = Math.Max(0m, decimal.Round(due - session.PaidAmount, 2, MidpointRounding.AwayFromZero));
            if (open > 0m)
            {
                clearedTotal += open;
                session.DiscountAmount += open;
                // A blank reason falls back to the default waiver text.
                session.DiscountReason = string.IsNullOrWhiteSpace(reason)
                    ? "Alacak terkin / test temizleme"
                    : reason.Trim();
                sessionCount++;
                OutboxWriter.EnqueueWithKey(db, $"{session.LocalUuid}:session.waived", "session.waived",
                    new
                    {
                        v = 1,
                        sessionUuid = session.LocalUuid,
                        sessionId = session.Id,
                        amount = open,
                        reason = session.DiscountReason,
                        waivedAt = _clock.GetUtcNow(),
                    }, actor);
            }
        }

        await LogAsync(
            "customer.receivables.cleared",
            $"{customerName} müşterisinin tüm borçları temizlendi ({manualCount} cari, {sessionCount} oturum, toplam ₺{clearedTotal:N2})",
            ct,
            amount: clearedTotal,
            entityId: customerId,
            entityType: "customer");
        await db.SaveChangesAsync(ct);

        return new ClearReceivablesResult(customerId, customerName, manualCount, sessionCount, clearedTotal);
    }

    /// <summary>
    /// Waives the open amount of a closed session by adding it to DiscountAmount. When nothing is
    /// open, nothing is written and only the current view is returned.
    /// </summary>
    public async Task<ReceivableView> WaiveSessionReceivableAsync(long sessionId, string? reason, CancellationToken ct)
    {
        var session = await RequireAsync(sessionId, ct);
        if (session.Status != SessionState.Closed)
        {
            throw new InvalidOperationException("Yalnız kapanmış oturumun alacağı terkin edilebilir.");
        }

        var due = Math.Max(0m, decimal.Round(session.TotalAmount - session.DiscountAmount, 2, MidpointRounding.AwayFromZero));
        var open = Math.Max(0m, decimal.Round(due - session.PaidAmount, 2, MidpointRounding.AwayFromZero));
        if (open > 0m)
        {
            session.DiscountAmount += open;
            session.DiscountReason = string.IsNullOrWhiteSpace(reason) ? "Alacak terkin" : reason.Trim();
            OutboxWriter.EnqueueWithKey(db, $"{session.LocalUuid}:session.waived", "session.waived",
                new
                {
                    v = 1,
                    sessionUuid = session.LocalUuid,
                    sessionId = session.Id,
                    amount = open,
                    reason = session.DiscountReason,
                    waivedAt = _clock.GetUtcNow(),
                }, actor);
            await LogAsync(
                "session.receivable.waived",
                $"Masa oturumunun (#{session.Id}) kalan ₺{open:N2} alacağı terkin edildi",
                ct,
                amount: open,
                entityId: session.Id,
                entityType: "session");
            await db.SaveChangesAsync(ct);
        }

        return await ReceivableViewAsync(session, ct);
    }
}
