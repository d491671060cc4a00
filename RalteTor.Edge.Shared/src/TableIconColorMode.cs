namespace RalteTor.Edge.Shared;

/// <summary>Whether table icons are coloured by state or with a fixed colour.</summary>
public enum TableIconColorMode
{
    State, Fixed,
}
