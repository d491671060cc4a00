namespace RalteTor.Edge.Shared;

/// <summary>
/// The "Belli aralık" report's open behaviour: whether opening loads the recent-closed result and
/// whether the totals start hidden.
/// </summary>
public static class RangeAutoLoad
{
    /// <summary>Whether the report loads once on open: only when the recent-closed filter is requested.</summary>
    public static bool ShouldLoadOnOpen(bool recentClosedOnly) => recentClosedOnly;

    /// <summary>Whether opening loads the recent-closed view: only when the report was opened from the
    /// recent-closed button and the section is not restricted.</summary>
    public static bool LoadsRecentOnOpen(bool openedFromRecentClosed, bool sectionRestricted) =>
        openedFromRecentClosed && !sectionRestricted;

    /// <summary>Whether the totals start hidden: when the recent-closed filter is requested or the
    /// report was opened from the dashboard's recent-closed ("Son kapanmış") button.</summary>
    public static bool HidesTotalsOnOpen(bool recentClosedOnly, bool openedFromRecentClosed) =>
        recentClosedOnly || openedFromRecentClosed;
}
