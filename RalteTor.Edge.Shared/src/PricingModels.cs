/*
 * Two immutable positional records carry promotion and customer campaign state as plain data.
 */
namespace RalteTor.Edge.Shared;

/// <summary>
/// Record equality compares the list members by reference, so equal contents in distinct lists make
/// two instances unequal.
/// </summary>
public sealed record PromotionStateInput(
    long Id,
    string PublicId,
    int Revision,
    string Name,
    string Type,
    decimal Value,
    decimal? MaxDiscount,
    decimal? MinBasket,
    DateTimeOffset? StartsAt,
    DateTimeOffset? EndsAt,
    IReadOnlyList<int> DaysOfWeek,
    string? StartTime,
    string? EndTime,
    IReadOnlyList<long> ApplicableCategories,
    bool OfflineAllowed,
    int? UsageLimit,
    int? UsagePerCustomer,
    bool FirstTimeOnly,
    int Priority,
    bool IsActive);

/// <summary>
/// DaysOfWeek likewise takes part in equality by reference only.
/// </summary>
public sealed record CustomerCampaignStateInput(
    long Id,
    string PublicId,
    int Revision,
    string Name,
    string Type,
    decimal DiscountPercent,
    IReadOnlyList<int> DaysOfWeek,
    string? StartTime,
    string? EndTime,
    DateTimeOffset? StartsOn,
    DateTimeOffset? EndsOn,
    bool StacksWithVisitDiscount,
    bool IsActive);
