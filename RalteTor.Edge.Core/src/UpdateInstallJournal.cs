using System.Text.Json;
using System.Text.Json.Serialization;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// The durable memory behind <see cref="UpdateService"/>. Everything the updater
/// has to remember across process boundaries lives here, because the helper script
/// stops the service, and then the process is gone.
/// <para>
/// What it guarantees is deliberately narrow and testable: <see cref="Read"/>
/// never throws and always returns something usable (a corrupt file is treated as
/// "no history", never as a crash), and writing is best-effort, so an unwritable
/// disk never throws into a caller.
/// </para>
/// </summary>
public sealed class UpdateInstallJournal
{
    private readonly object _gate = new();
    private readonly string _directory;

    public UpdateInstallJournal(string baseDirectory)
    {
        _directory = baseDirectory;
    }

    /// <summary>Kök dizinden yapıcı (üretim kablolaması).</summary>
    public UpdateInstallJournal() : this(AppContext.BaseDirectory) { }

    /// <summary>Attempts allowed per target version before automatic retries stop.</summary>
    public const int MaxAttempts = 3;

    public const string StateFileName = "update-state.json";
    public const string InstallLockFileName = "update-installing.lock";

    public string StatePath => Path.Combine(_directory, StateFileName);
    public string InstallLockPath => Path.Combine(_directory, InstallLockFileName);

    /// <summary>
    /// Whether the global kurulum lock is currently held open — i.e. a real install
    /// script is live right now. A locked file is a live script; anything else —
    /// missing, readable, a permission fault we cannot see through — is treated as
    /// "not running" so reconciliation is never blocked on something the OS itself
    /// wouldn't.
    /// </summary>
    public bool InstallScriptRunning()
    {
        var path = InstallLockPath;
        if (!File.Exists(path))
            return false;

        try
        {
            // The share flags admit every other opener, so this open fails only when the script
            // holds the file without sharing; that failure is the running signal.
            using var _ = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            return false;            // we could open it, so the script isn't holding it
        }
        catch (IOException)
        {
            return true;             // held open by a live script
        }
        catch (UnauthorizedAccessException)
        {
            return false;            // can't see, don't invent a block
        }
    }

    /// <summary>The script transcript for one target. Sanitised file name because a
    /// version string is external input.</summary>
    public string LogPathFor(string version)
    {
        var name = UpdateScheduler.SanitiseVersion(version);
        return Path.Combine(_directory, "logs", $"update-{name}.log");
    }

    /// <summary>Reads the current state. Never throws: a missing, truncated or
    /// corrupt file is indistinguishable from "never attempted".</summary>
    public UpdateInstallState Read()
    {
        lock (_gate)
            return ReadUnlocked();
    }

    /// <summary>Records the publish of a staged installer (and the attempt counter
    /// it may imply). Does not claim the install succeeded — a later start resolves
    /// that, after the detached script has run.</summary>
    public void RecordAttempt(string version)
    {
        lock (_gate)
        {
            var current = ReadUnlocked();
            // Target comparison ignores case, so "1.2.0-RC" and "1.2.0-rc" share one retry
            // counter; any new target restarts the count at 1, e.g. attempts 3 on 1.4 then an
            // attempt on 1.5 gives 1.
            var sameTarget = string.Equals(current.TargetVersion, version, StringComparison.OrdinalIgnoreCase);
            var attempts = sameTarget ? current.Attempts + 1 : 1;

            Write(new UpdateInstallState(
                TargetVersion: version,
                Attempts: attempts,
                LastAttemptAt: DateTimeOffset.UtcNow,
                Result: "pending",
                Error: null));
        }
    }

    /// <summary>Records a decline (an open session, an unresolved floor condition)
    /// WITHOUT charging an install attempt: an owner declining, or a clerk racing a
    /// session in, is not an install failure and must never burn the retry budget.</summary>
    public void RecordDeferred(string version, string reason)
    {
        lock (_gate)
        {
            var current = ReadUnlocked();
            var sameTarget = string.Equals(current.TargetVersion, version, StringComparison.OrdinalIgnoreCase);

            if (sameTarget && current.Result == "failed")
                return;   // keep a recorded failure's reason; it is what the UI explains

            Write(new UpdateInstallState(
                TargetVersion: version,
                Attempts: sameTarget ? current.Attempts : 0,
                LastAttemptAt: current.LastAttemptAt,
                Result: "deferred",
                Error: reason));
        }
    }

    /// <summary>
    /// Resolves a pending attempt against the version this process actually runs.
    /// The staged script stops the service, swaps the binaries and starts it back;
    /// if the new binary runs, its version equals the target.
    /// <para>
    /// Non-destructive toward an in-flight script: the global kurulum lock is
    /// consulted FIRST, and a held lock means the swap is still running, so the
    /// pending attempt is left intact. With no live script, a matching version is
    /// recorded as "ok" and anything else as "failed". A "deferred" or "failed"
    /// result whose target is now the running build is healed to "ok"; any other
    /// result is left alone.
    /// </para>
    /// </summary>
    public UpdateInstallState ResolveOnStartup(string currentVersion)
    {
        lock (_gate)
        {
            var state = ReadUnlocked();

            // Only a pending result can be settled by outcome; an "ok" or a differing
            // deferred/failed state is returned unchanged and nothing is written.
            if (state.Result != "pending")
            {
                // A deferred or failed target that is now the running build was
                // installed after all: clear the stale reason.
                if ((state.Result is "deferred" or "failed") &&
                    VersionMatches(state.TargetVersion, currentVersion))
                {
                    // Attempts reset to 0 on success so a later reinstall of the same version, if
                    // ever targeted again, gets a full budget.
                    var healed = state with { Result = "ok", Attempts = 0, Error = null };
                    Write(healed);
                    return healed;
                }
                return state;
            }

            // The kurulum betiği is still running: leave the pending attempt intact
            // for a later pass.
            if (InstallScriptRunning())
                return state;

            if (VersionMatches(state.TargetVersion, currentVersion))
            {
                var ok = state with { Result = "ok", Attempts = 0, Error = null };
                Write(ok);
                return ok;
            }

            // The script ran to completion (the lock is gone) and the service is back,
            // yet this process is not the target.
            var failed = state with
            {
                Result = "failed",
                Error = LastErrorFromLog(state.TargetVersion)
                    ?? $"Kurulum sonrası çalışan sürüm {currentVersion}; hedef {state.TargetVersion} uygulanmadı.",
            };
            Write(failed);
            return failed;
        }
    }

    /// <summary>
    /// Terminal failure for a pending attempt whose script is not running, whose
    /// <see cref="UpdateInstallState.LastAttemptAt"/> is not earlier than
    /// <paramref name="processStartedAt"/> (this very process recorded it), and which
    /// is at least <paramref name="grace"/> old: the script finished without stopping
    /// the service, so no install took place.
    /// </summary>
    public UpdateInstallState ResolveAbandoned(
        DateTimeOffset processStartedAt,
        DateTimeOffset now,
        TimeSpan grace)
    {
        lock (_gate)
        {
            var state = ReadUnlocked();
            // A live script keeps the attempt pending whatever its age.
            if (state.Result == "pending" && InstallScriptRunning())
                return state;

            if (state.Result == "pending" &&
                state.LastAttemptAt is { } at &&
                at >= processStartedAt &&
                now - at >= grace)
            {
                var failed = state with
                {
                    Result = "failed",
                    Error = LastErrorFromLog(state.TargetVersion)
                        ?? "Kurulum betiği servisi durdurmadan bitti; kurulum yapılmadı (ayrıntı kurulum günlüğünde).",
                };
                Write(failed);
                return failed;
            }
            return state;
        }
    }

    /// <summary>Whether a new staged attempt is allowed for this version. A version
    /// whose attempts are exhausted is not retried automatically; only a different
    /// (newer) version resets the budget.</summary>
    public bool CanAttempt(string version)
    {
        var state = Read();
        if (!string.Equals(state.TargetVersion, version, StringComparison.OrdinalIgnoreCase))
            return true;
        // A pending attempt blocks a second one for the same target even under the limit; with
        // MaxAttempts 3, attempts 0–2 may try and 3 may not.
        return state.Result != "pending" && state.Attempts < MaxAttempts;
    }

    /// <summary>
    /// Up to <paramref name="take"/> non-empty transcript lines for one target, the
    /// last ones in the file. Shared read (<see cref="FileShare.ReadWrite"/> — the
    /// script may still hold the file); a missing or unreadable file yields an empty
    /// list.
    /// </summary>
    public IReadOnlyList<string> RecentLogLines(string version, int take)
    {
        try
        {
            var path = LogPathFor(version);
            if (!File.Exists(path))
                return Array.Empty<string>();

            // The file is read with whatever the script has flushed so far, so a partial final
            // line may appear.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            // Sliding window keeps memory at take lines regardless of file size; take 0 or less
            // yields an empty list.
            var window = new Queue<string>();
            for (string? line; (line = reader.ReadLine()) is not null;)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                // Only line ends are trimmed, and whitespace-only lines are skipped so they never
                // take window slots.
                window.Enqueue(line.TrimEnd());
                while (window.Count > take)
                    window.Dequeue();
            }
            return window.ToArray();
        }
        catch (IOException)
        {
            return Array.Empty<string>();
        }
        catch (UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// One implementation, one meaning: this delegates to the shared
    /// <see cref="UpdateVersionMatch.Same"/> comparison.
    /// </summary>
    public static bool VersionMatches(string? target, string running)
        => UpdateVersionMatch.Same(target, running);

    /// <summary>The last script line that looks like a failure, for an honest
    /// <c>Error</c>; <c>null</c> when there is nothing telling enough to say.</summary>
    private string? LastErrorFromLog(string version)
    {
        // Markers match case-insensitively; the last matching line wins, so the newest failure
        // reason is reported.
        return RecentLogLines(version, 40)
            .LastOrDefault(line => line.Contains("HATA", StringComparison.OrdinalIgnoreCase)
                || line.Contains("GERI DONULUYOR", StringComparison.OrdinalIgnoreCase)
                || line.Contains("Geri donuldu", StringComparison.OrdinalIgnoreCase));
    }

    // --- persistence ---------------------------------------------------------

    private UpdateInstallState ReadUnlocked()
    {
        try
        {
            var path = StatePath;
            if (!File.Exists(path))
                return UpdateInstallState.Empty;

            var json = File.ReadAllText(path);
            // A JSON literal null deserialises to null and is mapped to Empty like a missing file.
            return JsonSerializer.Deserialize<UpdateInstallState>(json, Json) ?? UpdateInstallState.Empty;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // A corrupt journal must never block an update or throw into a caller:
            // the worst it can do is be ignored, and the next write replaces it.
            return UpdateInstallState.Empty;
        }
    }

    private void Write(UpdateInstallState state)
    {
        try
        {
            // Creates the directory first so the first write on a fresh base directory succeeds.
            Directory.CreateDirectory(_directory);
            var path = StatePath;
            // WriteAllText replaces the whole file, so the state is a single record and each write
            // discards the previous one.
            File.WriteAllText(path, JsonSerializer.Serialize(state, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Journalling is best-effort by design: an unwritable disk must not
            // abort a clerk's login. The caller still gets a correct decision.
        }
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; Read and Write must share
    /// these options to round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };
}
