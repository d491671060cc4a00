namespace RalteTor.Edge.Core;

/// <summary>Why a table cannot take a new session right now (None = it can).</summary>
public enum TableAvailabilityBlock
{
    None,
    OpenSession,
    PendingCloudSync,
    Inactive,
    Maintenance,
    Reserved,
}
