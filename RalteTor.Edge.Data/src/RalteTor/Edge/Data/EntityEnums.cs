namespace RalteTor.Edge.Data;

// Enums held by entity columns (stored as INTEGER). Where callers use several names for one
// state, the synonyms are members with the same value.

/// <summary>Upload state of a local ledger row.</summary>
public enum SyncStatus
{
    Pending = 0,
    Synced = 1,
    Failed = 2,
    Refunded = 3,
}

public enum SyncDirection
{
    Push = 0,
    Pull = 1,
}

/// <summary>CatalogMutation.State.</summary>
public enum CatalogMutationState
{
    Pending = 0,
    Queued = Pending,
    Syncing = 1,
    Pushing = Syncing,
    Submitting = Syncing,
    InFlight = Syncing,
    Completed = 2,
    Conflict = 3,
    Conflicted = Conflict,
    Rejected = 4,
    Failed = Rejected,
    FailedRetryable = Rejected,
    Cancelled = 5,
}

/// <summary>CatalogMutation.OperationType.</summary>
public enum CatalogMutationType
{
    Create = 0,
    Update = 1,
    Activate = 2,
    Reactivate = Activate,
    Occupy = Activate,
    CampaignActivate = Activate,
    Deactivate = 3,
    Cancel = Deactivate,
    CampaignDeactivate = Deactivate,
    RecipeUpdate = 4,
    ReplaceRecipe = RecipeUpdate,
}

/// <summary>TariffMutation.State.</summary>
public enum TariffMutationState
{
    Pending = 0,
    PendingValidation = Pending,
    Syncing = 1,
    Sending = Syncing,
    Sent = Syncing,
    Synced = 2,
    Acked = Synced,
    Conflict = 3,
    Rejected = 4,
    Failed = Rejected,
    Cancelled = 5,
    Superseded = 6,
}

/// <summary>TariffMutation.OperationType.</summary>
public enum TariffMutationType
{
    Create = 0,
    Update = 1,
    Activate = 2,
    Deactivate = 3,
    Archive = 4,
    ScheduleUpdate = 5,
    Schedules = ScheduleUpdate,
}

/// <summary>CatalogSyncConflict.State.</summary>
public enum CatalogConflictState
{
    Open = 0,
    Resolved = 1,
}

/// <summary>TariffSyncConflict.State.</summary>
public enum TariffConflictState
{
    Pending = 0,
    PendingReview = Pending,
    Unreviewed = Pending,
    Open = Pending,
    Resolved = 1,
}

/// <summary>LocalTerminalState.Status (its name is reported as text).</summary>
public enum TerminalStatus
{
    Unknown = 0,
    Free,
    Paired,
    LoginRequested,
    Open,
    Timed,
    Expiring,
    Member,
    Admin,
    Paused,
    Offline,
}
