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
    /// <summary>Height the action strip takes above the floor.</summary>
    public const double StripHeight = 52;

    /// <summary>Height of one row of section chips over the floor.</summary>
    public const double CategoryChipRowHeight = 44;

    /// <summary>Width of the section rail at the floor's start while it is shown.</summary>
    public const double CategoryRailWidth = 180;

    public static double CategoryStripHeight(bool hasCategories) => hasCategories ? CategoryChipRowHeight : 0;

    public static double CategoryRailFootprint(bool railVisible) => railVisible ? CategoryRailWidth : 0;

    /// <summary>
    /// A chosen edge is used as it is. Auto uses the strip when the floor's cards still fit
    /// without scrolling below it, and falls back to the start rail (StayStart) otherwise.
    /// </summary>
    public static ActionMenuDecision Decide(ActionMenuPosition preferred, ActionMenuFitInput input) =>
        preferred != ActionMenuPosition.Auto ? new(preferred, preferred, false)
        : StripFits(input) ? new(preferred, ActionMenuPosition.Auto, false)
        : new(preferred, ActionMenuPosition.StayStart, true);

    /// <summary>The floor lost height while the strip is shown: the fall-back decision, or null while it still fits.</summary>
    public static ActionMenuDecision? DecideAfterFloorShrank(ActionMenuPosition effective, ActionMenuPosition preferred, ActionMenuFitInput input) =>
        effective == ActionMenuPosition.Auto && !StripFits(input)
            ? new(preferred, ActionMenuPosition.StayStart, preferred == ActionMenuPosition.Auto)
            : null;

    private static bool StripFits(ActionMenuFitInput input)
    {
        var height = input.FloorHeight - StripHeight - input.CategoryHeight;
        if (input.FloorWidth <= 0 || height <= 0) return false;
        var fit = input.ClassicMode
            ? WebTableMetrics.FitClassic(input.FloorWidth, height, input.TableCount)
            : WebTableMetrics.FitFloor(input.FloorWidth, height, input.TableCount);
        return !fit.Scrolls;
    }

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
