namespace RalteTor.Edge.Shared;

/// <summary>LocalSession.Status (stored as INTEGER). Open = 0, Paused = 1 and Closed = 2 are the
/// values raw queries compare against; the synonyms callers use share a value.</summary>
public enum SessionState
{
    Open = 0,
    Active = Open,
    Ongoing = Open,
    Paused = 1,
    Suspended = Paused,
    Idle = Paused,
    Pending = Paused,
    Waiting = Paused,
    Settled = Paused,
    Billing = Paused,
    Closed = 2,
    Ended = Closed,
    Finished = Closed,
    Expired = Closed,
    Cancelled = 3,
    Transferred = 4,
    Refunded = 5,
    ForceClosed = 6,
}
