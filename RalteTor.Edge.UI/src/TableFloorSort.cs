namespace RalteTor.Edge.UI;

/// <summary>Order of the table cards on the floor; Default is the natural name order.</summary>
public enum TableFloorSort
{
    Name,
    Status,
    Amount,
    Duration,
    Default = Name,
}
