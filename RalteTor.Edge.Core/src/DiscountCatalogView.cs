/*
 * Discount catalog snapshot at one moment, with an online flag and lists of promotions, coupons
 * and customer campaigns.
 */
using System;
using System.Collections.Generic;

namespace RalteTor.Edge.Core;

public sealed record DiscountCatalogView(
    DateTimeOffset GeneratedAt,
    bool          Online,
    IReadOnlyList<PromotionCatalogRow>      Promotions,
    IReadOnlyList<CouponCatalogRow>         Coupons,
    IReadOnlyList<CustomerCampaignCatalogRow> CustomerCampaigns);
