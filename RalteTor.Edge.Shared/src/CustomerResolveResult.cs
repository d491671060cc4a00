namespace RalteTor.Edge.Shared;

/// <summary>
/// Müşteri çözümleme cevabı.
/// </summary>
public sealed record CustomerResolveResult(
    bool Ok,
    CustomerDto? Customer = null,
    int StatusCode = 0,
    string? Error = null);
