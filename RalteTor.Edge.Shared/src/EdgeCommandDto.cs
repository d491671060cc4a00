namespace RalteTor.Edge.Shared;

/// <summary>
/// Command-channel item.
/// </summary>
public sealed record EdgeCommandDto(
    long Id,
    string Kind,
    string PayloadJson);
