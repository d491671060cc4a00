namespace RalteTor.Edge.Shared;

/// <summary>Filters a list by sync state.</summary>
public enum TariffSyncFilter
{
    All, Conflict, Failed, Syncing, Pending, UpToDate,
}
