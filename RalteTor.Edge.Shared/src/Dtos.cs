/*
 * Declares two immutable positional records holding tariff schedule and coupon values, with no
 * behavior; trailing parameters have defaults, so callers may omit them.
 */
using System;

namespace RalteTor.Edge.Shared;

/// <summary>
/// When omitted, OpeningFee is zero and MinCharge is null.
/// </summary>
public sealed record TariffScheduleDto(
    long Id,
    long TariffId,
    int? DayOfWeek,
    string StartTime,
    string EndTime,
    decimal Price,
    bool IsActive,
    decimal OpeningFee = 0m,
    decimal? MinCharge = default);

/// <summary>
/// String parameters left out default to null, UsageCount to zero and FirstTimeOnly to false.
/// </summary>
public sealed record CouponDto(
    long Id,
    string Code,
    string Name,
    string Type,
    decimal Value,
    decimal? MinAmount,
    decimal? MaxDiscount,
    bool IsActive,
    DateTimeOffset? StartsAt,
    DateTimeOffset? EndsAt,
    int? UsageLimit = default,
    int UsageCount = 0,
    string ValidFromTime = default,
    string ValidToTime = default,
    string ApplicableDays = default,
    bool FirstTimeOnly = false,
    int? UsagePerCustomer = default);
