using System;
using System.Collections.Generic;

namespace RalteTor.Edge.Shared;

/// <summary>
/// A branch promotion as the owner dashboard sees it — its full definition
/// plus the sync state of its latest local copy.
/// </summary>
public sealed record PromotionManageView(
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
    string StartTime,
    string EndTime,
    IReadOnlyList<long> ApplicableCategories,
    bool OfflineAllowed,
    int? UsageLimit,
    int? UsagePerCustomer,
    bool FirstTimeOnly,
    int Priority,
    bool IsActive,
    int UsageCount,
    bool LocalOnly,
    string SyncState,
    long? OpenConflictId,
    int PendingOps);
