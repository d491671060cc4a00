namespace RalteTor.Edge.Shared;

/// <summary>
/// Frozen, negative-AC-free read projection the customer "Campanias" screen binds from
/// (RalteTor.Kiosk CustomerCampaignManagePage / CustomerCampaignManageViewModel)
/// instead of a raw <c>OfflineCampaign</c> entity -- else
/// per the project's "never bind raw entities over frozen consumer contracts" rule <c>Id</c>,
/// <c>PublicId</c> and <c>ServerRevision</c> would be pinned as breaking API surface.
///
/// <c>DaysOfWeek</c> is the campaign's active weekdays as ISO 8601 day-of-week numbers
/// (1=Monday .. 7=Sunday) -- the SAME numbering <c>CustomerCampaignRepository</c>
/// uses for its own <c>DateTimeOffset.DayOfWeek</c> applicability checks, so the
/// weekday chips drive the EXACT same evaluation, zero parallel semantics, and
/// the kiosk page exposes no enum to the chip widget (mirrors <c>VisitCategoryOption</c>'s
/// "never expose an enum to kiosk bindings" rule). <c>DiscountPercent</c> is the campaign's
/// discount as a percentage.
/// <c>SyncState</c>/<c>OpenConflictId</c>/<c>PendingOps</c> are presentation-only adapter
/// fields (never part of the offline-first contract, same precedent as
/// <c>CustomerConsumptionBoardView</c>'s <c>LocalOnly</c>/<c>SyncState</c>) feeding the
/// card's "Sincronizando" chip / conflict pill. Raw entity never leaves Services.
/// </summary>
public sealed record CustomerCampaignManageView(
    long Id,
    string PublicId,
    int Revision,
    string Name,
    string Type,
    decimal DiscountPercent,
    IReadOnlyList<int> DaysOfWeek,
    string StartTime,
    string EndTime,
    DateTimeOffset? StartsOn,
    DateTimeOffset? EndsOn,
    bool StacksWithVisitDiscount,
    bool IsActive,
    bool LocalOnly,
    string SyncState,
    long? OpenConflictId,
    int PendingOps);
