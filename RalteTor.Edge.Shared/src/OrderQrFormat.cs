namespace RalteTor.Edge.Shared;

/// <summary>The printed size of a QR code: a card or a display poster.</summary>
public enum OrderQrFormat
{
    Card, Display,
}
