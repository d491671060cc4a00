/*
 * Carries a tariff mutation's outcome, status code, optional error details, retry delay and raw
 * response.
 */
using System;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Only Outcome and StatusCode are required; other fields default to null.
/// </summary>
public sealed record TariffMutationResult(
    TariffMutationOutcome Outcome,
    int StatusCode,
    string? ErrorCode = null,
    string? ErrorMessage = null,
    TimeSpan? RetryAfter = null,
    string? ResponseJson = null);
