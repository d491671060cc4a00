namespace RalteTor.Edge.Shared;

/// <summary>The state shown by the sync indicator.</summary>
public enum SyncIndicatorLevel
{
    Current, Pending, Offline, DeadEvents,
}
