namespace RalteTor.Edge.Shared;

/// <summary>How the cloud answered a program settings change.</summary>
public enum ProgramSettingsOutcome
{
    Applied, RevisionConflict, Permanent, Transient, Unsupported, Offline,
    Conflict = RevisionConflict, UnsupportedCloud = Unsupported,
}
