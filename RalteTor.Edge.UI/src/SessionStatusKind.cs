namespace RalteTor.Edge.UI;

/// <summary>How a closed session reads in the reports list; one status per row.</summary>
public enum SessionStatusKind
{
    Normal,
    Empty,
    Free,
    Transferred,
    Refunded,
    Cancelled,
}
