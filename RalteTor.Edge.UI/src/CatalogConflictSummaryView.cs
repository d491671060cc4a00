namespace RalteTor.Edge.UI;

/// <summary>The server conflict summary used by the Edge interface.</summary>
public sealed record CatalogConflictSummaryView(long Id, string EntityType, string EntityPublicId, long LocalEntityId, string EntityName,
    DateTimeOffset DetectedAt, string DetectedSource, IReadOnlyList<string> ConflictingFields, int LocalRevision, int RemoteRevision,
    string State, DateTimeOffset? ResolvedAt, string? ResolutionType);
