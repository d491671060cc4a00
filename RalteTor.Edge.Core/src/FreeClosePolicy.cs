namespace RalteTor.Edge.Core;

/// <summary>
/// Ücretsiz kapatmada gerekçe kuralı.
/// </summary>
public static class FreeClosePolicy
{
    /// <summary>Gerekçe zorunlu değilken boş sebep yerine yazılan sabit sebep.</summary>
    public const string DefaultReason = "Ücretsiz kapatıldı";

    /// <summary>
    /// Ücretsiz kapatmada sebebi normalize eder:
    ///   * gönderilen sebep varsa trim edilip aynen kullanılır,
    ///   * sebep yoksa ve <see cref="ReasonRequired"/> false ise
    ///     <see cref="DefaultReason"/> döner,
    ///   * sebep yoksa ve zorunluysa <see cref="InvalidOperationException"/>.
    /// Null dönmez.
    /// </summary>
    public static string ResolveReason(string? reason)
    {
        // A reason that is only whitespace counts as missing.
        var trimmed = reason?.Trim();
        if (!string.IsNullOrEmpty(trimmed))
        {
            return trimmed;
        }

        // ReasonRequired is always true here, so a missing reason always throws and DefaultReason
        // is never returned.
        if (ReasonRequired)
        {
            throw new InvalidOperationException("Ücretsiz kapatma için gerekçe zorunlu.");
        }

        return DefaultReason;
    }

    /// <summary>Ücretsiz kapatmada gerekçenin zorunlu olup olmadığı.</summary>
    public static readonly bool ReasonRequired = true;
}
