/*
 * Serves the release notes for the running core version, keeping the source list cached in memory
 * and on disk. GetReleaseNotesAsync gets the source list from GetSourceNotesAsync. That method
 * returns the in-memory copy while it is fresh, or joins or starts a single shared fetch. The
 * fetch asks the cloud, falls back to the disk cache on failure or on a sanitized list that comes
 * out empty, and remembers the result for a freshness window. When no note matches the running
 * version, the manifest's notes are appended before ReleaseNotesResolver picks the final list.
 * _gate guards the in-memory state and _fileGate guards the cache file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RalteTor.Edge.Shared;
using RalteTor.Edge.Sync;

namespace RalteTor.Edge.Core;

public sealed class ReleaseNotesService
{
    private readonly object _gate = new();
    private readonly object _fileGate = new();
    private readonly UpdateStagePaths _paths;
    private readonly TimeProvider _clock;

    private IReadOnlyList<ReleaseNoteDto>? _sourceNotes;
    private DateTimeOffset _sourceExpiresAt = DateTimeOffset.MinValue;
    /// <summary>
    /// The shared fetch task: concurrent callers arriving after expiry await one cloud request
    /// instead of each starting their own.
    /// </summary>
    private Task<IReadOnlyList<ReleaseNoteDto>>? _inflight;

    public ReleaseNotesService(UpdateStagePaths stagePaths, TimeProvider clock)
    {
        _paths = stagePaths;
        _clock = clock;
    }

    /// <summary>
    /// Cloud-backed results stay fresh for 15 minutes, but a disk-cache fallback lasts only 1
    /// minute, so a recovered cloud is tried again soon.
    /// </summary>
    internal static readonly TimeSpan CloudFreshness = TimeSpan.FromMinutes(15);
    internal static readonly TimeSpan FallbackFreshness = TimeSpan.FromMinutes(1);

    private string CacheFilePath => Path.Combine(_paths.CoreDirectory, "release-notes-cache.json");

    /// <summary>
    /// Cloud notes first; a running core missing from the cloud list still shows its own
    /// shipped manifest notes (the updater's sink copies them). A dead or unconfigured
    /// cloud falls back to the disk cache, then to whatever the updater recorded.
    /// </summary>
    public async Task<IReadOnlyList<ReleaseNoteDto>> GetReleaseNotesAsync(
        ICloudClient cloud, string runningVersion, CancellationToken ct = default)
    {
        // WaitAsync lets this caller stop waiting when cancelled while the shared fetch keeps
        // running for the others, since the fetch itself uses CancellationToken.None.
        var sourceNotes = await GetSourceNotesAsync(cloud).WaitAsync(ct);
        var combined = sourceNotes.ToList();
        if (!combined.Any(n => UpdateVersionMatch.Same(n.Version, runningVersion)))
        {
            var manifestText = _paths.ReadManifestReleaseNotes(runningVersion);
            if (manifestText is not null)
                combined.Add(ReleaseNotesResolver.CreateFromManifest(
                    UpdateVersionMatch.Normalize(runningVersion), manifestText));
        }

        return ReleaseNotesResolver.ForRunningVersion(combined, runningVersion);
    }

    private Task<IReadOnlyList<ReleaseNoteDto>> GetSourceNotesAsync(ICloudClient cloud)
    {
        lock (_gate)
        {
            if (_sourceNotes is not null && _clock.GetUtcNow() < _sourceExpiresAt)
                return Task.FromResult(_sourceNotes);
            // A completed task is replaced here only after the memory cache was missing or
            // expired, so each expiry starts at most one new fetch.
            if (_inflight is null || _inflight.IsCompleted)
                _inflight = FetchSourceNotesAsync(cloud);
            return _inflight;
        }
    }

    private async Task<IReadOnlyList<ReleaseNoteDto>> FetchSourceNotesAsync(ICloudClient cloud)
    {
        ReleaseNotesCloudResult cloudResult;
        try
        {
            // Network, timeout, cancellation and JSON failures become a not-ok "offline" result,
            // which then takes the disk fallback below.
            cloudResult = await cloud.GetReleaseNotesAsync(CancellationToken.None);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                                      or OperationCanceledException or JsonException)
        {
            cloudResult = new ReleaseNotesCloudResult(false, Array.Empty<ReleaseNoteDto>(), "offline");
        }

        // Only a successful reply with zero notes clears the disk cache; a failed call with zero
        // notes keeps it.
        if (cloudResult is { Ok: true, Notes: { Count: 0 } })
        {
            // The cloud answered with an empty list: drop stale disk copies.
            DeleteDiskCache();
            Remember(Array.Empty<ReleaseNoteDto>(), CloudFreshness);
            return Array.Empty<ReleaseNoteDto>();
        }

        // If sanitizing leaves nothing, control falls through to the disk cache, just as it does
        // for a failed call.
        var notes = cloudResult.Ok
            ? ReleaseNotesResolver.Sanitize(cloudResult.Notes)
            : Array.Empty<ReleaseNoteDto>();
        if (notes.Count > 0)
        {
            SaveDiskCache(notes);
            Remember(notes, CloudFreshness);
            return notes;
        }

        var fallback = LoadDiskCache();
        Remember(fallback, FallbackFreshness);
        return fallback;
    }

    private void Remember(IReadOnlyList<ReleaseNoteDto> notes, TimeSpan freshness)
    {
        lock (_gate)
        {
            _sourceNotes = notes;
            _sourceExpiresAt = _clock.GetUtcNow() + freshness;
        }
    }

    private void SaveDiskCache(IReadOnlyList<ReleaseNoteDto> notes)
    {
        lock (_fileGate)
        {
            // Writing a temp file and then moving it over the cache means the cache file is only
            // ever replaced by a fully written copy.
            var tmp = CacheFilePath + ".tmp";
            try
            {
                File.WriteAllText(tmp, JsonSerializer.Serialize(notes));
                File.Move(tmp, CacheFilePath, overwrite: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                TryDelete(tmp);
            }
        }
    }

    private void DeleteDiskCache()
    {
        lock (_fileGate)
        {
            TryDelete(CacheFilePath);
        }
    }

    private IReadOnlyList<ReleaseNoteDto> LoadDiskCache()
    {
        lock (_fileGate)
        {
            try
            {
                return File.Exists(CacheFilePath)
                    ? ReleaseNotesResolver.ParseCloudReleaseNotes(File.ReadAllText(CacheFilePath))
                    : Array.Empty<ReleaseNoteDto>();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return Array.Empty<ReleaseNoteDto>();
            }
        }
    }

    private static void TryDelete(string path)
    {
        // Failures are ignored, so a missing or locked file simply leaves the cache as it was.
        try { File.Delete(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
