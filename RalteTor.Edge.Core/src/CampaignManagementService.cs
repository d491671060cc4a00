/*
 * Works out which customer campaign applies to a session, and how visit, campaign and promotion
 * discounts are combined into one checkout result. ComputeForSessionAsync first checks the
 * loyalty-verification setting and the session's proof. It then calls ComputeAsync, which takes
 * the winning campaign from BestCampaignAsync and turns its percentage into an amount. Combine
 * merges that offer with the visit and promotion offers into a SessionDiscountOffers.
 * DefaultCheckoutLines then produces the labelled lines to deduct.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;

namespace RalteTor.Edge.Core;

public sealed record SessionDiscountOffers(
    VisitDiscountOffer Visit,
    CampaignOffer Campaign,
    bool VisitApplies,
    bool CampaignApplies,
    PromotionOffer? Promotion = null,
    bool PromotionApplies = false,
    bool VerificationRequired = false,
    bool CustomerVerified = true,
    string? VerificationBlockReason = null)
{
    /// <summary>
    /// The promotion is never counted here, so Any can be false while DefaultCheckoutLines still
    /// returns a promotion line.
    /// </summary>
    public decimal TotalDiscount =>
        (VisitApplies ? Visit.DiscountAmount : 0m) +
        (CampaignApplies ? Campaign.DiscountAmount : 0m);
    public bool Any => TotalDiscount > 0m;

    /// <summary>
    /// Varsayılan ödeme indirim satırları: uygulanan ziyaret ve kampanya indirimleri;
    /// ikisi de yoksa uygulanan promosyon (brüt tutarla sınırlı).
    /// </summary>
    public IReadOnlyList<DiscountPreviewLine> DefaultCheckoutLines(decimal gross)
    {
        var list = new List<DiscountPreviewLine>();
        if (VisitApplies)
        {
            list.Add(new DiscountPreviewLine(
                $"Ziyaret indirimi ({Visit.VisitNumber}. ziyaret) %{Pct(Visit.DiscountPercent)}",
                Visit.DiscountAmount));
        }

        if (CampaignApplies)
        {
            list.Add(new DiscountPreviewLine(Campaign.CampaignName + " %" + Pct(Campaign.DiscountPercent), Campaign.DiscountAmount));
        }

        // The promotion is only a fallback: it is listed only when neither the visit nor the
        // campaign discount produced a line.
        if (list.Count == 0 && PromotionApplies && Promotion is { IsActive: true, DiscountAmount: > 0 } promo)
        {
            // Percentage promotions show their value as a percent; any other type shows a
            // Turkish-formatted lira amount, for example 25 becomes "25,00 TL".
            var vText = promo.DiscountType == "percentage" ? "%" + Pct(promo.Value) : promo.Value.ToString("N2", Tr) + " TL";
            list.Add(new DiscountPreviewLine(
                $"Promosyon: {promo.Name} ({vText})",
                Math.Clamp(promo.DiscountAmount, 0m, Math.Max(0m, gross))));
        }
        return list;
    }

    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Drops trailing zeros and uses a comma as the decimal separator, so 12.50 becomes "12,5" and
    /// 10.00 becomes "10".
    /// </summary>
    private static string Pct(decimal percent) => percent.ToString("0.##", Tr);
}

/// <summary>Düşülecek her indirimin (ziyaret/kampanya/promosyon) adı + düşülecek tutar.</summary>
public sealed record DiscountPreviewLine(string Label, decimal Amount);

/// <summary>
/// Müşteri kampanya hesabı.
///
/// Hangi kampanya uygulanır? Müşterinin doğum günü bilgisine +
/// oturum başlangıç anına göre aktif kampanyalar değerlendirilir. Birden fazla
/// eşleşirse en yüksek yüzdeli olan kazanır.
/// </summary>
public sealed class CustomerCampaignService
{
    private readonly EdgeDbContext _db;
    public CustomerCampaignService(EdgeDbContext db) => _db = db;

    /// <summary>
    /// Verilen oturum başlangıcı + opsiyonel müşteri için en uygun kampanya.
    /// Hiçbir kampanya eşleşmiyorsa null döner.
    /// </summary>
    public async Task<SnapshotCustomerCampaign?> BestCampaignAsync(
        DateTimeOffset arrivedAt,
        long? customerId,
        DateTimeOffset now,
        CancellationToken ct = default)
    {
        // Every campaign is loaded and filtered in memory, so the type and time checks below run
        // as plain C#.
        var campaigns = await _db.CustomerCampaigns.AsNoTracking().ToListAsync(ct);
        // Sorting by percent descending, then by Id, makes the first match the highest discount,
        // with the older Id winning a tie.
        var candidates = campaigns
            .Where(c => c.IsActive && c.DiscountPercent > 0)
            .OrderByDescending(c => c.DiscountPercent)
            .ThenBy(c => c.Id)
            .ToList();

        // Müşteri bilgisi (doğum günü) — tek seferlik yükle.
        var hasBirthdayToday = customerId.HasValue
            && await HasBirthdayTodayAsync(customerId.Value, now, ct);
        foreach (var campaign in candidates)
        {
            // The date window is checked against now, while time-of-day and weekday rules below
            // are checked against the arrival moment.
            if (!IsWithinDateWindow(campaign, now)) continue;

            // Birthday campaigns ignore weekday and time rules entirely; every other type goes
            // through MatchesMoment.
            var typeMatch = campaign.Type == TypeBirthday
                ? hasBirthdayToday
                : MatchesMoment(campaign, arrivedAt);
            if (!typeMatch) continue;

            return campaign;
        }

        return null;
    }

    /// <summary>
    /// Sunucu-tarafı kampanya hesabı — oturum varlığından + mevcut taban
    /// bedel ile kampanya teklifi. Sadakat doğrulaması gerekiyorsa ve oturumda geçerli
    /// müşteri kanıtı yoksa teklif verilmez.
    /// </summary>
    public async Task<CampaignOffer> ComputeForSessionAsync(
        long sessionId,
        decimal baseAmount,
        DateTimeOffset now,
        CancellationToken ct = default)
    {
        var session = await _db.Sessions.FindAsync([sessionId], ct);
        if (session is null) return NoOffer;
        var verificationRequired = await SettingsService.LoyaltyVerificationRequiredAsync(_db, ct);
        // Without verification, a missing or expired customer proof yields no campaign even if one
        // would otherwise match.
        if (verificationRequired && !SessionService.HasValidCustomerBenefitProof(session, now))
        {
            return NoOffer;
        }
        // The session start is used as the arrival moment, so happy-hour style rules follow when
        // the session began, not when it is billed.
        return await ComputeAsync(session.StartedAt, session.CustomerId, baseAmount, now, ct);
    }

    public async Task<CampaignOffer> ComputeAsync(
        DateTimeOffset arrivedAt,
        long? customerId,
        decimal baseAmount,
        DateTimeOffset now,
        CancellationToken ct = default)
    {
        // Aktif eşleşen kampanya varsa yüzde indirim uygula.
        var best = await BestCampaignAsync(arrivedAt, customerId, now, ct);
        if (best is null)
        {
            return NoOffer;
        }
        // Rounds to two decimals with halves away from zero: a base of 125.50 at 15% gives 18.825,
        // which becomes 18.83.
        var discount = Math.Round(baseAmount * best.DiscountPercent / 100m, 2, MidpointRounding.AwayFromZero);
        return new CampaignOffer(true, best.Id, best.Name, best.Type,
            best.DiscountPercent, baseAmount, discount, best.StacksWithVisitDiscount);
    }

    /// <summary>Toplam indirim kuralı — kampanya stacks_with_visit_discount=false ise
    /// ziyaret indirimine üstüne binmez; daha yüksek olanı seçilir.</summary>
    public static SessionDiscountOffers Combine(
        VisitDiscountOffer visit,
        CampaignOffer campaign,
        PromotionOffer? promotion = null,
        bool promotionEligible = false,
        bool verificationRequired = false,
        bool customerVerified = true,
        string? verificationBlockReason = null)
    {
        var visitApplies = visit.IsActive && visit.DiscountAmount > 0;
        var campaignApplies = campaign.IsActive && campaign.DiscountAmount > 0;

        // When the campaign does not stack, only the larger discount survives; on a tie (for
        // example 20 and 20) the campaign is kept and the visit discount is dropped.
        if (visitApplies && campaignApplies && !campaign.StacksWithVisitDiscount)
        {
            if (campaign.DiscountAmount >= visit.DiscountAmount) visitApplies = false;
            else campaignApplies = false;
        }

        var promo = promotion ?? PromotionOffer.None;
        // The promotion is marked applicable only when the caller says it is eligible; Combine
        // does no eligibility check of its own.
        var promotionApplies = promotionEligible
            && promo is { IsActive: true, DiscountAmount: > 0 };

        return new SessionDiscountOffers(visit, campaign, visitApplies, campaignApplies,
            promo, promotionApplies, verificationRequired, customerVerified, verificationBlockReason);
    }

    /// <summary>
    /// An inactive offer with zero amounts, so Combine never applies it; its stacking flag is true.
    /// </summary>
    private static readonly CampaignOffer NoOffer = new(
        false, 0, string.Empty, string.Empty, 0m, 0m, 0m, true);

    private async Task<bool> HasBirthdayTodayAsync(long customerId, DateTimeOffset now, CancellationToken ct)
    {
        var customer = await _db.Customers.FindAsync([customerId], ct);
        if (customer?.BirthDate is null) return false;
        var localNow = now.LocalDateTime;
        var birth = customer.BirthDate.Value.LocalDateTime;
        // Only the month and day in local time are compared, so a 29 February birth date matches
        // only in leap years.
        return birth.Month == localNow.Month && birth.Day == localNow.Day;
    }

    public const string TypeHappyHour = "happy_hour";
    public const string TypeBirthday = "birthday";

    public static bool IsWithinDateWindow(SnapshotCustomerCampaign campaign, DateTimeOffset now)
    {
        var localToday = DateOnly.FromDateTime(now.LocalDateTime);
        // Both bounds are inclusive whole local days; a missing StartsOn or EndsOn leaves that
        // side open.
        if (campaign.StartsOn is { } start && localToday < DateOnly.FromDateTime(start.LocalDateTime))
            return false;
        if (campaign.EndsOn is { } end && localToday > DateOnly.FromDateTime(end.LocalDateTime))
            return false;
        return true;
    }

    public static bool MatchesMoment(SnapshotCustomerCampaign campaign, DateTimeOffset moment)
    {
        var localMoment = moment.LocalDateTime;
        if (!string.IsNullOrWhiteSpace(campaign.DaysOfWeekCsv))
        {
            var days = campaign.DaysOfWeekCsv
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(static x => int.TryParse(x, out var i) ? i : -1)
                .ToHashSet();
            // Day numbers follow DayOfWeek, where Sunday is 0 and Saturday is 6.
            if (days.Count > 0 && !days.Contains((int)localMoment.DayOfWeek))
                return false;
        }

        // If either time bound is missing or cannot be parsed, the campaign has no time-of-day
        // limit.
        if (!TryMinuteOfDay(campaign.StartTime, out var fromMinute) || !TryMinuteOfDay(campaign.EndTime, out var toMinute))
            return true;

        var momentMinute = localMoment.Hour * 60 + localMoment.Minute;
        // A start later than the end means the window wraps past midnight: 22:00–02:00 gives 1320
        // and 120, so 23:30 (1410) and 01:00 (60) match but 12:00 does not. Both ends are
        // inclusive to the minute.
        return fromMinute <= toMinute
            ? momentMinute >= fromMinute && momentMinute <= toMinute
            : momentMinute >= fromMinute || momentMinute <= toMinute;
    }

    private static bool TryMinuteOfDay(string? time, out int minutes)
    {
        minutes = 0;
        if (string.IsNullOrWhiteSpace(time) || !TimeSpan.TryParse(time, out var ts))
            return false;
        // Seconds are discarded, so "18:30:45" gives 1110.
        minutes = ts.Hours * 60 + ts.Minutes;
        return true;
    }
}
