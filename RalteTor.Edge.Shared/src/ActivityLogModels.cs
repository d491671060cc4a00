/*
 * Immutable records carrying activity log entries with their Count, a Truncated flag and a Max
 * value.
 */
namespace RalteTor.Edge.Shared;

public sealed record ActivityLogEnvelope(
    IReadOnlyList<ActivityLogDto> Items,
    int Count,
    bool Truncated,
    int Max
);

public sealed record ActivityLogDto(
    long Id,
    string Action,
    string? Description,
    string? UserName,
    decimal? Amount,
    string? Via,
    DateTimeOffset CreatedAt
);
