/*
 * Identity of a staged update package, read back from staged.json.
 */
namespace RalteTor.Edge.Core;

/// <summary>
/// Built only when target, sha256 and a positive size are present.
/// </summary>
public sealed record StagedPackageRecord(
    string TargetVersion,
    string Sha256,
    long SizeBytes,
    string Signature,
    bool Mandatory,
    string SourceRevision);
