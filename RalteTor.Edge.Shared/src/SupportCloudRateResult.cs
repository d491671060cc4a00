using System;

namespace RalteTor.Edge.Shared;

/// <summary>Puanlama sonucu: <c>Ok=false</c> + <see cref="Error"/> hatayı taşır.</summary>
public sealed record SupportCloudRateResult(
    bool Ok,
    string? Error = null,
    string? Message = null,
    int? Rating = null,
    string? RatingComment = null,
    DateTimeOffset? RatedAt = null);
