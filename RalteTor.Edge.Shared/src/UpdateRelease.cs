/*
 * Immutable records for update data: a release with version, channel, URL, hash, signature and
 * size, a manifest of releases, and an update check's outcome.
 */
namespace RalteTor.Edge.Shared;

public sealed record UpdateRelease(
    string Version,
    string Channel,
    string Url,
    string Sha256,
    string Signature,
    long SizeBytes,
    bool Mandatory = false,
    string? ReleaseNotes = null,
    string? SourceRevision = null);

public sealed record UpdateManifest(string Schema, IReadOnlyList<UpdateRelease> Releases);

public sealed record UpdateCheckResult(
    bool UpdateAvailable,
    string CurrentVersion,
    string Channel,
    string? TargetVersion,
    bool Mandatory,
    string Reason,
    UpdateRelease? Release);
