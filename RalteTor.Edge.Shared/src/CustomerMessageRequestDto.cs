/*
 * Request record that requires EdgeLocalUuid; the other four fields default to null.
 */
namespace RalteTor.Edge.Shared;

public sealed record CustomerMessageRequestDto(
    string EdgeLocalUuid,
    string? Template = null,
    string? Title = null,
    string? Body = null,
    string? IdempotencyKey = null
);
