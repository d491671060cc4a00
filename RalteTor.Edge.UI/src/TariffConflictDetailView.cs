namespace RalteTor.Edge.UI;

/// <summary>Core /api/local/tariff-conflicts/{id}: the conflict and the local, remote and base snapshots.</summary>
public sealed record TariffConflictDetailView(
    TariffConflictSummaryView Summary,
    string? LocalSnapshotJson,
    string? RemoteSnapshotJson,
    bool RemoteComplete,
    string? BaseSnapshotJson,
    IReadOnlyList<string> RelatedOperationIds);

/// <summary>The server's tariff conflict summary as the Edge interface reads it.</summary>
public sealed record TariffConflictSummaryView(long Id, string TariffPublicId, long LocalTariffId, string TariffName,
    DateTimeOffset DetectedAt, string DetectedSource, IReadOnlyList<string> ConflictingFields, int LocalRevision, int RemoteRevision,
    string State, DateTimeOffset? ResolvedAt, string? ResolutionType);
