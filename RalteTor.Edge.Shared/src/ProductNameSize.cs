namespace RalteTor.Edge.Shared;

/// <summary>The product name font size preference.</summary>
public enum ProductNameSize
{
    Normal, Small, Auto = Normal,
}
