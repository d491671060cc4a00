/*
 * Implements a local loyalty engine on top of the edge database: the program settings are read as
 * JSON from a Meta row, and balances live on the customer records. Quotes cap how many points may
 * be spent by the customer's balance and by the bill amount. Earn, redeem and adjust each change
 * the customer's balance, add a LocalLoyaltyMovement with before/after balances, and queue that
 * movement through OutboxWriter on the same context. Only AdjustAsync saves the context itself;
 * earn and redeem leave their changes pending for the caller's SaveChangesAsync. In multi-device
 * shops, quoting and redeeming refuse to run while the remote store reports offline.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;

namespace RalteTor.Edge.Core;

/// <summary>Yerel sadakat motoru. Puan güncellemeleri outbox ile buluta aktarılır.</summary>
public sealed class LoyaltyService(EdgeDbContext db, RemoteSessionStore? remote = null)
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching when reading the stored
    /// program JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Çok cihazlı işletmede puan hesabı için bulut/bridge bağlantısı kesikken gösterilen mesaj
    /// (yerel puan bakiyesi/hesaplama, diğer cihazın ödemesinden habersiz kalabilir).
    /// </summary>
    public const string OfflineMultiDeviceMessage = "Puan kullanımı için internet bağlantısı gerekli (birden fazla kasa var)";

    public async Task<LoyaltyProgramView?> GetProgramAsync(CancellationToken ct)
    {
        // The program is stored as a single JSON string under the "policy.loyalty" key; a missing
        // row or a null value both yield a null program, which callers treat as inactive.
        var row = await db.Meta.FindAsync(new object[] { "policy.loyalty" }, ct);
        var json = row?.Value;
        return json is null ? null : JsonSerializer.Deserialize<LoyaltyProgramView>(json, Web);
    }

    public async Task<int> PointsAsync(long customerId, CancellationToken ct)
    {
        // An unknown customer reads as zero points rather than failing.
        var c = await db.Customers.FindAsync(new object[] { customerId }, ct);
        return c?.LoyaltyPoints ?? 0;
    }

    public async Task<decimal> CalculateValueAsync(int points, CancellationToken ct, decimal? maxValue = null)
        => (await CalculateRedeemQuoteAsync(points, maxValue, ct)).Value;

    /// <summary>
    /// Returns a quote without changing any data. The cap is the smaller of the balance (only when
    /// customerId is given) and the points needed to cover maxValue, and it is null when neither is
    /// known.
    /// </summary>
    public async Task<LoyaltyRedeemQuote> CalculateRedeemQuoteAsync(int points, decimal? maxValue, CancellationToken ct, long? customerId = null)
    {
        var p = await GetProgramAsync(ct);
        if (p is null || !p.IsActive || p.PointValue <= 0)
            return new LoyaltyRedeemQuote(0m, 0, 0, "Sadakat programı aktif değil");

        // Çok cihazlı işletmede puan hesabı yereldir (her cihaz kendi bakiyesini ve hesaplamayı
        // görür): diğer cihazın puanlı ödemesinden habersiz kalmaması için hesap, canlı bir bulut/bridge
        // bağlantısı gerektirir. Tek cihazlı işletmede (aktif cihaz <= 1) bu kısıt yoktur — o cihaz zaten
        // tüm yerel veriye sahip olduğundan bağlantı kesikliğiyle sorun olmaz ve offline özelliği korunur.
        if (p.ActiveEdgeDevices > 1 && remote is not null && !remote.Online)
            return new LoyaltyRedeemQuote(0m, 0, 0, OfflineMultiDeviceMessage);

        // A null here means the balance is not checked at all.
        var available = customerId.HasValue ? await PointsAsync(customerId.Value, ct) : (int?)null;
        // Ceiling rounds up so the points can cover the whole amount, e.g. maxValue 12.3 and
        // PointValue 0.5 give 24.6, so the value cap is 25 points. A non-positive maxValue caps at
        // 0 points.
        var valueCap = maxValue is null
            ? (int?)null
            : maxValue.Value <= 0 ? 0 : (int)Math.Ceiling(maxValue.Value / p.PointValue);
        // Continuing the example with a balance of 30, the cap is min(30, 25) = 25; negative
        // balances are clamped to 0.
        var cap = available is not null && valueCap is not null
            ? Math.Max(0, Math.Min(available.Value, valueCap.Value))
            : available is not null ? Math.Max(0, available.Value)
            : valueCap is not null ? Math.Max(0, valueCap.Value)
            : (int?)null;

        // Negative requests become 0, so a quote never reports a negative point count.
        var requestedPoints = Math.Max(0, points);
        var usablePoints = cap is null ? requestedPoints : Math.Min(requestedPoints, cap.Value);
        var value = usablePoints * p.PointValue;
        // Because of the ceiling, 25 points × 0.5 = 12.5 exceeds 12.3, so the value is trimmed
        // back to maxValue.
        if (maxValue is not null && value > Math.Max(0m, maxValue.Value))
            value = Math.Max(0m, maxValue.Value);

        // The reason text is filled whenever any cap applies, even if the request was below it.
        var unavailableReason = cap is null ? null : $"En fazla {cap.Value} puan kullanılabilir";
        return new LoyaltyRedeemQuote(value, usablePoints, cap, unavailableReason);
    }

    /// <summary>Harcamadan puan kazandır. Oturum kapanışında çağrılır.</summary>
    public async Task<LoyaltyEarn> EarnAsync(long customerId, decimal spent, CancellationToken ct,
        long? sessionId = null, string? sessionLocalUuid = null, string? paymentLocalUuid = null)
    {
        var program = await GetProgramAsync(ct);
        var c = await db.Customers.FindAsync(new object[] { customerId }, ct);
        // No program, an inactive program, an unknown customer or a non-positive spend earns
        // nothing, and the current balance (0 for an unknown customer) is returned.
        if (program is null || !program.IsActive || c is null || spent <= 0)
            return new LoyaltyEarn(0, c?.LoyaltyPoints ?? 0);

        // Points are floored, e.g. PointsPerCurrency 0.1 and spend 95.5 give 9.55, so 9 points;
        // spends too small for one point return early without a movement.
        var pts = (int)Math.Floor(program.PointsPerCurrency * spent);
        if (pts <= 0) return new LoyaltyEarn(0, c.LoyaltyPoints);

        var before = c.LoyaltyPoints;
        c.LoyaltyPoints += pts;
        var mv = new LocalLoyaltyMovement
        {
            CustomerId = customerId,
            Delta = pts,
            Reason = "earn",
            SessionId = sessionId,
            PointsBefore = before,
            PointsAfter = c.LoyaltyPoints,
            CreatedAt = DateTimeOffset.UtcNow
        };
        db.LoyaltyMovements.Add(mv);
        // The movement is added to the context before it is queued, so both are written by the
        // same later SaveChangesAsync.
        OutboxWriter.EnqueueLoyaltyMovement(db, mv, "customer.points.earned", sessionLocalUuid, null, paymentLocalUuid);
        return new LoyaltyEarn(pts, c.LoyaltyPoints);
    }

    /// <summary>Puanı tutara çevir (negatif düşürür).</summary>
    public async Task<LoyaltyRedeem> RedeemAsync(long customerId, int points, CancellationToken ct,
        long? sessionId = null, string? sessionLocalUuid = null, decimal? maxValue = null, string? verificationCode = null, int? bindVersion = null)
    {
        var program = await GetProgramAsync(ct);
        var c = await db.Customers.FindAsync(new object[] { customerId }, ct);
        if (program is null || !program.IsActive)
            return new LoyaltyRedeem(false, 0, 0m, c?.LoyaltyPoints ?? 0, "Sadakat programı aktif değil");
        if (c is null)
            return new LoyaltyRedeem(false, 0, 0m, 0, "Müşteri bulunamadı");

        // Without a remote store the device is treated as online, so single-store setups are never
        // blocked here.
        var isOnline = remote is null || remote.Online;
        if (program.ActiveEdgeDevices > 1 && !isOnline)
            return new LoyaltyRedeem(false, 0, 0m, c.LoyaltyPoints, OfflineMultiDeviceMessage);

        // The balance and minimum checks run against the requested points, before any reduction
        // for maxValue.
        if (points > c.LoyaltyPoints)
            return new LoyaltyRedeem(false, 0, 0m, c.LoyaltyPoints, $"Yetersiz puan (mevcut {c.LoyaltyPoints})");
        if (points < program.MinPointsToRedeem)
            return new LoyaltyRedeem(false, 0, 0m, c.LoyaltyPoints, $"Minimum {program.MinPointsToRedeem} puan kullanılabilir");

        var usablePoints = points;
        if (maxValue is not null)
        {
            if (maxValue.Value <= 0 || program.PointValue <= 0)
                return new LoyaltyRedeem(false, 0, 0m, c.LoyaltyPoints, "Bu hesapta puan kullanılamaz");
            // Same rounding as the quote: the points spent may be worth slightly more than
            // maxValue, and the value is trimmed below.
            var usableByAmount = (int)Math.Ceiling(maxValue.Value / program.PointValue);
            usablePoints = Math.Min(points, usableByAmount);
            if (usablePoints <= 0)
                return new LoyaltyRedeem(false, 0, 0m, c.LoyaltyPoints, "Bu hesapta puan kullanılamaz");
            // Trimming to the bill amount can push the points under the minimum, e.g. a minimum of
            // 50 points but a bill worth only 20 points is refused.
            if (usablePoints < program.MinPointsToRedeem)
                return new LoyaltyRedeem(false, 0, 0m, c.LoyaltyPoints, $"Hesap tutarı en az {program.MinPointsToRedeem} puan kullanmaya yetmiyor");
        }

        var value = usablePoints * program.PointValue;
        if (maxValue is not null && value > maxValue.Value) value = maxValue.Value;

        var before = c.LoyaltyPoints;
        // The balance cannot go negative here because usablePoints is at most the requested
        // points, which were checked against the balance.
        c.LoyaltyPoints -= usablePoints;
        var mv = new LocalLoyaltyMovement
        {
            CustomerId = customerId,
            Delta = -usablePoints,
            Reason = "redeem",
            SessionId = sessionId,
            MonetaryValue = value,
            PointsBefore = before,
            PointsAfter = c.LoyaltyPoints,
            CreatedAt = DateTimeOffset.UtcNow
        };
        db.LoyaltyMovements.Add(mv);
        // The verification code and bind version are passed only on redeem events.
        OutboxWriter.EnqueueLoyaltyMovement(db, mv, "customer.points.used", sessionLocalUuid, null, null, verificationCode, bindVersion);
        return new LoyaltyRedeem(true, usablePoints, value, c.LoyaltyPoints, "Puan kullanıldı");
    }

    /// <summary>
    /// Manuel puan düzeltmesi. Bakiye asla 0'ın altına inmez; aynı
    /// <paramref name="idempotencyKey"/> ile ikinci kez çağrılırsa tekrarlanmaz.
    /// </summary>
    public async Task<LoyaltyRedeem> AdjustAsync(long customerId, int delta, string reason, CancellationToken ct,
        string? idempotencyKey = null, long? authBy = null)
    {
        // Validation happens before any database access, so bad input throws without touching
        // state.
        if (delta == 0) throw new InvalidOperationException("Puan değişimi sıfır olamaz.");
        var trimmedReason = reason?.Trim();
        if (string.IsNullOrWhiteSpace(trimmedReason) || trimmedReason.Length < 3)
            throw new InvalidOperationException("Puan düzeltmesi için açıklama zorunludur (en az 3 karakter).");
        if (trimmedReason.Length > 200)
            throw new InvalidOperationException("Puan düzeltmesi açıklaması en fazla 200 karakter olabilir.");
        var key = string.IsNullOrWhiteSpace(idempotencyKey) ? null : idempotencyKey.Trim();

        // The key is checked against all movements, not only this customer's. On a repeat call the
        // original result is not replayed: the current balance is returned with Math.Abs(delta) as
        // the count and a zero value.
        if (key is not null && await db.LoyaltyMovements.AnyAsync(m => m.IdempotencyKey == key, ct))
        {
            var existing = await PointsAsync(customerId, ct);
            return new LoyaltyRedeem(true, Math.Abs(delta), 0m, existing, "Zaten uygulanmış");
        }

        var c = await db.Customers.FindAsync(new object[] { customerId }, ct) ?? throw new InvalidOperationException("Müşteri bulunamadı");
        var before = c.LoyaltyPoints;
        var after = before + delta;
        // A negative result throws before anything is changed, so a failed adjustment leaves no
        // movement or outbox entry behind.
        if (after < 0) throw new InvalidOperationException($"Puan negatif olamaz (mevcut {before}).");

        c.LoyaltyPoints = after;
        var mv = new LocalLoyaltyMovement
        {
            CustomerId = customerId,
            Delta = delta,
            Reason = "adjustment",
            PointsBefore = before,
            PointsAfter = after,
            IdempotencyKey = key,
            CreatedAt = DateTimeOffset.UtcNow
        };
        db.LoyaltyMovements.Add(mv);
        OutboxWriter.EnqueueLoyaltyMovement(db, mv, "customer.points.adjusted", null, null, null, null, null);

        // Unlike earn and redeem, this method saves immediately, which also writes any other
        // changes pending on the shared context.
        await db.SaveChangesAsync(ct);
        return new LoyaltyRedeem(true, Math.Abs(delta), 0m, after, "Puan güncellendi (" + trimmedReason + ")");
    }

    public async Task<IReadOnlyList<LoyaltyMovementView>> HistoryAsync(long customerId, CancellationToken ct, int take = 50)
    {
        // All of the customer's movements are loaded into memory, then sorted newest first with Id
        // breaking ties between equal timestamps, and cut to take rows.
        var rows = await db.LoyaltyMovements.Where(m => m.CustomerId == customerId).ToListAsync(ct);
        return rows.OrderByDescending(m => m.CreatedAt).ThenByDescending(m => m.Id).Take(take)
            .Select(m => new LoyaltyMovementView(m.Delta, m.Reason, m.PointsAfter, m.MonetaryValue, m.CreatedAt))
            .ToList();
    }
}
