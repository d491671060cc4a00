using System.Text.Json;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

public sealed class UpdateStagePaths
{
    public UpdateStagePaths(string coreDirectory) => CoreDirectory = coreDirectory;

    public string CoreDirectory { get; }
    public string StageDirectory => Path.Combine(CoreDirectory, UpdateDownloadService.StageDirName);
    public string PackagePath => Path.Combine(StageDirectory, "package.zip");
    public string StagedRecordPath => Path.Combine(StageDirectory, "staged.json");

    /// The authoritative install tree, one level above the Core slot.
    public string? InstallDirectory => Directory.GetParent(CoreDirectory.TrimEnd(
        Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))?.FullName;

    /// <summary>
    /// The version is sanitised before use in a file name, so each version gets its own marker file
    /// in the stage directory.
    /// </summary>
    public string AttemptMarkerPath(string version) =>
        Path.Combine(StageDirectory, "install-attempted-" + UpdateScheduler.SanitiseVersion(version) + ".marker");

    private const string ManifestReleaseNotesPrefix = "release-notes-manifest-";

    /// <summary>
    /// The version is normalised before sanitising, so spellings that UpdateVersionMatch.Normalize
    /// treats as equal share one file.
    /// </summary>
    public string ManifestReleaseNotesPath(string version) => Path.Combine(
        CoreDirectory,
        ManifestReleaseNotesPrefix + UpdateScheduler.SanitiseVersion(UpdateVersionMatch.Normalize(version)) + ".json");

    /// Mirror the latest manifest notes into a tiny record beside the Core slot; older records
    /// other than the one for keepVersion are removed.
    public void WriteManifestReleaseNotes(string version, string? releaseNotes, string keepVersion)
    {
        try
        {
            var path = ManifestReleaseNotesPath(version);
            var keepPath = ManifestReleaseNotesPath(keepVersion);
            // Every notes file except the one being written and the one for keepVersion is
            // deleted, so at most two remain.
            foreach (var stale in Directory.EnumerateFiles(CoreDirectory, ManifestReleaseNotesPrefix + "*.json"))
                if (!string.Equals(stale, path, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(stale, keepPath, StringComparison.OrdinalIgnoreCase))
                    File.Delete(stale);

            // Blank notes remove this version's file rather than writing an empty record, so a
            // later read returns null.
            if (string.IsNullOrWhiteSpace(releaseNotes))
            {
                File.Delete(path);
                return;
            }
            File.WriteAllText(path, JsonSerializer.Serialize(new ManifestReleaseNotesRecord(version, releaseNotes)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* ignore */ }
    }

    /// Best manifest notes for the decided target — matched to the version so a stale file from
    /// a prior check can never attach its notes to a different release.
    public string? ReadManifestReleaseNotes(string version)
    {
        // A version that normalises to empty has no file of its own, so null is returned before
        // touching the disk.
        if (UpdateVersionMatch.Normalize(version).Length == 0) return null;
        try
        {
            var path = ManifestReleaseNotesPath(version);
            if (!File.Exists(path)) return null;
            var record = JsonSerializer.Deserialize<ManifestReleaseNotesRecord>(File.ReadAllText(path));
            // The stored version is checked again because different raw versions may map to the
            // same sanitised file name.
            return record != null && UpdateVersionMatch.Same(record.Version, version) &&
                   !string.IsNullOrWhiteSpace(record.ReleaseNotes)
                ? record.ReleaseNotes
                : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { return null; }
    }

    /// Raw staged.json element, or null when it is missing or unreadable; ReadStagedRecord
    /// reads it strictly.
    public JsonElement? ReadStagedInfo()
    {
        if (!File.Exists(StagedRecordPath)) return null;
        try { return JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(StagedRecordPath)); }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        { return null; }
    }

    /// Strictly validated staged identity: a non-empty target, a non-empty sha256 and a positive
    /// size are required up front. Missing/blank/nonsense all yield null. The signature is
    /// carried as it stands.
    public StagedPackageRecord? ReadStagedRecord()
    {
        var info = ReadStagedInfo();
        if (info is not { ValueKind: JsonValueKind.Object }) return null;

        string? targetVersion = ReadString(info.Value, "targetVersion");
        string? sha256 = ReadString(info.Value, "sha256");
        // A missing, non-numeric or out-of-range sizeBytes becomes 0, which the check below
        // rejects.
        long sizeBytes =
            info.Value.TryGetProperty("sizeBytes", out var size) &&
            size.ValueKind == JsonValueKind.Number && size.TryGetInt64(out var parsedSize)
                ? parsedSize
                : 0;
        if (string.IsNullOrWhiteSpace(targetVersion) ||
            string.IsNullOrWhiteSpace(sha256) ||
            sizeBytes <= 0) return null;

        // Signature and sourceRevision stay optional and are null when absent or not strings.
        string? signature = ReadString(info.Value, "signature");
        // Only a literal JSON true counts; a string "true", a number or a missing property all
        // read as false.
        bool mandatory = info.Value.TryGetProperty("mandatory", out var mandatoryElement) &&
                         mandatoryElement.ValueKind == JsonValueKind.True;
        string? sourceRevision = ReadString(info.Value, "sourceRevision");

        return new StagedPackageRecord(
            targetVersion,
            sha256,
            sizeBytes,
            signature,
            mandatory,
            sourceRevision);
    }

    /// <summary>
    /// Non-string values such as numbers give null instead of throwing.
    /// </summary>
    private static string? ReadString(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Rooted at the application base directory, so the stage folder sits beside the running
    /// service.
    /// </summary>
    public static UpdateStagePaths Default { get; } = new(AppContext.BaseDirectory);

    private sealed record ManifestReleaseNotesRecord(string Version, string ReleaseNotes);
}

public sealed record VisitDiscountOffer(
    bool IsActive,
    int VisitNumber,
    decimal DiscountPercent,
    decimal BaseAmount,
    decimal DiscountAmount,
    int NextVisitNumber = 0,
    decimal NextDiscountPercent = 0);
