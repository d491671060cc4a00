using System;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Result of a catalog mutation: the <see cref="CatalogMutationOutcome"/> together
/// with the status code, error details, retry delay and raw response.
/// </summary>
public sealed record CatalogMutationResult(
    CatalogMutationOutcome Outcome,
    int StatusCode,
    string? ErrorCode = null,
    string? ErrorMessage = null,
    TimeSpan? RetryAfter = null,
    string? ResponseJson = null);
