namespace RalteTor.Edge.Shared;

/// <summary>How a table call is labelled.</summary>
public enum WaiterCallLabel
{
    Waiter, Staff,
}
