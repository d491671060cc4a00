using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>What the floor offers the action menu, measured from the laid-out window.</summary>
internal sealed record ActionMenuFitInput(double FloorWidth, double FloorHeight, double CategoryHeight,
    bool HasCategories, int TableCount, bool ClassicMode);

/// <summary>The preferred position, the one used, and whether Auto fell back from the strip.</summary>
internal sealed record ActionMenuDecision(ActionMenuPosition Preferred, ActionMenuPosition Effective, bool FellBack);

/// <summary>Where the table action menu stands (BTN_ACTION_MENU_POSITION_001): stored keys.</summary>
internal static class ActionMenuLayout
{
    public static string GetKey(ActionMenuPosition position) => position switch
    {
        ActionMenuPosition.Top => "top",
        ActionMenuPosition.Left => "left",
        ActionMenuPosition.Right => "right",
        ActionMenuPosition.StayStart => "stay-start",
        _ => "auto",
    };

    /// <summary>Reads a stored key (or a button Tag); anything unknown or empty is Auto.</summary>
    public static ActionMenuPosition Parse(string? key) =>
        Enum.GetValues<ActionMenuPosition>().FirstOrDefault(p =>
            string.Equals(GetKey(p), key?.Trim(), StringComparison.OrdinalIgnoreCase)
            || string.Equals(p.ToString(), key?.Trim(), StringComparison.OrdinalIgnoreCase));
}
