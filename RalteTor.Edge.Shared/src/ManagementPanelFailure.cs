namespace RalteTor.Edge.Shared;

/// <summary>Why the management panel could not open.</summary>
public enum ManagementPanelFailure
{
    LocalUnavailable, Offline, Forbidden, RateLimited, CloudError, RuntimeMissing,
    SessionResetFailed, MalformedResponse,
    ServiceUnreachable = LocalUnavailable, SessionClearFailed = SessionResetFailed,
}
