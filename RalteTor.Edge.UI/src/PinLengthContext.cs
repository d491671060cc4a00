using System.Text.Json;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>
/// The operator's chosen staff PIN length, read off a station status payload's
/// <c>pinMaxDigits</c>, so the pads show and the policy enforces the live length.
/// </summary>
public static class PinLengthContext
{
    /// <summary>The live chosen length.</summary>
    public static StaffPinLength Current { get; private set; }

    /// <summary>Applies one station status payload's <c>pinMaxDigits</c>.</summary>
    public static void ApplyStatus(JsonElement status) =>
        Current = StaffPinLengths.FromMaxDigits(
            status.ValueKind == JsonValueKind.Object
            && status.TryGetProperty("pinMaxDigits", out var v)
            && v.ValueKind == JsonValueKind.Number
            && v.TryGetInt32(out var n)
                ? n
                : null);
}
