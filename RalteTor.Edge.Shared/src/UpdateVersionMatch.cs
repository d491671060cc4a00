/*
 * Compares version strings loosely by reducing each to a canonical form and then comparing
 * ordinally, ignoring case.
 */
namespace RalteTor.Edge.Shared;

public static class UpdateVersionMatch
{
    public static bool Same(string? left, string? right)
    {
        var normalizedLeft = Normalize(left);
        var normalizedRight = Normalize(right);
        // Two unparseable versions both normalise to empty and never count as the same.
        return normalizedLeft.Length > 0
            && string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase);
    }

    public static string Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var value = raw.Trim();
        // Any prefix before the first digit is dropped, so "v1.2.3" becomes "1.2.3".
        var firstDigit = value.IndexOfAny([.. "0123456789"]);
        if (firstDigit < 0) return "";

        var tail = value[firstDigit..];
        var numeric = new string(tail.TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()).TrimEnd('.');
        var prerelease = tail[numeric.Length..].TrimStart('.');
        var prereleaseTag = prerelease.StartsWith('-')
            ? new string(prerelease[1..].TakeWhile(c => char.IsLetterOrDigit(c) || c == '.' || c == '-').ToArray())
                .Trim('.', '-').ToLowerInvariant()
            : "";

        var parts = numeric.Split('.');
        // A fourth part of exactly "0" is dropped, so that example ends as "1.2.3-beta.1".
        if (parts.Length == 4 && parts[3] == "0")
        {
            numeric = string.Join('.', parts.Take(3));
        }

        return prereleaseTag.Length > 0 ? $"{numeric}-{prereleaseTag}" : numeric;
    }
}
