namespace RalteTor.Edge.Core;

/// <summary>
/// Bir paket hazırlama (stage) denemesinin sonucu.
/// </summary>
public sealed record UpdateStageResult(
    bool Staged,
    string TargetVersion,
    string Reason,
    string? StagedPath = null,
    bool Mandatory = false);
