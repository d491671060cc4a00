namespace RalteTor.Edge.Shared;

/// <summary>Column count of the sales grid; Auto fits the width.</summary>
public enum SalesGridColumns
{
    Auto, Four, Five, Six,
}
