/*
 * Builds a read-only discount catalog of promotions, coupons and customer campaigns, each row
 * tagged with an eligibility state and a Turkish message for the current local moment. GetAsync
 * loads every row without change tracking and totals the local redemption and usage records per
 * promotion and per coupon. It then sends each row through a Project overload, which copies its
 * fields and calls the matching eligibility check. Each check runs its conditions in a fixed order
 * and returns the first one that fails, using the shared helpers at the bottom for day lists and
 * time ranges.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;

namespace RalteTor.Edge.Core;

public sealed class DiscountCatalogService(
    EdgeDbContext db,
    RemoteSessionStore remote,
    TimeProvider clock)
{
    /// <summary>
    /// Promotions are listed by descending Priority, coupons by Name and campaigns by descending
    /// DiscountPercent, each with Id as the tie-breaker so the order is stable. remote.Online is
    /// read once for the view flag and again for each projected promotion and coupon row.
    /// </summary>
    public async Task<DiscountCatalogView> GetAsync(CancellationToken ct = default)
    {
        // Every eligibility check in this call compares against this single instant, so all rows
        // are judged at the same moment.
        var now = clock.GetLocalNow();
        var promotions = await db.Promotions
            .AsNoTracking()
            .OrderByDescending(row => row.Priority)
            .ThenBy(row => row.Id)
            .ToListAsync(ct);
        var coupons = await db.Coupons
            .AsNoTracking()
            .OrderBy(row => row.Name)
            .ThenBy(row => row.Id)
            .ToListAsync(ct);
        // Campaigns are fetched in full and then sorted in memory rather than in the query.
        var campaigns = (await db.CustomerCampaigns.AsNoTracking().ToListAsync(ct))
            .OrderByDescending(row => row.DiscountPercent)
            .ThenBy(row => row.Id)
            .ToList();
        // Every redemption row counts toward Count, including zero-discount rows; for example,
        // amounts 10, 0 and 5 for one promotion give Count 3 and Discount 15.
        var promotionTotals = (await db.PromotionRedemptions.AsNoTracking()
                .Select(row => new { row.PromotionId, row.DiscountAmount })
                .ToListAsync(ct))
            .GroupBy(row => row.PromotionId)
            .ToDictionary(group => group.Key,
                group => new LocalTotal(group.Count(), group.Sum(row => row.DiscountAmount)));
        // Unlike promotions, Count here skips rows whose DiscountAmount is zero or less, while the
        // sum still includes them; the same amounts 10, 0 and 5 give Count 2 and Discount 15.
        var couponTotals = (await db.CouponUsages.AsNoTracking()
                .Select(row => new { row.CouponId, row.DiscountAmount })
                .ToListAsync(ct))
            .GroupBy(row => row.CouponId)
            .ToDictionary(group => group.Key,
                group => new LocalTotal(group.Count(row => row.DiscountAmount > 0), group.Sum(row => row.DiscountAmount)));
        // A promotion or coupon with no local records gets a null total from GetValueOrDefault,
        // which the Project overloads turn into 0 and 0m.
        return new DiscountCatalogView(
            now,
            remote.Online,
            promotions.Select(row => Project(row, promotionTotals.GetValueOrDefault(row.Id), remote.Online, now)).ToList(),
            coupons.Select(row => Project(row, couponTotals.GetValueOrDefault(row.Id), remote.Online, now)).ToList(),
            campaigns.Select(row => Project(row, now)).ToList());
    }

    private static PromotionCatalogRow Project(
        SnapshotPromotion promotion,
        LocalTotal? total,
        bool online,
        DateTimeOffset now)
    {
        var eligibility = PromotionEligibility(promotion, online, now);
        // The last argument marks unbounded promotions through PromotionService.IsUnbounded.
        return new PromotionCatalogRow(
            promotion.Id, promotion.Name, promotion.Type, promotion.Value, promotion.MaxDiscount, promotion.MinBasket,
            promotion.StartsAt, promotion.EndsAt, promotion.DaysOfWeekCsv, promotion.StartTime, promotion.EndTime,
            promotion.OfflineAllowed, promotion.UsageCount, total?.Count ?? 0, total?.Discount ?? 0m,
            eligibility.State, eligibility.Message, PromotionService.IsUnbounded(promotion));
    }

    private static CouponCatalogRow Project(
        SnapshotCoupon coupon,
        LocalTotal? total,
        bool online,
        DateTimeOffset now)
    {
        var eligibility = CouponEligibility(coupon, online, now);
        return new CouponCatalogRow(
            coupon.Id, coupon.Name, coupon.Type, coupon.Value, coupon.MinAmount, coupon.MaxDiscount,
            coupon.StartsAt, coupon.EndsAt, coupon.UsageCount, total?.Count ?? 0, total?.Discount ?? 0m,
            eligibility.State, eligibility.Message);
    }

    private static CustomerCampaignCatalogRow Project(SnapshotCustomerCampaign campaign, DateTimeOffset now)
    {
        var eligibility = CampaignEligibility(campaign, now);
        return new CustomerCampaignCatalogRow(
            campaign.Id, campaign.Name, campaign.Type, campaign.DiscountPercent, campaign.DaysOfWeekCsv,
            campaign.StartTime, campaign.EndTime, campaign.StartsOn, campaign.EndsOn,
            campaign.StacksWithVisitDiscount, eligibility.State, eligibility.Message);
    }

    /// <summary>
    /// Order matters, because the first matching state wins: an inactive promotion reports inactive
    /// even when offline, and offline restrictions hide date and schedule problems.
    /// </summary>
    private static (string State, string Message) PromotionEligibility(
        SnapshotPromotion promotion,
        bool online,
        DateTimeOffset now)
    {
        if (!promotion.IsActive) return ("inactive", "Bulutta pasif.");
        if (!online && !promotion.OfflineAllowed) return ("offline_unavailable", "Çevrimdışı kullanıma izin verilmiyor.");
        // Without a connection, usage limits cannot be checked against the cloud, so any limited
        // promotion is reported as unavailable.
        if (!online && IsLimited(promotion)) return ("offline_unavailable", "Limitli promosyon çevrimdışı doğrulanamaz.");
        // Dates are shown in the machine's local zone in "dd MMM HH:mm" form.
        if (promotion.StartsAt is { } start && now < start) return ("upcoming", $"{start.ToLocalTime():dd MMM HH:mm} tarihinde başlayacak.");
        if (promotion.EndsAt is { } end && now > end) return ("expired", $"{end.ToLocalTime():dd MMM HH:mm} tarihinde sona erdi.");
        if (!MatchesIsoDay(promotion.DaysOfWeekCsv, now)) return ("outside_schedule", "Bugün geçerli değil.");
        if (!MatchesTime(promotion.StartTime, promotion.EndTime, now, allowMidnightWrap: true)) return ("outside_schedule", "Şu an saat aralığı dışında.");
        // When a rule depends on the basket or the customer, the outcome stays open until
        // checkout, so the row is marked checkout_context instead of eligible_now.
        if (promotion.MinBasket is > 0
            || !string.IsNullOrWhiteSpace(promotion.ApplicableCategoriesCsv)
            || promotion.FirstTimeOnly
            || promotion.UsagePerCustomer > 0)
        {
            return ("checkout_context", "Sepet veya müşteri bilgisiyle ödeme ekranında kesinleşir.");
        }

        return ("eligible_now", "Mevcut zaman ve bağlantı koşullarında uygulanabilir.");
    }

    /// <summary>
    /// This mirrors the promotion check, with three differences: there is no OfflineAllowed flag,
    /// exhausted global limits are caught, and days are numbered with Sunday as 0.
    /// </summary>
    private static (string State, string Message) CouponEligibility(
        SnapshotCoupon coupon,
        bool online,
        DateTimeOffset now)
    {
        if (!coupon.IsActive) return ("inactive", "Bulutta pasif.");
        if (!online && IsLimited(coupon)) return ("offline_unavailable", "Limitli kupon çevrimdışı doğrulanamaz.");
        if (coupon.StartsAt is { } start && now < start) return ("upcoming", $"{start.ToLocalTime():dd MMM HH:mm} tarihinde başlayacak.");
        if (coupon.EndsAt is { } end && now > end) return ("expired", $"{end.ToLocalTime():dd MMM HH:mm} tarihinde sona erdi.");
        // A limit of 5 with UsageCount 5 gives limit_reached, while a null or zero limit skips
        // this check.
        if (coupon.UsageLimit is > 0 && coupon.UsageCount >= coupon.UsageLimit) return ("limit_reached", "Kullanım limiti doldu.");
        if (!MatchesSundayZeroDay(coupon.ApplicableDays, now)) return ("outside_schedule", "Bugün geçerli değil.");
        if (!MatchesTime(coupon.ValidFromTime, coupon.ValidToTime, now, allowMidnightWrap: true)) return ("outside_schedule", "Şu an saat aralığı dışında.");
        if (coupon.MinAmount is > 0 || coupon.FirstTimeOnly || coupon.UsagePerCustomer > 0)
            return ("checkout_context", "Sepet veya müşteri bilgisiyle kod doğrulamasında kesinleşir.");

        return ("eligible_now", "Kod girildiğinde mevcut koşullarda doğrulanabilir.");
    }

    /// <summary>
    /// Any failed date window is reported as upcoming only when StartsOn falls on a later calendar
    /// date than now; every other failure is reported as expired.
    /// </summary>
    private static (string State, string Message) CampaignEligibility(
        SnapshotCustomerCampaign campaign,
        DateTimeOffset now)
    {
        if (!campaign.IsActive) return ("inactive", "Bulutta pasif.");
        if (!CustomerCampaignService.IsWithinDateWindow(campaign, now))
            return campaign.StartsOn is { } starts && now.Date < starts.Date
                ? ("upcoming", $"{starts.ToLocalTime():dd MMM} tarihinde başlayacak.")
                : ("expired", "Kampanya tarih aralığı sona erdi.");
        // Birthday campaigns return before the schedule check, because they depend on the
        // customer's birth date.
        if (campaign.Type == "birthday")
            return ("customer_context", "Müşterinin doğum tarihiyle ödeme ekranında kesinleşir.");
        if (!CustomerCampaignService.MatchesMoment(campaign, now))
            return ("outside_schedule", "Şu an kampanya zaman aralığı dışında.");

        return ("eligible_now", "Mevcut zamanda uygun oturumlara teklif edilir.");
    }

    /// <summary>
    /// Any one of these three rules marks the promotion as limited, since each one needs usage
    /// history to verify.
    /// </summary>
    private static bool IsLimited(SnapshotPromotion promotion)
        => promotion.UsageLimit is > 0 || promotion.UsagePerCustomer is > 0 || promotion.FirstTimeOnly;

    private static bool IsLimited(SnapshotCoupon coupon)
        => coupon.UsageLimit is > 0 || coupon.UsagePerCustomer is > 0 || coupon.FirstTimeOnly;

    /// <summary>
    /// Days use ISO numbering, Monday 1 through Sunday 7, so a list of "1,7" matches Mondays and
    /// Sundays. An empty or blank list places no restriction.
    /// </summary>
    private static bool MatchesIsoDay(string daysCsv, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(daysCsv)) return true;
        var day = now.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)now.DayOfWeek;
        return ParseDays(daysCsv).Contains(day);
    }

    /// <summary>
    /// This uses DayOfWeek numbering with Sunday as 0, so "0,6" means weekends; a blank list
    /// matches every day.
    /// </summary>
    private static bool MatchesSundayZeroDay(string daysCsv, DateTimeOffset now)
        => string.IsNullOrWhiteSpace(daysCsv) || ParseDays(daysCsv).Contains((int)now.DayOfWeek);

    /// <summary>
    /// Entries that are not numbers or are negative are dropped, so " 1, x,3" gives {1, 3}. Numbers
    /// outside the day range are kept but never match.
    /// </summary>
    private static HashSet<int> ParseDays(string value)
        => value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(part => int.TryParse(part, out var day) ? day : -1)
            .Where(day => day >= 0)
            .ToHashSet();

    /// <summary>
    /// If either bound fails to parse as a TimeSpan, no time restriction applies. When start equals
    /// end, only that exact time of day matches.
    /// </summary>
    private static bool MatchesTime(string startText, string endText, DateTimeOffset now, bool allowMidnightWrap)
    {
        if (!TimeSpan.TryParse(startText, out var start) || !TimeSpan.TryParse(endText, out var end))
            return true;
        var current = now.TimeOfDay;
        // Both ends of the range are inclusive. Every caller here passes allowMidnightWrap true,
        // so a range like 22:00-02:00, where end comes before start, matches either side of
        // midnight.
        return allowMidnightWrap && end < start
            ? current >= start || current <= end
            : current >= start && current <= end;
    }

    /// <summary>
    /// Holds the record count and summed discount for one promotion or coupon.
    /// </summary>
    private sealed record LocalTotal(int Count, decimal Discount);
}
