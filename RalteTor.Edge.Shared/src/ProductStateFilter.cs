namespace RalteTor.Edge.Shared;

/// <summary>Filters a list by active state.</summary>
public enum ProductStateFilter
{
    All, Active, Passive, Inactive = Passive,
}
