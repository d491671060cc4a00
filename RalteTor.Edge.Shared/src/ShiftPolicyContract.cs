using System;

namespace RalteTor.Edge.Shared;

/// <summary>Shift gate policy snapshot consumed by both edge hosts.</summary>
public sealed record ShiftPolicyView(bool Required);

/// <summary>Request body for <c>PATCH /api/cafe/shift-policy</c>.</summary>
public sealed record ShiftPolicyUpdateRequest(bool? Required = null);

/// <summary>Typed persistence helpers for the plain-text cafe setting.</summary>
public static class ShiftPolicyContract
{
    /// <summary>Product default: shift is required while the setting is absent.</summary>
    public const bool DefaultRequired = true;

    /// <summary>
    /// Only "false" in any case, after trimming, disables the gate; null, empty, "0" or "no" all
    /// mean required, matching DefaultRequired.
    /// </summary>
    public static bool ParseStoredRequired(string? raw)
    {
        const StringComparison Comparison = StringComparison.OrdinalIgnoreCase;
        return !string.Equals(raw?.Trim(), bool.FalseString, Comparison);
    }

    public static ShiftPolicyView FromStored(string? raw) =>
        new(ParseStoredRequired(raw));

    /// <summary>
    /// Writes lowercase "true"/"false"; ParseStoredRequired ignores case, so either form
    /// round-trips.
    /// </summary>
    public static string FormatStored(bool required) =>
        required ? bool.TrueString.ToLowerInvariant() : bool.FalseString.ToLowerInvariant();
}
