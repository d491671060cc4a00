/*
 * Holds how many times an install of a target version was tried, when it was last tried, and its
 * result and error text, serialized with camel-case JSON names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalteTor.Edge.Core;

/// <summary>
/// Retry bookkeeping record (attempt.json).
/// </summary>
public sealed record UpdateInstallState(
    [property: JsonPropertyName("targetVersion")] string? TargetVersion,
    [property: JsonPropertyName("attempts")] int Attempts,
    [property: JsonPropertyName("lastAttemptAt")] DateTimeOffset? LastAttemptAt,
    [property: JsonPropertyName("result")] string? Result,
    [property: JsonPropertyName("error")] string? Error)
{
    /// <summary>
    /// Starting state: no target version, zero attempts, no timestamp, result "none" and no error.
    /// </summary>
    public static UpdateInstallState Empty { get; } = new(null, 0, null, "none", null);
}
