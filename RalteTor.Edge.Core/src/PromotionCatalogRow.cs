/*
 * One promotion in the discount catalog. It carries the promotion's terms: type, value, an
 * optional cap and minimum basket, an optional date window, and weekday and time strings. It also
 * holds offline permission, cloud and local usage counts, the local discount total and an
 * eligibility verdict.
 */
using System;

namespace RalteTor.Edge.Core;

public sealed record PromotionCatalogRow(
    long                  Id,
    string                Name,
    string                Type,
    decimal               Value,
    decimal?              MaxDiscount,
    decimal?              MinBasket,
    DateTimeOffset?       StartsAt,
    DateTimeOffset?       EndsAt,
    string?               DaysOfWeek,
    string?               StartTime,
    string?               EndTime,
    bool                  OfflineAllowed,
    int                   CloudUsageCount,
    int                   LocalUsageCount,
    decimal               LocalDiscountTotal,
    string                Eligibility,
    string?               EligibilityReason,
    bool                  IsUnbounded);
