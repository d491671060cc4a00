/*
 * Describes the running build: version, source revision and its dirty flag, commit and build
 * times, and channel. FromAssembly gathers the assembly's metadata attributes and informational
 * version, reads an optional JSON file beside the app, and hands everything to Parse. Parse does
 * the normalising and can also be called directly. The display properties chain: RevisionKnown
 * feeds SourceState, which picks the DisplayLabel format.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace RalteTor.Edge.Shared;

public sealed record BuildInfo(
    string Version,
    string ReleaseTag,
    string SourceRevision,
    bool? SourceDirty,
    string? SourceCommitTimeUtc,
    string? BuildTimeUtc,
    string Channel)
{
    public const string UnknownRevision = "unknown";

    public const string BuildInfoFileName = "build-info.json";

    public const string RevisionKey = "RalteTor.SourceRevision";
    public const string DirtyKey = "RalteTor.SourceDirty";
    public const string CommitTimeKey = "RalteTor.SourceCommitTimeUtc";
    public const string ChannelKey = "RalteTor.Channel";

    /// <summary>
    /// A revision counts as known only if it is not the placeholder and has at least seven
    /// characters, which ShortRevision slices without range errors.
    /// </summary>
    public bool RevisionKnown =>
        SourceRevision.Length >= 7 && SourceRevision != UnknownRevision;

    public bool IsCleanRelease => RevisionKnown && SourceDirty == false;

    public string ShortRevision => RevisionKnown ? SourceRevision[..7] : UnknownRevision;

    /// <summary>
    /// An unknown revision or an unset dirty flag both give the placeholder state, even when the
    /// other half is known.
    /// </summary>
    public string SourceState => (RevisionKnown, SourceDirty) switch
    {
        (true, false) => "clean",
        (true, true) => "dirty",
        _ => UnknownRevision,
    };

    public string DisplayLabel => SourceState switch
    {
        "clean" => $"{Version} · {ShortRevision}",
        "dirty" => $"{Version} · {ShortRevision} (commit'siz değişiklik içeriyor)",
        _ => $"{Version} · kaynak bilinmiyor",
    };

    public static BuildInfo FromAssembly(System.Reflection.Assembly assembly, string? baseDirectory = null)
    {
        // Duplicate metadata keys collapse to the last attribute returned, so ToDictionary does
        // not throw on repeats.
        var metadata = assembly.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
            .GroupBy(attribute => attribute.Key, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Last().Value, StringComparer.Ordinal);

        var informational = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        var version = informational?.StartsWith("release-v", StringComparison.OrdinalIgnoreCase) == true
            ? informational["release-v".Length..]
            : assembly.GetName().Version?.ToString(3) ?? "0.0.0";

        string? json = null;
        var path = Path.Combine(baseDirectory ?? AppContext.BaseDirectory, BuildInfoFileName);
        // A missing or unreadable file is not fatal; the build time simply stays unknown.
        try
        {
            if (File.Exists(path))
                json = File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            json = null;
        }

        return Parse(version, informational, metadata, json);
    }

    public static BuildInfo Parse(
        string version,
        string? releaseTag,
        IReadOnlyDictionary<string, string> metadata,
        string? buildInfoJson)
    {
        // Blank or missing metadata becomes null through Clean, then falls back: revision to the
        // placeholder, channel to "dev".
        var revision = Clean(metadata.GetValueOrDefault(RevisionKey)) ?? UnknownRevision;
        var dirty = ParseDirty(metadata.GetValueOrDefault(DirtyKey));
        var commitTime = ToUtc(Clean(metadata.GetValueOrDefault(CommitTimeKey)));
        var channel = Clean(metadata.GetValueOrDefault(ChannelKey)) ?? "dev";

        string? buildTime = null;
        if (!string.IsNullOrWhiteSpace(buildInfoJson))
        {
            try
            {
                using var document = JsonDocument.Parse(buildInfoJson);
                var root = document.RootElement;
                buildTime = ReadString(root, "buildTimeUtc");

                // The file's build time is kept only if its revision matches the assembly's,
                // ignoring case, so a stale file from another build reports no time; a file
                // without a revision is accepted.
                var fileRevision = ReadString(root, "sourceRevision");
                if (fileRevision is not null &&
                    !string.Equals(fileRevision, revision, StringComparison.OrdinalIgnoreCase))
                {
                    buildTime = null;
                }
            }
            catch (JsonException)
            {
                buildTime = null;
            }
        }

        return new BuildInfo(
            version,
            releaseTag ?? version,
            revision,
            dirty,
            commitTime,
            buildTime,
            channel);
    }

    /// <summary>
    /// Only "true" or "false", in any case and with surrounding space, set the flag; anything else
    /// leaves it unknown.
    /// </summary>
    private static bool? ParseDirty(string? raw) =>
        raw?.Trim().ToLowerInvariant() switch
        {
            "false" => false,
            "true" => true,
            _ => null,
        };

    private static string? Clean(string? raw) =>
        string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();

    private static string? ToUtc(string? raw)
    {
        // A parseable time is shifted to UTC at second precision, so 12:00 at +03:00 becomes 09:00
        // with a Z suffix; unparseable text passes through unchanged.
        if (raw is null || !DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            return raw;

        return parsed.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns null unless the root is an object holding the property as a JSON string; numbers,
    /// nulls and arrays are ignored.
    /// </summary>
    private static string? ReadString(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object &&
        root.TryGetProperty(name, out var element) &&
        element.ValueKind == JsonValueKind.String
            ? Clean(element.GetString())
            : null;
}
