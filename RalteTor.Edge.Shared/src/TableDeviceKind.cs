namespace RalteTor.Edge.Shared;

/// <summary>The device family of a table, for the quick bar filter.</summary>
public enum TableDeviceKind
{
    Other, Pc, Ps,
}
