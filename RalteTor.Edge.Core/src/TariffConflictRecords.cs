/*
 * Immutable records describing a tariff conflict: a summary with local and remote revision numbers
 * and optional resolution fields, plus a detail record that adds JSON snapshot strings.
 */
namespace RalteTor.Edge.Core;

public sealed record TariffConflictSummary(
    long Id,
    string TariffPublicId,
    long LocalTariffId,
    string TariffName,
    DateTimeOffset DetectedAt,
    string DetectedSource,
    IReadOnlyList<string> ConflictingFields,
    int LocalRevision,
    int RemoteRevision,
    string State,
    DateTimeOffset? ResolvedAt,
    string? ResolutionType);

/// <summary>
/// Nests the whole summary record instead of repeating its fields.
/// </summary>
public sealed record TariffConflictDetail(
    TariffConflictSummary Summary,
    string LocalSnapshotJson,
    string RemoteSnapshotJson,
    bool RemoteComplete,
    string BaseSnapshotJson,
    IReadOnlyList<string> RelatedOperationIds);
