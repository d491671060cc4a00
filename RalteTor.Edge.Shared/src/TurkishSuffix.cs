/*
 * Picks Turkish case suffixes (ablative, dative, accusative and a clock-time form) for names,
 * amounts and times by vowel harmony and final-consonant hardness. Names ending in digits and all
 * amounts are judged by the spoken word of their last nonzero digit and its place.
 */
using System.Globalization;

namespace RalteTor.Edge.Shared;

public static class TurkishSuffix
{
    /// <summary>
    /// Turkish casing maps 'i' to 'İ' and 'I' to 'ı', which the upper-case output and the hardness
    /// check depend on.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public static string GetAblativeSuffix(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "'dan";

        var t = name.AsSpan().Trim();
        var end = t.Length - 1;
        while (end >= 0 && !char.IsLetterOrDigit(t[end])) end--;
        // A blank name, or one with no letter or digit, gets the back-vowel soft default.
        if (end < 0) return "'dan";

        // Trailing digits are read as a number, e.g. "Masa 12" passes "12" and yields "'den".
        if (char.IsDigit(t[end]))
        {
            var digitStart = end;
            while (digitStart > 0 && char.IsDigit(t[digitStart - 1])) digitStart--;
            return GetNumberAblativeSuffix(t.Slice(digitStart, end - digitStart + 1));
        }

        var letterStart = end;
        while (letterStart > 0 && char.IsLetter(t[letterStart - 1])) letterStart--;
        var token = t.Slice(letterStart, end - letterStart + 1);
        if (MemoryExtensions.Equals(token, "VIP".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
            MemoryExtensions.Equals(token, "VİP".AsSpan(), StringComparison.OrdinalIgnoreCase)) return "'den";

        var frontVowel = true;
        var foundVowel = false;
        // Scans the whole name, so a vowel-less last word harmonises with an earlier word; with no
        // vowel at all the front form is used.
        for (var i = end; i >= 0; i--)
        {
            if (!IsFrontVowel(t[i]) && !IsBackVowel(t[i])) continue;
            frontVowel = IsFrontVowel(t[i]);
            foundVowel = true;
            break;
        }
        if (!foundVowel) frontVowel = true;

        // Only the final character decides hardness, e.g. "Kitap" has back vowel 'a' and hard 'p',
        // giving "'tan".
        var hard = IsHardConsonant(char.ToLower(t[end], Tr));
        return hard ? (frontVowel ? "'ten" : "'tan") : (frontVowel ? "'den" : "'dan");
    }

    public static string WithAblative(string name)
    {
        // A blank name becomes "Masa", giving "Masa'dan".
        var value = string.IsNullOrWhiteSpace(name) ? "Masa" : name.Trim();
        return $"{value}{GetAblativeSuffix(value)}";
    }
    public static string WithAblativeUpper(string name) => WithAblative(name).ToUpper(Tr);
    public static string WithClockLocative(DateTime localTime)
    {
        // Uses the minute, or the hour when the minute is zero, and drops the ablative's final
        // 'n', e.g. 14:30 reads "30", gets "'dan" and returns "14:30'da".
        var suffix = GetNumberAblativeSuffix((localTime.Minute == 0 ? localTime.Hour : localTime.Minute).ToString(CultureInfo.InvariantCulture).AsSpan());
        return $"{localTime:HH:mm}{suffix[..^1]}";
    }
    public static string WithDative(string amountText) => amountText + NumberCase(amountText, true);
    public static string WithAccusative(string amountText) => amountText + NumberCase(amountText, false);

    private static string NumberCase(string text, bool dative)
    {
        var end = text.Length - 1;
        while (end >= 0 && !char.IsDigit(text[end])) end--;
        var start = end; while (start > 0 && char.IsDigit(text[start - 1])) start--;
        if (end < 0) return dative ? "'a" : "'ı";
        var digits = text.AsSpan(start, end - start + 1);
        var significantIndex = -1; for (var i = digits.Length - 1; i >= 0; i--) if (digits[i] != '0') { significantIndex = i; break; }
        if (significantIndex < 0) return dative ? "'a" : "'ı";
        var digit = digits[significantIndex] - '0';
        var power = digits.Length - 1 - significantIndex;
        // Place 0 names the units digit, 1 the tens, 2 hundred, 3 or more thousand; e.g. "250" has
        // last nonzero 5 in the tens, so "elli".
        var sound = power switch { 0 => digit switch { 1 => "bir", 2 => "iki", 3 => "üç", 4 => "dört", 5 => "beş", 6 => "altı", 7 => "yedi", 8 => "sekiz", _ => "dokuz" }, 1 => digit switch { 1 => "on", 2 => "yirmi", 3 => "otuz", 4 => "kırk", 5 => "elli", 6 => "altmış", 7 => "yetmiş", 8 => "seksen", _ => "doksan" }, 2 => "yüz", _ => "bin" };
        var last = sound.Last(c => "aıoueiöü".Contains(c));
        // A word ending in a vowel takes a buffer 'y': "elli" gives dative "'ye" and accusative
        // "'yi", while "kırk" gives "'a" and "'ı".
        var bridge = "aıoueiöü".Contains(sound[^1]) ? "y" : string.Empty;
        return "'" + bridge + (dative ? ("aıou".Contains(last) ? "a" : "e") : (last == 'a' || last == 'ı' ? "ı" : last == 'o' || last == 'u' ? "u" : last == 'e' || last == 'i' ? "i" : "ü"));
    }

    private static string GetNumberAblativeSuffix(ReadOnlySpan<char> digits)
    {
        var significantIndex = -1;
        for (var i = digits.Length - 1; i >= 0; i--)
        {
            if (digits[i] == '0') continue;
            significantIndex = i;
            break;
        }

        if (significantIndex < 0) return "'dan";

        var digit = digits[significantIndex] - '0';
        var power = digits.Length - 1 - significantIndex;

        // Units and tens map each digit to its ending, e.g. "4" gives "'ten" and "30" gives
        // "'dan"; places 2 to 5 give "'den", higher ones "'dan".
        return power switch
        {
            0 => digit switch
            {
                1 or 2 or 7 or 8 => "'den",
                3 or 4 or 5 => "'ten",
                6 or 9 => "'dan",
                _ => "'dan"
            },
            1 => digit switch
            {
                1 or 3 or 9 => "'dan",
                2 or 5 or 8 => "'den",
                4 or 6 => "'tan",
                7 => "'ten",
                _ => "'dan"
            },
            2 or 3 or 4 or 5 => "'den",
            _ => "'dan"
        };
    }

    private static bool IsFrontVowel(char c) => c is 'e' or 'E' or 'i' or 'î' or 'İ' or 'ö' or 'Ö' or 'ü' or 'Ü' or 'Î';
    private static bool IsBackVowel(char c) => c is 'a' or 'A' or 'ı' or 'I' or 'o' or 'O' or 'u' or 'U' or 'â' or 'û' or 'Â' or 'Û';
    private static bool IsHardConsonant(char lowerChar) => lowerChar is 'p' or 't' or 'ç' or 'k' or 'f' or 's' or 'ş' or 'h';
}
