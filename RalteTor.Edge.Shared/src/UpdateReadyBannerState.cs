namespace RalteTor.Edge.Shared;

/// <summary>The state of the update-ready banner.</summary>
public enum UpdateReadyBannerState
{
    Hidden, Ready, Blocked,
}
