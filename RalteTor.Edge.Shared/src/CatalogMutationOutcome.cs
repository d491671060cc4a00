namespace RalteTor.Edge.Shared;

/// <summary>How the cloud answered one catalog mutation.</summary>
public enum CatalogMutationOutcome
{
    Applied, Duplicate, Conflict, Permanent, SessionExpired, Transient, Offline,
    Succeeded = Applied, Stale = Duplicate, Conflicted = Conflict, Rejected = Permanent,
    Unauthorized = SessionExpired,
}
