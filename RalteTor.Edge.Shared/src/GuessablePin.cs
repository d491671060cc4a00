/*
 * Decides whether a digit-only PIN is easy to guess by running a chain of pattern checks. Any
 * single match makes it guessable. The venue phone is needed only for the last check.
 */
using System.Globalization;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Tahmin edilmesi kolay PIN kuralı: tek rakam, yaygın kalıp, ardışık dizi, tekrarlı blok,
/// yıl veya tarih benzeri değer ya da tesis telefonunun son haneleri.
/// </summary>
public static class GuessablePin
{
    public const string Message = "Bu PIN tahmin edilmesi çok kolay. " +
        "Aynı rakam, ardışık dizi (1234, 4321) veya yaygın kalıp kullanmayın.";

    /// <summary>Tekrarlı blok denetiminin uygulandığı en kısa PIN uzunluğu.</summary>
    private const int BlockRepeatMinLength = 5;

    private static readonly IReadOnlySet<string> CommonPins =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "1212", "1122", "1010", "2020", "2580", "0852", "6969", "1004", "2000", "1313",
            "123123", "112233", "121212", "159753", "147258", "258369", "696969", "123321",
            "111222", "147369", "789456"
        };

    public static bool IsGuessable(string? pin, string? venuePhone)
    {
        // An empty PIN, or one with any character that is not an ASCII digit, is reported as not
        // guessable, so the int.Parse calls further down only ever see digits.
        if (string.IsNullOrEmpty(pin) || !pin.All(char.IsAsciiDigit)) return false;

        // The checks short-circuit in order. "7777" is caught by the distinct-digit count, "1234"
        // by the step +1 run, and "4321" by the step −1 run.
        return pin.Distinct().Count() == 1
            || CommonPins.Contains(pin)
            || IsSequential(pin, 1)
            || IsSequential(pin, -1)
            || IsRepeatedBlock(pin)
            || IsYearLike(pin)
            || IsDateLike(pin)
            || IsPhoneTail(pin, venuePhone);
    }

    /// <summary>4 haneli 1900-2099 arası değer.</summary>
    private static bool IsYearLike(string pin)
    {
        if (pin.Length != 4) return false;
        // Example: "1987" parses to 1987, which is in range; "2150" is not.
        var year = int.Parse(pin, CultureInfo.InvariantCulture);
        return year is >= 1900 and <= 2099;
    }

    private static bool IsDateLike(string pin)
    {
        if (pin.Length != 6) return false;
        // A six-digit PIN is split into three pairs. For "150312" the pairs are 15, 3 and 12, and
        // day 15 with month 3 matches. A PIN also matches when its second pair is 1–12 and its
        // third pair is 1–31.
        var dayFirst = int.Parse(pin[..2], CultureInfo.InvariantCulture);
        var month = int.Parse(pin[2..4], CultureInfo.InvariantCulture);
        var year = int.Parse(pin[4..], CultureInfo.InvariantCulture);
        var dayMonth = dayFirst is >= 1 and <= 31 && month is >= 1 and <= 12;
        var monthDay = month is >= 1 and <= 12 && year is >= 1 and <= 31;
        return dayMonth || monthDay;
    }

    private static bool IsSequential(string pin, int step)
    {
        for (var i = 1; i < pin.Length; i++)
        {
            // Compares character codes, so the sequence does not wrap: "8901" fails because 0
            // minus 9 is not 1.
            if (pin[i] - pin[i - 1] != step) return false;
        }

        return true;
    }

    /// <summary>İki ya da üç rakamlı bloğun tekrarı.</summary>
    private static bool IsRepeatedBlock(string pin)
    {
        if (pin.Length < BlockRepeatMinLength) return false;

        foreach (var block in new[] { 2, 3 })
        {
            if (pin.Length % block != 0) continue;
            // Example: for "121212", block 2 repeats "12" three times and matches. Five-digit PINs
            // are never caught here, because 5 divides by neither 2 nor 3.
            var candidate = string.Concat(Enumerable.Repeat(pin[..block], pin.Length / block));
            if (candidate == pin) return true;
        }

        return false;
    }

    /// <summary>
    /// Tesis telefonunun son haneleri.
    /// </summary>
    private static bool IsPhoneTail(string pin, string? venuePhone)
    {
        if (string.IsNullOrWhiteSpace(venuePhone)) return false;

        // Formatting characters in the phone are dropped first, so only the digits are compared
        // with the PIN's ending.
        var digits = new string(venuePhone.Where(char.IsAsciiDigit).ToArray());
        return digits.Length >= pin.Length && digits.EndsWith(pin, StringComparison.Ordinal);
    }
}
