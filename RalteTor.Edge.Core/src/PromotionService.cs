using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;

namespace RalteTor.Edge.Core;

// Evaluates the catalog promotions known to the edge against a basket. While the
// device is online every active promotion is considered; while offline only non-limited,
// OfflineAllowed ones are, so a walk-in customer can still get an already-known discount
// at session start instead of being charged full price.
public sealed partial class PromotionService
{
    private readonly EdgeDbContext _db;
    // Only for the presence check below (the device's live cloud availability) — null means
    // "no remote store registered", which EvaluateAsync treats the same as "currently online".
    private readonly RemoteSessionStore? _remote;

    public PromotionService(EdgeDbContext db, RemoteSessionStore? remote = null)
    {
        _db = db;
        _remote = remote;
    }

    // A "limited" promotion has a usage cap / per-customer cap / first-time-only gate —
    // exactly the kind that must be server-enforced (an edge PC could replay it forever
    // while offline), so it's never applied offline no matter what its `offline_allowed`
    // flag says.
    private static bool IsLimited(SnapshotPromotion p)
        => (p.UsageLimit ?? 0) > 0 || (p.UsagePerCustomer ?? 0) > 0 || p.FirstTimeOnly;

    // `basketTotal` = what the customer is CURRENTLY paying — pass 0 at session-start
    // (nothing charged yet; the eventual basket isn't known at that point). A
    // MinBasket>0 promo is therefore never auto-suggested at session start. Picks the
    // SINGLE best applicable promotion (largest discount wins; ties go to higher
    // priority then the lower/older id).
    //
    // Offline safety: when the device is NOT cloud-connected, limited promotions
    // (UsageLimit / UsagePerCustomer / FirstTimeOnly) are skipped outright and only
    // promotions explicitly flagged OfflineAllowed are considered.
    public async Task<PromotionEvaluation> EvaluateAsync(decimal basketTotal, long? customerId, IReadOnlyCollection<long> categoryIds, CancellationToken ct)
    {
        var now = DateTimeOffset.Now;
        // Read once per evaluation, so a connectivity change mid-loop cannot mix online and
        // offline rules.
        bool online = _remote is null || _remote.Online;
        // Loads every promotion and filters in memory, so the whole set is evaluated against one
        // captured `now`.
        var all = await _db.Promotions.ToListAsync(ct);
        var candidates = all.Where(p => p.IsActive);

        PromotionEvaluation? best = null;
        SnapshotPromotion? bestPromo = null;  // tracked alongside `best` purely for tie-breaking

        foreach (var p in candidates)
        {
            // Offline gate: no cloud → only offline-safe, non-limited promotions.
            if (!online && IsLimited(p)) continue;
            // Applies in addition to the limited check above. An offline promo must be both
            // non-limited and flagged OfflineAllowed.
            if (!online && !p.OfflineAllowed) continue;
            // Both bounds are inclusive. A promo is still live at exactly StartsAt and at exactly
            // EndsAt.
            if (p.StartsAt is { } start && now < start) continue;
            if (p.EndsAt is { } end && now > end) continue;

            if (!OnApplicableDay(p, now) || !WithinTimeOfDay(p, now)) continue;
            // A null MinBasket means no minimum. Otherwise a basket equal to MinBasket qualifies.
            if (p.MinBasket is { } minB && basketTotal < minB) continue;
            if (!MatchesCategory(p, categoryIds)) continue;

            var discount = CalculateDiscount(p, basketTotal);
            // Zero discounts are dropped, so a promotion that yields nothing never becomes the
            // "best" one.
            if (discount <= 0m) continue;

            // bestPromo is always set together with best, so the null check only guards the tie
            // path. For equal discounts, a higher Priority wins, then the lower Id.
            if (best is null || discount > best.Discount
                || (discount == best.Discount && bestPromo is not null
                    && (p.Priority > bestPromo.Priority || (p.Priority == bestPromo.Priority && p.Id < bestPromo.Id))))
            {
                best = new PromotionEvaluation(true, p.Id, p.Name, discount, p.Type);
                bestPromo = p;
            }
        }

        // A default result with Applies=false and zero Discount, which QuoteAsync maps to
        // PromotionOffer.None.
        return best ?? new PromotionEvaluation(false, 0, string.Empty, 0m, string.Empty);
    }

    // The single best offer (EvaluateAsync's winner) shaped for the offer screen, with the
    // promotion's raw value looked up again. PromotionOffer.None when nothing applies.
    public async Task<PromotionOffer> QuoteAsync(decimal basketTotal, long? customerId, IReadOnlyCollection<long> categoryIds, CancellationToken ct)
    {
        var evaluation = await EvaluateAsync(basketTotal, customerId, categoryIds, ct);
        // Discount is re-checked in addition to Applies, so a zero amount can never produce an
        // active offer.
        if (!evaluation.Applies || evaluation.Discount <= 0m) return PromotionOffer.None;

        // A second read fetches the raw Value for display. If the row is gone, Value shows as 0
        // and IsUnbounded as false, while the discount amount still stands.
        var promo = await _db.Promotions.FindAsync(new object[] { evaluation.PromotionId }, ct);
        return new PromotionOffer(
            IsActive: true,
            PromotionId: evaluation.PromotionId,
            Name: evaluation.Name,
            DiscountType: evaluation.DiscountType,
            Value: promo?.Value ?? 0m,
            BaseAmount: basketTotal,
            DiscountAmount: evaluation.Discount,
            IsUnbounded: promo is not null && IsUnbounded(promo));
    }

    // Categories of everything already on this session's open tab. Distinct and
    // null-filtered — both a LocalOrderItem's ProductId and a SnapshotProduct's
    // CategoryId are nullable.
    public static async Task<List<long>> BasketCategoryIdsAsync(EdgeDbContext db, long sessionId, CancellationToken ct)
    {
        // Only items on "open" orders count, and items without a ProductId are dropped before the
        // product lookup.
        var productIds = await db.Orders
            .Where(o => o.SessionId == sessionId && o.Status == "open")
            .SelectMany(o => o.Items)
            .Where(i => i.ProductId != null)
            .Select(i => i.ProductId!.Value)
            .Distinct()
            .ToListAsync(ct);
        // An empty tab short-circuits the query, and the caller gets an empty list, which fails
        // every category-scoped promo.
        if (productIds.Count == 0) return new List<long>();

        var cats = await db.Products
            .Where(p => productIds.Contains(p.Id) && p.CategoryId != null)
            .Select(p => p.CategoryId!.Value)
            .ToListAsync(ct);
        // De-duplicated because several products can share one category.
        return cats.Distinct().ToList();
    }

    // "percentage" = share of basketTotal, "fixed" = flat amount capped at basketTotal;
    // either is clamped by MaxDiscount when set, rounded to 2 places and never negative.
    public static decimal CalculateDiscount(SnapshotPromotion promo, decimal basketTotal)
    {
        decimal discount = promo.Type switch
        {
            "percentage" => basketTotal * (promo.Value / 100m),
            "fixed" => Math.Min(promo.Value, basketTotal),
            _ => 0m
        };

        // A cap of 0 or below is ignored, treated as "no cap". Example: 20% of 80.00 = 16.00, and
        // with MaxDiscount 10 the result is 10.00.
        if (promo.MaxDiscount is { } cap && cap > 0m && discount > cap)
            discount = cap;

        // Rounding happens after capping. Example: 15% of 33.33 = 4.9995, which rounds to 5.00.
        discount = Math.Round(discount, 2, MidpointRounding.AwayFromZero);
        // Guards against a negative Value or basket yielding a negative discount.
        if (discount < 0m) discount = 0m;
        return discount;
    }

    // "Süresiz · sınırsız": no end date and no usage cap, overall or per customer.
    public static bool IsUnbounded(SnapshotPromotion promo) =>
        promo.EndsAt is null && promo.UsageLimit is null && promo.UsagePerCustomer is null;

    // Local redemption record plus an outbox event so the cloud can record it too. Does not
    // save or open its own transaction — that is left to the caller.
    public async Task RecordRedemptionAsync(long promotionId, long? customerId, long? sessionId, decimal discount, decimal basketTotal, CancellationToken ct, string? sessionLocalUuid = null)
    {
        var promo = await _db.Promotions.FindAsync(new object[] { promotionId }, ct);
        if (promo is null) return;
        // Mutates the tracked entity. This persists only when the caller calls SaveChanges,
        // together with the redemption and the outbox row.
        promo.UsageCount += 1;  // local tally only
        var redemption = new LocalPromotionRedemption
        {
            PromotionId = promotionId,
            CustomerId = customerId,
            SessionId = sessionId,
            DiscountAmount = discount,
            BasketTotal = basketTotal,
            CreatedAt = DateTimeOffset.UtcNow
        };
        _db.PromotionRedemptions.Add(redemption);
        // Queued in the same unit of work as the redemption, so both are saved or neither is.
        OutboxWriter.EnqueuePromotionRedemption(_db, redemption, promo.Id, promo.Name, promo.Type, sessionLocalUuid);
    }

    // Local time-of-day window, inclusive at both ends. Missing or malformed bounds ⇒ treated
    // as always-true (don't let bad config silently disable a promotion). "now" is truncated
    // to whole seconds before comparing.
    private static bool WithinTimeOfDay(SnapshotPromotion p, DateTimeOffset now)
    {
        if (string.IsNullOrEmpty(p.StartTime) || string.IsNullOrEmpty(p.EndTime)) return true;
        if (!TimeSpan.TryParse(p.StartTime, out var start) || !TimeSpan.TryParse(p.EndTime, out var end)) return true;
        // Flooring to seconds makes an EndTime of 18:00:00 still match at 18:00:00.9.
        var nowOfDay = TimeSpan.FromSeconds(Math.Floor(now.LocalDateTime.TimeOfDay.TotalSeconds));
        return start <= end
            ? nowOfDay >= start && nowOfDay <= end
            : nowOfDay >= start || nowOfDay <= end;
    }

    // Day-of-week gate. DateTime.DayOfWeek gives 0=Sun..6=Sat; DaysOfWeekCsv uses
    // 1=Mon..7=Sun. Remap first, then compare. Empty/whitespace CSV ⇒ applies every day.
    private static bool OnApplicableDay(SnapshotPromotion p, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(p.DaysOfWeekCsv)) return true;
        var days = p.DaysOfWeekCsv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => int.TryParse(x, out var d) ? d : -1)
            .ToHashSet();
        int isoDay = (int)now.LocalDateTime.DayOfWeek;
        // Sunday is 0 in DayOfWeek and 7 in the CSV. Monday..Saturday (1..6) need no change.
        if (isoDay == 0) isoDay = 7;
        return days.Count == 0 || days.Contains(isoDay);
    }

    // "" ⇒ all categories are in scope. Otherwise, "is at least one of this basket's
    // categories listed" (set intersection — a basket can span several categories).
    // `categoryIds` = distinct categories of the live basket (BasketCategoryIdsAsync).
    // With an empty basket a category-scoped promo evaluates as inapplicable.
    private static bool MatchesCategory(SnapshotPromotion p, IReadOnlyCollection<long> categoryIds)
    {
        if (string.IsNullOrWhiteSpace(p.ApplicableCategoriesCsv)) return true;
        var cats = p.ApplicableCategoriesCsv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => long.TryParse(x, out var v) ? v : -1L)
            .ToHashSet();
        if (cats.Count == 0) return true;
        // True if any basket category is listed. An empty basket returns false here.
        return categoryIds.Any(cats.Contains);
    }
}
