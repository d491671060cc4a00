using System.Linq;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Staff PIN length policy, edge-side calculator twin of
/// the API's EmployeePinLengthPolicy. The per-cafe length is a single
/// authoritative settings_meta value read at calculator open
/// (StaffPinLengths.StaffPinMax, key CafeSettingKeys.StaffPinMaxLength) and
/// threaded into every calculator as a required input, so NO calculator ships a
/// hardcoded PIN-length literal.
/// </summary>
public enum StaffPinLength
{
    /// <summary>Exactly 4 digits; the calculator auto-submits at the 4th digit.</summary>
    Four,

    /// <summary>4-6 digits; the calculator builds the PIN locally and submits explicitly.</summary>
    FourToSix,
}

/// <summary>
/// Edge rules for the per-cafe PIN length setting: the minimum stays fixed at
/// four digits, the maximum is 4 or 6 from the stored maximum key, and the
/// demo default (max key absent) is exactly four - same behaviour as before the
/// setting existed.
/// </summary>
public static class StaffPinLengths
{
    /// <summary>Minimum staff PIN digits on every edge surface (fixed by product).</summary>
    public const int MinDigits = 4;

    /// <summary>
    /// The per-cafe policy read from the stored maximum key value: 6 means
    /// 'Dört-altı haneli' (FourToSix); anything else — including an absent key
    /// — is the demo default Four.
    /// </summary>
    public static StaffPinLength FromMaxDigits(int? maxDigits) => maxDigits == 6
        ? StaffPinLength.FourToSix
        : StaffPinLength.Four;

    /// <summary>Maximum digits the policy allows.</summary>
    public static int MaxDigits(this StaffPinLength length) => length switch
    {
        StaffPinLength.Four => 4,
        StaffPinLength.FourToSix => 6,
        _ => 4,
    };

    /// <summary>
    /// Turkish range text for captions, lengths and the setup PIN hint
    /// ('4' for the demo default, '4–6' for the opt-in policy). The dash is
    /// an EN DASH (U+2013) to match the Turkish UI typography (em dash is
    /// CTO-forbidden, period-surface hyphen/period reset is carved out of
    /// this policy).
    /// </summary>
    public static string DigitsText(this StaffPinLength length) => length switch
    {
        StaffPinLength.FourToSix => $"{MinDigits}–{length.MaxDigits()}",
        _ => MinDigits.ToString(),
    };

    /// <summary>
    /// True when digit entry auto-submits at the fourth digit. Covers deadline
    /// and bootstrap PIN challenges, which submit locally without a loopback
    /// /auth/login round trip. Never true for the 4-6 policy: an automatic
    /// digit 4 submit would cut off the fifth/sixth digit (a variable-length
    /// calculator must expose an explicit Submit affordance instead).
    /// </summary>
    public static bool AutoSubmitsAtFourth(this StaffPinLength length)
        => length == StaffPinLength.Four;

    /// <summary>
    /// True when the API's POST /auth/pin-change `pin` body contract accepts
    /// the value under this length treatment: 4-6 ASCII digits on the 4-6
    /// policy, exactly 4 ASCII digits on the demo default. Mirrored by
    /// RalteTor.Api's EmployeePinLengthPolicy.IsAcceptedNewPin.
    /// </summary>
    public static bool AcceptsNewPin(this StaffPinLength length, string pin)
    {
        // Example: FourToSix gives max 6, so "12345" passes while "123" and "1234567" fail; under
        // Four only exactly four digits pass.
        int max = length.MaxDigits();
        // IsAsciiDigit rejects Unicode digits such as Arabic-Indic numerals, which char.IsDigit
        // would accept.
        return pin.Length >= MinDigits
            && pin.Length <= max
            && pin.All(char.IsAsciiDigit);
    }

    /// <summary>
    /// "len digits" message for the variable-length calculator's below-minimum
    /// feedback under the 4-6 policy.
    /// </summary>
    public static string TooShortMessage(this StaffPinLength length)
        => $"{length.DigitsText()} hane girin";

    /// <summary>
    /// Required-length pad hint in the actor bootstrap footer
    /// (Devam etmek için 4-6 haneli PIN girin).
    /// </summary>
    public static string PadHint(this StaffPinLength length)
        => $"Devam etmek için {length.DigitsText()} haneli PIN girin";
}
