using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>Müşteri bakiyesi (cüzdan) işlemleri — lokal, online-bağımsız; kayıt + outbox tek SaveChanges'te.</summary>
public sealed class BalanceService
{
    private readonly EdgeDbContext _db;
    private readonly OverrideService _overrides;
    private readonly ActivityLogService? _activity;
    private readonly StationContext? _actor;

    public BalanceService(EdgeDbContext db, OverrideService ov, ActivityLogService? activity = null, StationContext? actor = null)
    {
        _db = db; _overrides = ov; _activity = activity; _actor = actor;
    }

    /// <summary>
    /// Para yazan cüzdan işlemleri (bakiye yükle/düzelt) yetki kapılıdır: rol "Bakiye Yükle / Düzelt
    /// (Cüzdan)" iznini verebilir; pinle yapılan elevasyon da o izni taşımalı. İkisi de olmazsa
    /// (ör. kasiyer girişte yükletiyor) PIN ile cüzdan yetkili yönetici devreye girer.
    /// </summary>
    private async Task<OverrideResult?> AuthorizeWalletAsync(bool rolePermit, string? managerPin, string deniedMessage, CancellationToken ct)
    {
        OverrideResult? approver = null;
        if (!string.IsNullOrWhiteSpace(managerPin))
        {
            // An invalid PIN fails outright
            // instead of falling through to the role check.
            approver = await _overrides.VerifyAsync(managerPin, ct);
            if (!approver.Ok) throw new InvalidOperationException("Yönetici onayı geçersiz.");
            // approvalRequired is true only when the role lacks permission, so WithoutSelfApproval can
            // strip an approval the actor would be granting to themselves.
            approver = _overrides.WithoutSelfApproval(approver, approvalRequired: !rolePermit);
        }
        // The role alone suffices; otherwise the approver must be Ok and able to elevate
        // "wallet.adjust". Returns null when the role permits and no PIN was given.
        if (rolePermit || (approver is { Ok: true } && approver.CanElevate("wallet.adjust"))) return approver;
        throw new InvalidOperationException(deniedMessage);
    }

    /// <summary>Onaylayan yönetici varsa "password", yoksa "permission".</summary>
    private static string WalletVia(OverrideResult? approver) => approver is not null ? "password" : "permission";
    /// <summary>
    /// Appended to activity text only; empty when no manager approved.
    /// </summary>
    private static string ApprovalSuffix(OverrideResult? approver) => approver is not null ? " [yönetici onayıyla]" : string.Empty;

    /// <summary>Bakiye yükle (nakit/kart). Nakit ise aktif vardiyaya kasa girişi düşer. <paramref name="idempotencyKey"/>: aynı key ikinci kez gönderilince çift yükleme olmaz.</summary>
    public async Task<object> TopUpAsync(long customerId, decimal amount, string method, string? managerPin, string? idempotencyKey, CancellationToken ct, string? note = null, bool rolePermit = false)
    {
        if (amount <= 0) throw new InvalidOperationException("Tutar pozitif olmalı");
        // Rounded to 2 decimals after the positivity check, so 0.004 passes the check and becomes
        // 0.00 (a zero top-up); 1.005 becomes 1.01.
        amount = decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
        // İdempotency pre-check ÖNCE (cüzdan yetkilendirmesinden önce): aynı key ile tekrar geldiyse
        // PIN tekrar istenmeden "zaten yapıldı, idempotent" döner.
        if (!string.IsNullOrWhiteSpace(idempotencyKey)
            && await _db.BalanceMovements.AnyAsync(m => m.IdempotencyKey == idempotencyKey, ct))
        {
            // Replays return the current balance rather than the balance after the original
            // top-up, and skip PIN and method checks entirely.
            return new { balance = await BalanceAsync(customerId, ct), history = await HistoryAsync(customerId, ct), idempotent = true };
        }
        // Ödeme yöntemi kanonik olmalı (PIN istemeden ÖNCE doğrula).
        if (!PaymentMethods.IsCanonical(method)) throw new InvalidOperationException("Geçersiz ödeme yöntemi: " + method);
        // Cüzdan yetkisi: 'wallet.adjust' izni olan rol ya da cüzdan yetkili yönetici PIN'i.
        var ovRes = await AuthorizeWalletAsync(rolePermit, managerPin,
            "Bakiye yükleme için cüzdan yetkisi veya cüzdan yetkili yönetici PIN'i gerekli.", ct);

        // Authorization runs before the customer lookup, so an unknown customer still costs a PIN
        // check.
        var cust = await _db.Customers.FindAsync(new object?[] { customerId }, ct)
            ?? throw new InvalidOperationException("Müşteri bulunamadı");
        var now = DateTimeOffset.UtcNow;
        var before = cust.Balance;
        // Balance, movement, outbox entry, cash entry and activity log are all persisted by the
        // single SaveChanges below; a failure there leaves none of them.
        cust.Balance += amount;
        var mov = new LocalBalanceMovement
        {
            CustomerId = customerId, Delta = amount, Reason = "topup",
            BalanceBefore = before, BalanceAfter = cust.Balance, AuthBy = ovRes?.UserId,
            PaymentMethod = method, IdempotencyKey = idempotencyKey,
            Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(), CreatedAt = now,
        };
        _db.BalanceMovements.Add(mov);
        // Enqueued before save so the outbox row commits atomically with the movement.
        OutboxWriter.EnqueueBalanceMovement(_db, mov, "customer.balance.loaded", actor: _actor);

        if (method == "cash")
        {
            // With no open shift the cash entry is still written, with a null ShiftId.
            var shift = await _db.Shifts.FirstOrDefaultAsync(s => s.ClosedAt == null, ct);
            var cashNote = string.IsNullOrWhiteSpace(note) ? $"topup cust {customerId}" : $"topup cust {customerId} — {note.Trim()}";
            _db.CashMovements.Add(new LocalCashMovement { ShiftId = shift?.Id, Amount = amount, Type = "in", Note = cashNote, CreatedAt = now, CredentialId = _actor?.CredentialId });
        }

        if (_activity is not null)
            await _activity.LogAsync("customer.balance_added", $"{cust.Name} bakiyesine ₺{amount:N2} yüklendi ({(method == "card" ? "Kart" : "Nakit")}){ApprovalSuffix(ovRes)}", amount, WalletVia(ovRes), "customer", customerId, ct);

        await _db.SaveChangesAsync(ct);
        return new { balance = cust.Balance, history = await HistoryAsync(customerId, ct) };
    }

    /// <summary>Yetkili bakiye düzeltme (düzenle/iade). <paramref name="idempotencyKey"/>: aynı key ikinci kez gönderilince çift düzeltme olmaz.</summary>
    public async Task<object> AdjustAsync(long customerId, decimal delta, string reason, string? managerPin, CancellationToken ct, string? idempotencyKey = null, bool rolePermit = false)
    {
        delta = decimal.Round(delta, 2, MidpointRounding.AwayFromZero);
        // Zero is checked after rounding, so deltas under 0.005 in magnitude are rejected.
        if (delta == 0) throw new InvalidOperationException("Tutar sıfır olamaz");
        if (!string.IsNullOrWhiteSpace(idempotencyKey)
            && await _db.BalanceMovements.AnyAsync(m => m.IdempotencyKey == idempotencyKey, ct))
        {
            // Replay check precedes authorization, so a repeated key never prompts for the PIN
            // again.
            return new { balance = await BalanceAsync(customerId, ct), history = await HistoryAsync(customerId, ct), idempotent = true };
        }
        // Cüzdan yetkisi ('wallet.adjust'): rolde ya da cüzdan yetkili yönetici PIN'inde.
        var ovRes = await AuthorizeWalletAsync(rolePermit, managerPin,
            "Bakiye düzeltmesi için cüzdan yetkisi veya cüzdan yetkili yönetici PIN'i gerekli.", ct);
        var cust = await _db.Customers.FindAsync(new object?[] { customerId }, ct)
            ?? throw new InvalidOperationException("Müşteri bulunamadı");
        var before = cust.Balance;
        var after = before + delta;
        // Only this path guards against a negative balance; e.g. balance 10.00 with delta -10.01
        // is refused.
        if (after < 0) throw new InvalidOperationException("Bakiye negatif olamaz");
        var now = DateTimeOffset.UtcNow;
        cust.Balance = after;
        // Any reason other than "refund" is stored as "adjustment".
        var reasonNorm = reason == "refund" ? "refund" : "adjustment";
        var mov = new LocalBalanceMovement
        {
            CustomerId = customerId, Delta = delta, Reason = reasonNorm,
            BalanceBefore = before, BalanceAfter = after, AuthBy = ovRes?.UserId,
            IdempotencyKey = idempotencyKey, CreatedAt = now,
        };
        _db.BalanceMovements.Add(mov);
        OutboxWriter.EnqueueBalanceMovement(_db, mov,
            reasonNorm == "refund" ? "customer.balance.refunded" : "customer.balance.adjusted", actor: _actor);

        if (_activity is not null)
            await _activity.LogAsync("customer.balance_adjusted", $"{cust.Name} bakiyesi düzeltildi: {delta:+0.00;-0.00} ₺{ApprovalSuffix(ovRes)}", delta, WalletVia(ovRes), "customer", customerId, ct);

        await _db.SaveChangesAsync(ct);
        return new { balance = cust.Balance, history = await HistoryAsync(customerId, ct) };
    }

    public async Task<IReadOnlyList<BalanceMovementView>> HistoryAsync(long customerId, CancellationToken ct)
    {
        // Sorted in memory after loading; SQLite cannot order by DateTimeOffset in the query.
        var rows = await _db.BalanceMovements.Where(m => m.CustomerId == customerId).ToListAsync(ct);
        return rows.OrderByDescending(m => m.CreatedAt)
            .Select(m => new BalanceMovementView(m.Delta, m.Reason, m.BalanceAfter, m.CreatedAt)).ToList();
    }

    public async Task<decimal> BalanceAsync(long customerId, CancellationToken ct)
    {
        var cust = await _db.Customers.FindAsync(new object?[] { customerId }, ct);
        // An unknown customer reads as 0 instead of failing.
        return cust?.Balance ?? 0m;
    }
}
