namespace RalteTor.Edge.Shared;

/// <summary>Filters tariffs by state.</summary>
public enum TariffStateFilter
{
    Any, Active, Passive, Archived, Inactive = Passive,
}
