using System;

namespace RalteTor.Edge.Core;

/// <summary>
/// Read-only snapshot of a discount coupon, with cloud metadata joined to local
/// per-site usage so the operator sees both in one row.
/// </summary>
/// <param name="Id">Cloud coupon id.</param>
/// <param name="Name">Display name.</param>
/// <param name="Type">Discount type as reported by the cloud.</param>
/// <param name="Value">Discount amount; semantics depend on Type.</param>
/// <param name="MinAmount">Minimum charge required to apply; <c>null</c> = no minimum.</param>
/// <param name="MaxDiscount">Cap on computed discount; <c>null</c> = no cap.</param>
/// <param name="StartsAt">Earliest moment the coupon is redeemable; <c>null</c> = no start.</param>
/// <param name="EndsAt">Latest moment the coupon is redeemable; <c>null</c> = no expiry.</param>
/// <param name="CloudUsageCount">Total redemptions as reported by the cloud.</param>
/// <param name="LocalUsageCount">Redemptions observed locally.</param>
/// <param name="LocalDiscountTotal">Sum of discounts granted locally.</param>
/// <param name="Eligibility">Local eligibility classification.</param>
/// <param name="EligibilityReason">Human-readable reason for the eligibility verdict.</param>
public sealed record CouponCatalogRow(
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
    string? EligibilityReason);
