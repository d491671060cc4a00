/*
 * Carries a remote cancel's outcome: success flag, optional session id, already-closed flag and
 * error details.
 */
namespace RalteTor.Edge.Shared;

public sealed record RemoteCancelResult(
    bool Ok,
    long? SessionId = null,
    bool AlreadyClosed = false,
    string? Error = null,
    int StatusCode = 0,
    string? Code = null,
    string? Message = null);
