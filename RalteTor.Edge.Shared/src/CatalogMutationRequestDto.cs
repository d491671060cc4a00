namespace RalteTor.Edge.Shared;

/// <summary>
/// Outbound catalog-mutation payload.
/// </summary>
public sealed record CatalogMutationRequestDto(
    string OperationId,
    string EntityType,
    string OperationType,
    string? PublicId,
    long? RemoteId,
    int? BaseRevision,
    string? PayloadJson);
