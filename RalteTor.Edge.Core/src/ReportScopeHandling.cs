namespace RalteTor.Edge.Core;

/// <summary>How a read report is scoped (LocalPermissions.ScopeHandling).</summary>
public enum ReportScopeHandling
{
    None,
    VenueWide,
    SectionScoped,
    UnscopedByDecision,
}
