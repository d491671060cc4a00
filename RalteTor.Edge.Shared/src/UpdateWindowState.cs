namespace RalteTor.Edge.Shared;

/// <summary>Where the update window stands.</summary>
public enum UpdateWindowState
{
    NoUpdate, Waiting, Countdown, InstallNow, Install = InstallNow,
}
