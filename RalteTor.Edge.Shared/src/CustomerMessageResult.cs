/*
 * Outcome of a customer message send; every field but Ok has a default, so a failure can omit
 * counts and ids.
 */
namespace RalteTor.Edge.Shared;

public sealed record CustomerMessageResult(
    bool Ok,
    string? DispatchUuid = null,
    int RecipientsCount = 0,
    int PushReachableCount = 0,
    IReadOnlyList<long>? MessageIds = null,
    bool Replayed = false,
    string? Error = null,
    string? Message = null,
    bool StaleGeneration = false);
