namespace RalteTor.Edge.Shared;

/// <summary>The device filter of the table quick bar.</summary>
public enum TableTypeFilter
{
    All, Pc, Ps,
}
