/*
 * Defines two immutable records: one carries a table's status, floor-wide flags and permission
 * flags into quick-bar evaluation, and the other carries back per-action button states and display
 * text.
 */
namespace RalteTor.Edge.Shared;

/// <summary>
/// Only HasSelection is required; permission flags default to true and status flags to false, so
/// callers set only what differs.
/// </summary>
public sealed record QuickBarEvaluationInput(
    bool HasSelection,
    string? SelectedTableName = null,
    bool IsOccupied = false,
    bool IsRemoteOccupied = false,
    bool IsPaused = false,
    bool IsMaintenance = false,
    bool HasCustomer = false,
    string? CustomerName = null,
    decimal CustomerDiscountPercent = 0,
    bool AnyRunningOnFloor = false,
    bool AnyPausedOnFloor = false,
    bool OutageBusy = false,
    bool CanOpenSession = true,
    bool CanManageTime = true,
    bool CanPauseResume = true,
    bool CanOrder = true,
    bool CanAttachCustomer = true,
    bool CanRecentClosed = true,
    bool CanOutage = true,
    bool CanQuickSale = true,
    bool IsAutoPaused = false);

/// <summary>
/// Every member is positional with no default, so whoever builds a result must supply each button
/// state and both text values.
/// </summary>
public sealed record QuickBarEvaluationResult(
    string SelectedTableChipText,
    bool HasSelectedTable,
    QuickActionButtonState OpenUntimed,
    QuickActionButtonState Timed,
    QuickActionButtonState Pause,
    QuickActionButtonState Resume,
    QuickActionButtonState Order,
    QuickActionButtonState AttachCustomer,
    string CustomerBadgeText,
    QuickActionButtonState RecentClosed,
    QuickActionButtonState Outage,
    bool OutageResumeMode,
    QuickActionButtonState QuickSale);
