namespace RalteTor.Edge.Core;

/// <summary>Result of applying a cloud data reset on this till.</summary>
public enum LocalDataResetState
{
    Applied,
    AlreadyApplied,
    Blocked,
    Failed,
}
