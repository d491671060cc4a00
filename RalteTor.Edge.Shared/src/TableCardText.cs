/*
 * Shortens table-card display strings. CompactTime turns a clock reading into whole minutes,
 * keeping a leading pause mark and plus sign. CompactAmount strips the currency suffix and rounds
 * amounts of 1000 or more using Turkish number formatting. Both return an empty string for null or
 * blank input.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Masa kartı metinlerini (süre ve tutar) kompakt biçime çevirir.
/// Saf metin işi, test edilebilir.
/// </summary>
public static partial class TableCardText
{
    private const string PauseMark = "⏸";
    private const string CurrencySuffix = " ₺";
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Group 1 captures an optional plus, group 2 optional hours, group 3 minutes and group 4
    /// two-digit seconds; for "m:ss" input group 2 fails and hours default to 0.
    /// </summary>
    [GeneratedRegex(@"^(\+?)(?:(\d+):)?(\d+):(\d{2})$")]
    private static partial Regex Clock();

    /// <summary>
    /// "1:05:29" → "65 dk", "+0:01:18" → "+1 dk", "0:00:30" → "<1 dk". Duraklatma işareti korunur.
    /// </summary>
    public static string CompactTime(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var paused = text.StartsWith(PauseMark, StringComparison.Ordinal);
        // Paused text is parsed only after the first " · " separator; without one, the whole text
        // goes to the regex unchanged.
        var raw = paused && text.Contains(" · ", StringComparison.Ordinal)
            ? text[(text.IndexOf(" · ", StringComparison.Ordinal) + 3)..]
            : text;

        var display = raw
            .Replace("geçen ", string.Empty, StringComparison.Ordinal)
            .Replace("kalan ", string.Empty, StringComparison.Ordinal)
            .Replace(" aşım", string.Empty, StringComparison.Ordinal);

        var match = Clock().Match(display);
        if (match.Success)
        {
            var hours = match.Groups[2].Success ? int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
            var minutes = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
            // Seconds are dropped, not rounded: "1:05:29" gives 65, and "0:00:30" gives 0, shown
            // as "<1 dk".
            var totalMinutes = hours * 60 + minutes;
            var sign = match.Groups[1].Value;
            display = totalMinutes == 0
                ? sign + "<1 dk"
                : sign + totalMinutes + " dk";
        }

        return paused ? PauseMark + " " + display : display;
    }

    /// <summary>
    /// 1016,67 ₺ → 1.017 (para birimi soneki atılır; 1.000 altı sayı olduğu gibi döner).
    /// </summary>
    public static string CompactAmount(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        if (!text.EndsWith(CurrencySuffix, StringComparison.Ordinal))
        {
            return text;
        }

        var numericText = text[..^CurrencySuffix.Length];
        // With tr-TR parsing, "1016,67" becomes 1016.67; values below 1000 or unparsable text
        // return without the suffix and unrounded.
        if (!decimal.TryParse(numericText, NumberStyles.Number, Tr, out var value) || value < 1000)
        {
            return numericText;
        }

        // AwayFromZero turns 1016.67 into 1017, and N0 in tr-TR writes it as "1.017".
        return Math.Round(value, 0, MidpointRounding.AwayFromZero).ToString("N0", Tr);
    }
}
