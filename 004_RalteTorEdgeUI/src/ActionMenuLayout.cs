using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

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
