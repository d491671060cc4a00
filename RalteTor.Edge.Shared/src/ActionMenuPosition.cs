namespace RalteTor.Edge.Shared;

/// <summary>Where the action menu sits; Auto lets the layout decide.</summary>
public enum ActionMenuPosition
{
    Auto, Top, Left, Right, StayStart,
}
