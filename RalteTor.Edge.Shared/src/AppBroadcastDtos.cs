/*
 * Defines the fixed audience keys a broadcast can target, plus records for a broadcast request and
 * for audience and send results. IsValid checks a requested audience against that key list.
 */
namespace RalteTor.Edge.Shared;

public static class AppBroadcastAudiences {
    public const string All = "all";
    public const string Active30 = "active_30";
    public const string Inactive30 = "inactive_30";
    public const string BirthdayToday = "birthday_today";

    public static readonly IReadOnlyList<string> Values = [All, Active30, Inactive30, BirthdayToday];

    /// <summary>
    /// Matching is exact and case-sensitive, and null returns false instead of throwing.
    /// </summary>
    public static bool IsValid(string? audience) => audience is not null && Values.Contains(audience);
}

public sealed record AppBroadcastRequestDto(string Audience, string Title, string Message, string IdempotencyKey);

public sealed record AppBroadcastAudienceResult(bool Ok, int Count = 0, bool PushEnabled = false, string? Error = null, string? Message = null);

/// <summary>
/// Every field except Ok has a default, so a failure can be built from Ok, Error and Message alone.
/// </summary>
public sealed record AppBroadcastResult(bool Ok, long? BroadcastId = null, int RecipientCount = 0, bool Replayed = false, string? Error = null, string? Message = null, bool StaleGeneration = false);
