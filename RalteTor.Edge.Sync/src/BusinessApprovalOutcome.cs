namespace RalteTor.Edge.Sync;

/// <summary>
/// Cloud answer to a business approval password check. Only Ok lets the caller approve; Unknown is
/// what a client that cannot ask the cloud reports.
/// </summary>
public enum BusinessApprovalOutcome
{
    Unknown,
    Ok,
    Invalid,
    RateLimited,
    Unreachable,
}
