namespace RalteTor.Edge.Shared;

/// <summary>How the session facts are laid out beside the orders.</summary>
public enum SessionFactsLayout
{
    Stacked, SideBySide, SideBySideTight,
    SingleColumn = Stacked, SingleColumnCompact = SideBySideTight,
}
