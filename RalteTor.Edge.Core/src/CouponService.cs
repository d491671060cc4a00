using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;

namespace RalteTor.Edge.Core;

/// <summary>
/// Yerel kupon doğrulama ve kullanım kaydı — snapshot kuponları üzerinden.
/// İnternet yoksa bile çalışır.
/// </summary>
public sealed class CouponService
{
    private readonly EdgeDbContext _db;
    private readonly RemoteSessionStore? _remote;

    public CouponService(EdgeDbContext db, RemoteSessionStore? remote = null)
    {
        _db = db;
        _remote = remote;
    }

    /// <summary>Sınırlı (tek/çok kullanımlık) kupon var mı — çevrimdışı onlara izin vermeyiz.</summary>
    private static bool IsLimited(SnapshotCoupon c) =>
        (c.UsageLimit is > 0) || (c.UsagePerCustomer is > 0) || c.FirstTimeOnly;

    public async Task<bool> HasUsableAsync(CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        var all = await _db.Coupons.ToListAsync(ct);
        // Mirrors the date and total-limit checks of ValidateAsync but ignores hours, days,
        // customer and offline rules, so true does not guarantee a code will validate.
        return all.Any(c => c.IsActive
            && (c.StartsAt == null || now >= c.StartsAt.Value)
            && (c.EndsAt == null || now <= c.EndsAt.Value)
            && (c.UsageLimit == null || c.UsageLimit <= 0 || c.UsageCount < c.UsageLimit));
    }

    /// <summary>Kupon kodunu doğrular. İndirim tutarını hesaplar.</summary>
    public async Task<CouponValidation> ValidateAsync(
        string code, decimal amount, long? customerId = null, CancellationToken ct = default)
    {
        var norm = (code ?? string.Empty).Trim().ToUpperInvariant();
        if (norm.Length == 0)
            return new CouponValidation(false, 0, "Kupon kodu boş");

        var all = await _db.Coupons.ToListAsync(ct);
        // Codes are compared case-insensitively after trimming; if two codes normalise alike, the
        // first loaded wins.
        var coupon = all.FirstOrDefault(x => x.Code.ToUpperInvariant() == norm);

        if (coupon is null)
            return new CouponValidation(false, 0, "Kupon bulunamadı");

        // Çevrimdışıyken "limitli/tek-kullanımlık" koda israf edilmesin →
        // müşteri daha önce kullandıysa snapshot'ta görünmüyordu; kabul etmiyoruz.
        var online = _remote is null || _remote.Online;
        // With no remote store the service counts as online, so limited coupons pass; offline, any
        // coupon with a usage limit, per-customer limit or first-time rule is refused, since the
        // snapshot may not show uses made elsewhere.
        if (!online && IsLimited(coupon))
            return new CouponValidation(false, 0, "Limitli/tek kullanımlık kupon çevrimdışı kullanılamaz");

        var now = DateTimeOffset.UtcNow;

        // Aktif mi?
        if (!coupon.IsActive || (coupon.StartsAt.HasValue && now < coupon.StartsAt.Value)
            || (coupon.EndsAt.HasValue && now > coupon.EndsAt.Value))
        {
            return new CouponValidation(false, 0, "Kupon geçerli değil veya süresi dolmuş");
        }

        // Kullanım limiti
        if (coupon.UsageLimit.HasValue && coupon.UsageLimit.Value > 0 &&
            coupon.UsageCount >= coupon.UsageLimit.Value)
        {
            return new CouponValidation(false, 0, "Kupon kullanım limiti doldu");
        }

        // Gün / saat penceresi (happy-hour kuponları)
        if (!WithinTimeOfDay(coupon, now))
            return new CouponValidation(false, 0, "Kupon bu saatte geçerli değil");
        if (!OnApplicableDay(coupon, now))
            return new CouponValidation(false, 0, "Kupon bugün geçerli değil");

        // Müşteri bazlı kontroller
        if (customerId is { } cid)
        {
            // "İlk kullanım" = müşterinin bitmiş seansı varsa kupon reddedilir.
            var notFirstTime = coupon.FirstTimeOnly
                && await _db.Sessions.AnyAsync(x => x.CustomerId == cid && x.EndedAt != null, ct);
            if (notFirstTime)
                return new CouponValidation(false, 0, "İlk kez kullanım kuponu (müşteri daha önce kullanmış)");

            if (coupon.UsagePerCustomer is > 0)
            {
                // Counts only usages stored in this local database, including ones not yet
                // uploaded.
                var usageCount = await _db.CouponUsages
                    .CountAsync(u => u.CouponId == coupon.Id && u.CustomerId == cid, ct);
                if (usageCount >= coupon.UsagePerCustomer.Value)
                    return new CouponValidation(false, 0, "Müşteri kullanım limiti doldu");
            }
        }

        // Minimum tutar kontrolü
        if (coupon.MinAmount.HasValue && amount < coupon.MinAmount.Value)
        {
            return new CouponValidation(false, 0,
                $"Minimum tutar ₺{coupon.MinAmount.Value:N2}");
        }

        // İndirim hesapla
        decimal discount = coupon.Type switch
        {
            "percentage" => amount * (coupon.Value / 100m),
            "fixed" => Math.Min(coupon.Value, amount),
            _ => 0m,
        };

        // Max indirim limiti
        if (coupon.MaxDiscount.HasValue && coupon.MaxDiscount.Value > 0 &&
            discount > coupon.MaxDiscount.Value)
        {
            discount = coupon.MaxDiscount.Value;
        }

        // Kuruş yuvarlaması
        discount = Math.Round(discount, 2, MidpointRounding.AwayFromZero);
        // Guards against a negative Value producing a negative discount.
        if (discount < 0) discount = 0;

        return new CouponValidation(true, discount, "Kupon geçerli", coupon.Code, coupon.Name);
    }

    /// <summary>Kupon kullanımını kaydet. <see cref="OutboxWriter.EnqueueCouponUsage"/> çağırır.</summary>
    public async Task RecordUsageAsync(string code, long? customerId, long? sessionId,
        decimal discount, CancellationToken ct,
        decimal basketTotal = 0m, string? sessionLocalUuid = null,
        long? orderId = null, string? orderLocalUuid = null)
    {
        var norm = (code ?? string.Empty).Trim().ToUpperInvariant();
        var all = await _db.Coupons.ToListAsync(ct);
        var coupon = all.FirstOrDefault(x => x.Code.ToUpperInvariant() == norm);

        // An unknown code is silently ignored, recording nothing.
        if (coupon is null) return;

        // The counter and usage row are only tracked here; nothing is persisted until the caller
        // saves the context.
        coupon.UsageCount++;

        var usage = new LocalCouponUsage
        {
            CouponId = coupon.Id,
            CustomerId = customerId,
            SessionId = sessionId,
            DiscountAmount = discount,
            CouponCode = coupon.Code,
            DiscountType = coupon.Type,
            BasketTotal = basketTotal,
            OrderId = orderId,
            CreatedAt = DateTimeOffset.UtcNow,
        };

        _db.CouponUsages.Add(usage);

        // Outbox'a kuyruğa al (sync motoru gönderir)
        OutboxWriter.EnqueueCouponUsage(_db, usage, coupon.Id, sessionLocalUuid, orderLocalUuid);
    }

    /// <summary>Saat penceresi gecerli mi (ValidFromTime/ValidToTime, yerel saat).</summary>
    private static bool WithinTimeOfDay(SnapshotCoupon c, DateTimeOffset now)
    {
        if (string.IsNullOrEmpty(c.ValidFromTime) || string.IsNullOrEmpty(c.ValidToTime)) return true;
        // An unparsable time string disables the hour check rather than rejecting the coupon.
        if (!TimeSpan.TryParse(c.ValidFromTime, out var from)
            || !TimeSpan.TryParse(c.ValidToTime, out var to)) return true;
        // Seconds are floored so a window ending at e.g. 18:00:00 still matches at 18:00:00.9; the
        // window uses terminal local time, and a window that wraps past midnight (from > to)
        // matches from its start time through midnight up to its end time.
        var t = TimeSpan.FromSeconds(Math.Floor(now.LocalDateTime.TimeOfDay.TotalSeconds));
        return from <= to ? (t >= from && t <= to) : (t >= from || t <= to);
    }

    /// <summary>Gun uygunlugu — "1,5,6" .NET DayOfWeek (0=Sun..6=Sat).</summary>
    private static bool OnApplicableDay(SnapshotCoupon c, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(c.ApplicableDays)) return true;
        // Entries that do not parse become -1, which matches no DayOfWeek; "1,x" still restricts
        // to Monday, while a list of only separators yields an empty set and allows every day.
        var days = c.ApplicableDays
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => int.TryParse(x, out var d) ? d : -1)
            .ToHashSet();
        return days.Count == 0 || days.Contains((int)now.LocalDateTime.DayOfWeek);
    }
}
