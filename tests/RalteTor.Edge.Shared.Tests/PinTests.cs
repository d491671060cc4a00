/*
 * Covers staff PIN handling: salted hashing and verification, length rules for new PINs, turning
 * keyboard keys into pin-pad steps, and a guard that rejects key bursts too fast for a person.
 */
namespace RalteTor.Edge.Shared.Tests;

public class PinTests
{
    [Fact]
    public void PinHasher_verifies_only_the_same_pin_and_salt()
    {
        var salt = PinHasher.NewSaltB64();
        var hash = PinHasher.HashB64("4821", salt);
        // Verification needs both the same pin and the same salt; a fresh salt fails even with the
        // right pin.
        Assert.True(PinHasher.Verify("4821", salt, hash));
        Assert.False(PinHasher.Verify("4822", salt, hash));
        Assert.False(PinHasher.Verify("4821", PinHasher.NewSaltB64(), hash));
        // The stored hash decodes to 32 bytes.
        Assert.Equal(32, Convert.FromBase64String(hash).Length);
    }

    /// <summary>
    /// Only ASCII digits count, so Arabic-Indic digits fail. Four accepts exactly four digits, and
    /// FourToSix accepts four to six.
    /// </summary>
    [Theory]
    [InlineData(StaffPinLength.Four, "1234", true)]
    [InlineData(StaffPinLength.Four, "12345", false)]
    [InlineData(StaffPinLength.FourToSix, "123456", true)]
    [InlineData(StaffPinLength.FourToSix, "1234567", false)]
    [InlineData(StaffPinLength.FourToSix, "123", false)]
    [InlineData(StaffPinLength.FourToSix, "12a4", false)]
    [InlineData(StaffPinLength.FourToSix, "١٢٣٤", false)]
    public void AcceptsNewPin(StaffPinLength length, string pin, bool expected) =>
        Assert.Equal(expected, length.AcceptsNewPin(pin));

    /// <summary>
    /// A maximum of 5 digits falls back to Four.
    /// </summary>
    [Theory]
    [InlineData(5, StaffPinLength.Four)]
    [InlineData(6, StaffPinLength.FourToSix)]
    public void FromMaxDigits(int digits, StaffPinLength expected) =>
        Assert.Equal(expected, StaffPinLengths.FromMaxDigits(digits));

    /// <summary>
    /// Digit keys are read from both D and NumPad names. Enter and Return both submit, but a PIN
    /// shorter than four digits gives Rejected instead.
    /// </summary>
    [Theory]
    [InlineData("12", "D3", false, "123", PinPadOutcome.Changed)]
    [InlineData("12", "NumPad7", false, "127", PinPadOutcome.Changed)]
    [InlineData("12", "D3", true, "12", PinPadOutcome.Ignored)]     // Ctrl+3
    [InlineData("123456", "D1", false, "123456", PinPadOutcome.Ignored)]
    [InlineData("12", "Back", false, "1", PinPadOutcome.Changed)]
    [InlineData("", "Back", false, "", PinPadOutcome.Ignored)]
    [InlineData("1234", "Enter", false, "1234", PinPadOutcome.Submit)]
    [InlineData("123", "Return", false, "123", PinPadOutcome.Rejected)]
    [InlineData("123", "Escape", false, "123", PinPadOutcome.Cancel)]
    [InlineData("123", "F5", false, "123", PinPadOutcome.Ignored)]
    public void PinPad_key_steps(string pin, string key, bool modifiers, string expectedPin, PinPadOutcome expected)
    {
        var step = PinPadKeys.Apply(pin, PinPadKeys.FromKey(key, modifiers), StaffPinLength.Four);
        Assert.Equal((expectedPin, expected), (step.Pin, step.Outcome));
        // Only a Rejected step carries an Error.
        Assert.Equal(expected == PinPadOutcome.Rejected, step.Error is not null);
    }

    [Fact]
    public void BurstGuard_drops_the_sequence_once_then_ignores_until_a_human_gap()
    {
        var guard = new PinPadBurstGuard();
        // Select is lazy, so Observe runs while Assert.Equal enumerates, and enumerating verdicts
        // again would feed the guard the times twice. The 100 ms gap is accepted, the 10 ms gap
        // drops the sequence, and the next 10 ms gap is ignored. After that, the 80 ms gap and
        // even a step back to 1190 are accepted.
        var verdicts = new[] { 1000, 1100, 1110, 1120, 1200, 1190 }.Select(guard.Observe);
        Assert.Equal([PinPadBurstVerdict.Accept, PinPadBurstVerdict.Accept, PinPadBurstVerdict.DropSequence,
            PinPadBurstVerdict.Ignore, PinPadBurstVerdict.Accept, PinPadBurstVerdict.Accept], verdicts);
    }
}
