namespace RalteTor.Edge.Shared;

/// <summary>
/// PIN giriş ekranının klavye ve dokunma girdilerinin çözümlemesi. Saf karar — ekran katmanına
/// bağımlı değildir. Ctrl/Alt/Win basılıyken gelen tuşlar yok sayılır.
/// </summary>
public static class PinPadKeys
{
    public static PinPadKey FromKey(string keyName, bool modifiersHeld)
    {
        // Modifier checks come first so that Ctrl+D1 and similar shortcuts never type a digit.
        if (modifiersHeld) return PinPadKey.Ignored;
        // Top-row digits arrive as "D0" to "D9"; the digit is the second character.
        if (keyName.Length == 2 && keyName[0] == 'D' && char.IsAsciiDigit(keyName[1]))
            return new PinPadKey(PinPadAction.Digit, keyName[1]);
        // Keypad digits arrive as "NumPad0" to "NumPad9"; the seventh character is the digit.
        if (keyName.Length == 7 && keyName.StartsWith("NumPad", StringComparison.Ordinal) && char.IsAsciiDigit(keyName[6]))
            return new PinPadKey(PinPadAction.Digit, keyName[6]);
        return keyName switch
        {
            "Back" => new PinPadKey(PinPadAction.Backspace),
            "Enter" or "Return" => new PinPadKey(PinPadAction.Submit),
            "Escape" => new PinPadKey(PinPadAction.Cancel),
            _ => PinPadKey.Ignored,
        };
    }

    /// <summary>
    /// On-screen buttons have no cancel; only the backspace glyph, OK and single ASCII digits
    /// count.
    /// </summary>
    public static PinPadKey FromButton(string label) => label switch
    {
        "⌫" => new PinPadKey(PinPadAction.Backspace),
        "OK" => new PinPadKey(PinPadAction.Submit),
        _ when label.Length == 1 && char.IsAsciiDigit(label[0]) => new PinPadKey(PinPadAction.Digit, label[0]),
        _ => PinPadKey.Ignored
    };

    /// <summary>
    /// Tek tuşun PIN'e uygulanması — sınır doluysa hane yok sayılır, PIN boşken geri silme yok sayılır,
    /// geçersiz uzunlukta gönderim Rejected olur.
    /// </summary>
    public static PinPadStep Apply(string pin, PinPadKey key, StaffPinLength setting) => key.Action switch
    {
        PinPadAction.Digit when PinEntry.CanAppend(pin.Length) => new PinPadStep(pin + key.Digit, PinPadOutcome.Changed),
        PinPadAction.Digit => new PinPadStep(pin, PinPadOutcome.Ignored),
        PinPadAction.Backspace when pin.Length > 0 => new PinPadStep(pin[..^1], PinPadOutcome.Changed),
        PinPadAction.Backspace => new PinPadStep(pin, PinPadOutcome.Ignored),
        PinPadAction.Submit when PinEntry.CanSubmit(pin.Length) => new PinPadStep(pin, PinPadOutcome.Submit),
        // Dört haneden kısa PIN gönderilirse Rejected — StaffPinLengths.TooShortMessage ile aynı mesaj.
        PinPadAction.Submit => new PinPadStep(pin, PinPadOutcome.Rejected, StaffPinLengths.TooShortMessage(setting)),
        PinPadAction.Cancel => new PinPadStep(pin, PinPadOutcome.Cancel),
        _ => new PinPadStep(pin, PinPadOutcome.Ignored),
    };
}
