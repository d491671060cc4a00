namespace RalteTor.Edge.Core;

/// <summary>
/// Katalog doğrulaması reddedildiğinde fırlatılır.
/// </summary>
public sealed class CatalogValidationException : InvalidOperationException
{
    /// <summary>
    /// No extra data; the message carries the reason.
    /// </summary>
    public CatalogValidationException(string message) : base(message)
    {
    }
}
