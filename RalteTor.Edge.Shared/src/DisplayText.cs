/*
 * Collapses every whitespace run, including tabs and newlines, into one space and trims; blank
 * input returns null.
 */
using System.Text.RegularExpressions;

namespace RalteTor.Edge.Shared;

public static partial class DisplayText
{
    public static string? SingleLine(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return Whitespace().Replace(value, " ").Trim();
    }

    [GeneratedRegex("\\s+")]
    private static partial Regex Whitespace();
}
