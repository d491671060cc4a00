namespace RalteTor.Edge.Core;

/// <summary>
/// Turkish letters transliterated to their ASCII look-alikes, so the text survives the
/// ASCII encoding the receipts are sent in instead of becoming <c>?</c> on the paper.
/// </summary>
public static class TurkishAscii
{
    private static readonly Dictionary<char, char> Map = new()
    {
        ['ç'] = 'c', ['Ç'] = 'C', ['ğ'] = 'g', ['Ğ'] = 'G', ['ı'] = 'i', ['İ'] = 'I',
        ['ö'] = 'o', ['Ö'] = 'O', ['ş'] = 's', ['Ş'] = 'S', ['ü'] = 'u', ['Ü'] = 'U',
    };

    /// <summary>
    /// Null or empty input becomes empty text. Each character maps one to one, so the length never
    /// changes.
    /// </summary>
    public static string Transliterate(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }

        var sb = new System.Text.StringBuilder(text.Length);
        foreach (var c in text)
        {
            sb.Append(Map.TryGetValue(c, out var a) ? a : c);
        }

        return sb.ToString();
    }
}
