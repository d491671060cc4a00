/*
 * Immutable records carry coupon and customer-campaign catalog entries, each pairing discount
 * terms and validity windows with an eligibility verdict and its reason string.
 */
namespace RalteTor.Edge.UI;

/// <summary>
/// Usage is split into cloud and local counts; amount limits and dates are nullable, so may be
/// absent.
/// </summary>
internal sealed record CouponCatalogDto(
    long Id,
    string Name,
    string Type,
    decimal Value,
    decimal? MinAmount,
    decimal? MaxDiscount,
    DateTimeOffset? StartsAt,
    DateTimeOffset? EndsAt,
    int CloudUsageCount,
    int LocalUsageCount,
    decimal LocalDiscountTotal,
    string Eligibility,
    string EligibilityReason);

/// <summary>
/// Weekday and time-of-day schedule fields stay raw strings; nothing here parses or validates them.
/// </summary>
internal sealed record CustomerCampaignCatalogDto(
    long Id,
    string Name,
    string Type,
    decimal DiscountPercent,
    string DaysOfWeek,
    string StartTime,
    string EndTime,
    DateTimeOffset? StartsOn,
    DateTimeOffset? EndsOn,
    bool StacksWithVisitDiscount,
    string Eligibility,
    string EligibilityReason);
