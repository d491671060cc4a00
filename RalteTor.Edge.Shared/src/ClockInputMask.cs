/*
 * Masks typed clock input as HH:MM. Format keeps at most four digits and puts a colon after the
 * second one, and it uses the previous box value to detect a backspaced colon. Complete pads a
 * three-digit entry with a leading zero.
 */
using System.Linq;

namespace RalteTor.Edge.Shared;

/// <summary>
/// <c>HH:MM</c> giriş maskesi — edge bulut web istemcisinin <c>formatClockTyping</c>
/// ile aynı akış. Girdi <c>0</c>, <c>01:</c>, <c>01:23</c> biçiminde, 4 hane + ayraç uzunluğu 5 ile
/// sınırlı; ayraç geri silindiğinde ayraçtan önceki hane de silinir.
/// </summary>
public static class ClockInputMask
{
    public const int MaxLength = 5;

    public static string Format(string? input, string? previous = null)
    {
        if (string.IsNullOrEmpty(input)) return "";
        // When the colon is deleted, the digit before it is dropped too. For example, previous
        // "12:3" and input "123" become "13".
        if (previous != null && ColonWasRemoved(input, previous))
            input = previous.Remove(1, 2);
        var digits = Digits(input);
        if (digits.Length == 0) return "";
        if (digits.Length == 1) return digits;
        if (digits.Length == 2)
        {
            if (input.Contains(':')) return digits + ":";
            // The colon is appended only while typing forward, as when "1" becomes "12:". When
            // "12:" is backspaced to "12", the value stays "12".
            if (previous != null && previous.Count(char.IsDigit) < 2) return digits + ":";
            return digits;
        }
        return digits[..2] + ":" + digits[2..];
    }

    public static string Complete(string? input)
    {
        var digits = Digits(input);
        // For example, "930" completes to "09:30". Any other digit count falls back to Format.
        return digits.Length == 3
            ? $"0{digits[0]}:{digits[1]}{digits[2]}"
            : Format(input);
    }

    private static string Digits(string? input)
        => string.IsNullOrEmpty(input) ? "" : new string(input.Where(char.IsDigit).Take(4).ToArray());

    private static bool ColonWasRemoved(string input, string previous)
    {
        if (previous.Length is not (4 or 5) || previous[2] != ':') return false;
        if (input.Contains(':')) return false;
        return string.Equals(input, previous.Remove(2, 1), StringComparison.Ordinal);
    }
}
