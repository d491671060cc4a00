namespace RalteTor.Edge.UI;

/// <summary>A section chip over the table floor; Key is empty for "Tümü" (no filter).</summary>
internal sealed record CategoryTab(string Key, string Label, string CountText, bool IsSelected);
