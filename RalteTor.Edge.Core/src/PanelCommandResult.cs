namespace RalteTor.Edge.Core;

/// <summary>Outcome of a session command sent from the cloud panel.</summary>
public enum PanelCommandResult
{
    Applied,
    Already,
    NotOpen,
}
