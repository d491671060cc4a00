using System.Globalization;

namespace RalteTor.Edge.Core;

/// <summary>
/// Helpers for the comma-separated integer lists the catalog snapshot mirror stores as text, and for
/// normalizing the optional text, times of day and dates the catalog editors handle.
/// </summary>
internal static class CatalogCsv
{
    /// <summary>
    /// CSV → distinct, ascending integer values. Empty/blank/garbage tokens are simply skipped: an
    /// all-skipped CSV reads as null ("none"), so the caller needn't tell empty and unparseable
    /// apart.
    /// </summary>
    internal static IReadOnlyList<int>? Ints(string? csv)
    {
        // Tokens that fail to parse as long are dropped. Values outside int range are truncated by
        // the cast, not skipped.
        var values = ParseCsv(csv).Select(x => (int)x).Distinct().OrderBy(x => x).ToList();
        return values.Count == 0 ? null : values;
    }

    /// <summary>CSV → distinct, ascending long values; null when none.</summary>
    internal static IReadOnlyList<long>? Longs(string? csv)
    {
        var values = ParseCsv(csv).Distinct().OrderBy(x => x).ToList();
        return values.Count == 0 ? null : values;
    }

    internal static string? From(IEnumerable<int>? values)
        => From(values?.Select(x => (long)x));

    internal static string? From(IEnumerable<long>? values)
    {
        // Duplicates and order are normalized, so "3,1,3" and "1,3" are stored the same way as
        // "1,3". An empty input is stored as null, not "".
        var cleaned = (values ?? []).Distinct().OrderBy(x => x).ToList();
        return cleaned.Count == 0
            ? null
            : string.Join(',', cleaned.Select(x => x.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>Distinct, ascending, null when empty — as a list rather than CSV text.</summary>
    internal static IReadOnlyList<int>? Normalize(IEnumerable<int>? values)
    {
        var cleaned = (values ?? []).Distinct().OrderBy(x => x).ToList();
        return cleaned.Count == 0 ? null : cleaned;
    }

    internal static IReadOnlyList<long>? Normalize(IEnumerable<long>? values)
    {
        var cleaned = (values ?? []).Distinct().OrderBy(x => x).ToList();
        return cleaned.Count == 0 ? null : cleaned;
    }

    /// <summary>Trimmed, null when blank.</summary>
    internal static string? Trimmed(string? value)
    {
        var cleaned = value?.Trim();
        return string.IsNullOrWhiteSpace(cleaned) ? null : cleaned;
    }

    /// <summary>Normalizes an optional <c>HH:mm</c> time of day (null/blank → null); anything else is a
    /// <see cref="CatalogValidationException"/>.</summary>
    internal static string? Time(string? value, string label)
    {
        var cleaned = Trimmed(value);
        if (cleaned is null) return null;
        // Seconds are accepted on input but dropped on output, so "09:05:30" is stored as "09:05".
        // The range check rejects 24:00 and anything beyond.
        if (!TimeSpan.TryParseExact(cleaned, ["hh\\:mm", "hh\\:mm\\:ss"], CultureInfo.InvariantCulture,
                out var t) || t < TimeSpan.Zero || t >= TimeSpan.FromDays(1))
        {
            throw new CatalogValidationException($"{label} 'SS:DD' biçiminde olmalı (örn. 14:30).");
        }
        // Output always uses the two-digit hours and minutes form, whichever format was parsed.
        return t.ToString("hh\\:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>Zulu ISO-8601 instant.</summary>
    internal static string? Instant(DateTimeOffset? value) => value is null
        ? null
        : value.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    /// <summary>Date-only ISO-8601 day (<c>YYYY-MM-DD</c>).</summary>
    internal static string? Day(DateTimeOffset? value) => value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static List<long> ParseCsv(string? csv)
    {
        var values = new List<long>();
        if (string.IsNullOrWhiteSpace(csv))
            return values;

        // Blank tokens are removed before parsing, so "1,,2, " yields [1, 2].
        foreach (var token in csv.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            if (long.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                values.Add(n);

        return values;
    }
}
