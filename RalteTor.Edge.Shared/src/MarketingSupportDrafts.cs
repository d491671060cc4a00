using System;
using System.Collections.Generic;

namespace RalteTor.Edge.Shared;

/// <summary>
/// In-flight "Create promotion" form.
/// </summary>
public sealed record PromotionDraft(
    string Name,
    string Type = "percentage",
    decimal Value = 0m,
    decimal? MaxDiscount = null,
    decimal? MinBasket = null,
    DateTimeOffset? StartsAt = null,
    DateTimeOffset? EndsAt = null,
    IReadOnlyList<int>? DaysOfWeek = null,
    string? StartTime = null,
    string? EndTime = null,
    IReadOnlyList<long>? ApplicableCategories = null,
    bool OfflineAllowed = false,
    int? UsageLimit = null,
    int? UsagePerCustomer = null,
    bool FirstTimeOnly = false,
    int Priority = 0,
    bool IsActive = true);

/// <summary>
/// In-flight "Create campaign" form for a customer campaign.
/// </summary>
public sealed record CustomerCampaignDraft(
    string Name,
    string Type = "happy_hour",
    decimal DiscountPercent = 0m,
    IReadOnlyList<int>? DaysOfWeek = null,
    string? StartTime = null,
    string? EndTime = null,
    DateTimeOffset? StartsOn = null,
    DateTimeOffset? EndsOn = null,
    bool StacksWithVisitDiscount = true,
    bool IsActive = true);
