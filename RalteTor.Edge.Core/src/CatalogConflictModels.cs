/*
 * Declares two positional records for a catalog conflict: a summary of identity, revisions, state
 * and resolution, and a detail that nests that summary with snapshot JSON and related operation
 * ids.
 */
namespace RalteTor.Edge.Core;

public sealed record CatalogConflictSummary(
    long Id,
    string EntityType,
    string EntityPublicId,
    long LocalEntityId,
    string? EntityName,
    DateTimeOffset DetectedAt,
    string DetectedSource,
    IReadOnlyList<string> ConflictingFields,
    int LocalRevision,
    int RemoteRevision,
    string State,
    DateTimeOffset? ResolvedAt,
    string? ResolutionType);

/// <summary>
/// Only the local snapshot is required; the remote and base snapshots may be null.
/// </summary>
public sealed record CatalogConflictDetail(
    CatalogConflictSummary Summary,
    string LocalSnapshotJson,
    string? RemoteSnapshotJson,
    bool RemoteComplete,
    string? BaseSnapshotJson,
    IReadOnlyList<string> RelatedOperationIds);
