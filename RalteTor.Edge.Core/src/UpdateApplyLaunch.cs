namespace RalteTor.Edge.Core;

/// <summary>
/// Arguments handed to the apply script when a staged update is installed.
/// </summary>
public sealed record UpdateApplyLaunch(
    string ScriptPath,
    string? InstallDirectory,
    bool Unattended,
    string AttemptMarker,
    string LogPath,
    int HealthPort);
