namespace RalteTor.Edge.Shared;

/// <summary>Which picture of a table icon is drawn.</summary>
public enum TableIconVariant
{
    Closed, Open, Selected, Default = Closed,
}
