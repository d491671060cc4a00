using System;

namespace RalteTor.Edge.Core;

/// <summary>
/// The report centre's "Hesap Türü" (account-type) filter values, lowercase on the wire.
/// </summary>
public static class ReportKinds
{
    /// <summary>No filter.</summary>
    public const string All = "all";

    /// <summary>Only discounted rows.</summary>
    public const string Discounted = "discounted";

    /// <summary>Only complimentary rows.</summary>
    public const string Free = "free";

    /// <summary>Only cancelled rows.</summary>
    public const string Cancelled = "cancelled";

    /// <summary>Only refunded rows.</summary>
    public const string Refunded = "refunded";

    /// <summary>
    /// Case-insensitive whitelist normalisation for the report query-string contract.
    /// Null/empty → <see cref="All"/>.
    /// </summary>
    /// <exception cref="InvalidOperationException">An unknown value.</exception>
    public static string Normalize(string? kind) => string.IsNullOrWhiteSpace(kind)
        ? All
        : kind.Trim().ToLowerInvariant() switch
        {
            All => All,
            Discounted => Discounted,
            Free => Free,
            Cancelled => Cancelled,
            Refunded => Refunded,
            var other => throw new InvalidOperationException($"Geçersiz hesap türü filtresi: '{kind}'.")
        };
}
