using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core.Consoles;

/// <summary>
/// Console acceptance harness.
///
/// Drives the SAME byte-exact discovery/status datagrams and wake path the
/// production standby prober uses, against a console this machine already knows,
/// then reports an <see cref="ConsoleAcceptanceAnswer"/> for each open question.
///
/// <para>
/// <b>Honesty contract.</b> This harness never fabricates an answer. A question
/// is answered only when a real datagram was captured: a negative or environmental
/// answer means "the experiment ran and the opposite was observed", and
/// otherwise the answer is <c>BLOCKED — DEVICE REQUIRED</c>. An empty capture
/// never becomes a plausible-sounding "no".
/// </para>
/// </summary>
public sealed class ConsoleAcceptanceHarness
{
    /// <summary>Broadcast listen window per discovery round.</summary>
    private static readonly TimeSpan BroadcastWindow = TimeSpan.FromMilliseconds(1200);

    /// <summary>Unicast exchange window.</summary>
    private static readonly TimeSpan UnicastWindow = TimeSpan.FromMilliseconds(700);

    /// <summary>Delay between repeated wake sends.</summary>
    private static readonly TimeSpan WakeGap = TimeSpan.FromMilliseconds(400);

    /// <summary>Settle delay after a wake for the post-wake status sweep.</summary>
    private static readonly TimeSpan SettleGap = TimeSpan.FromMilliseconds(2500);

    /// <summary>Source port window the standby sweep binds from (see <c>PingService</c>).</summary>
    private const int SourcePortMin = 9303;
    private const int SourcePortMax = 9319;

    /// <summary>Maximum number of post-wake status probes.</summary>
    private const int SettleProbes = 12;

    /// <summary>Broadcast probes sent while the console is expected to be in standby.</summary>
    private const int StandbyProbes = 3;

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    // ===== Verdict wording (Turkish UI copy; these strings are the matrix) =====

    internal const string Yes = "EVET";
    internal const string No = "HAYIR";
    internal const string Blocked = "BLOCKED — DEVICE REQUIRED";

    private readonly EdgeDbContext _db;
    private readonly IUdpDatagramChannel _channel;
    private readonly IEnumerable<IConsoleAdapter> _adapters;
    private readonly IEnumerable<IConsoleCommandAdapter> _commandAdapters;
    private readonly ConsoleAcceptanceOptions _options;
    private readonly TimeProvider _clock;
    private readonly ILogger<ConsoleAcceptanceHarness> _logger;

    public ConsoleAcceptanceHarness(
        EdgeDbContext db,
        IUdpDatagramChannel channel,
        IEnumerable<IConsoleAdapter> adapters,
        IEnumerable<IConsoleCommandAdapter> commandAdapters,
        ConsoleAcceptanceOptions options,
        TimeProvider clock,
        ILogger<ConsoleAcceptanceHarness> logger)
    {
        _db = db;
        _channel = channel;
        _adapters = adapters;
        _commandAdapters = commandAdapters;
        _options = options;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// Runs the full experiment sequence and writes the two report files.
    /// Cancellation and file errors are recorded as failures, so the caller
    /// always gets a report and can persist the evidence.
    /// </summary>
    public async Task<ConsoleAcceptanceReport> RunAsync(
        IPAddress? explicitTarget = null,
        int? repeats = null,
        CancellationToken ct = default)
    {
        var startedAt = _clock.GetUtcNow();
        string runId = startedAt.UtcDateTime.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "Z";
        // Repeats are clamped to 1..100 so that a zero or negative value still runs each phase
        // once, and a huge value cannot stall the harness.
        int rounds = Math.Clamp(repeats ?? _options.Repeats, 1, 100);

        var attempts = new List<ConsoleAcceptanceAttempt>();
        var failures = new List<string>();
        var wire = new WireEvidence();

        // Interface inventory is taken BEFORE any wake so that the reported count
        // reflects the real multi-NIC topology rather than a mid-operation state.
        var nics = EnumerateNics();

        string jsonlPath = Path.Combine(_options.OutputDirectory, $"console-acceptance-{runId}.jsonl");
        string markdownPath = Path.Combine(_options.OutputDirectory, $"console-acceptance-{runId}.md");

        // Persist as we go: a crash mid-run must still leave the datagrams that
        // were already captured on disk, not vanish with the process.
        StreamWriter? sink = null;
        try
        {
            Directory.CreateDirectory(_options.OutputDirectory);
            // Append mode combined with a run id precise to the second. Two runs started in the
            // same second write into one file.
            sink = new StreamWriter(jsonlPath, append: true, Encoding.UTF8) { AutoFlush = true };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            failures.Add($"jsonl: {ex.GetType().Name}");
            _logger.LogWarning(ex, "Kabul harness'i kanıt dosyasını açamadı: {Path}", jsonlPath);
        }

        // The recorder gets a null sink when the file could not be opened. Attempts are then kept
        // in memory only and still reach the verdicts and the report.
        var recorder = new Recorder(attempts, sink, failures, nics, wire);

        try
        {
            // PS5 runs before PS4, and each family runs every phase in order. The operator actions
            // noted on the standby and running-app phases must be timed against this order.
            foreach (var family in new[] { ConsoleFamily.Ps5, ConsoleFamily.Ps4 })
            {
                await RunFamilyAsync(family, explicitTarget, rounds, recorder, failures, ct)
                    .ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            failures.Add("cancelled");
        }
        finally
        {
            sink?.Dispose();
        }

        // Cross-run evidence: prior runs' files let host-id be compared across an
        // Ethernet/Wi-Fi switch without that being required of this one run.
        var history = ReadHistory(jsonlPath, failures);

        IReadOnlyList<ConsoleAcceptanceAnswer> matrix = Derive(attempts, wire, history);

        string markdown = BuildMarkdown(runId, startedAt, rounds, explicitTarget, attempts, matrix, failures);
        try
        {
            // Passing ct here means a run that was already cancelled also fails the report write.
            // That failure, like an IOException or similar, is recorded in the failures list.
            await File.WriteAllTextAsync(markdownPath, markdown, Encoding.UTF8, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or OperationCanceledException)
        {
            failures.Add($"markdown: {ex.GetType().Name}");
        }

        return new ConsoleAcceptanceReport(
            RunId: runId,
            JsonlPath: jsonlPath,
            MarkdownPath: markdownPath,
            Attempts: attempts.Count,
            Replies: attempts.Sum(a => a.Replies),
            Matrix: matrix,
            Failures: failures);
    }

    // ================= experiment driver =================

    /// <summary>
    /// Runs the experiment sequence for one family. Returns quietly when the family
    /// has no known console: every question that depends on it then derives to
    /// <see cref="Blocked"/> from the missing attempts — there is no fake device.
    /// </summary>
    private async Task RunFamilyAsync(
        ConsoleFamily family,
        IPAddress? explicitTarget,
        int rounds,
        Recorder recorder,
        List<string> failures,
        CancellationToken ct)
    {
        var adapter = _adapters.FirstOrDefault(a => a.Family == family);
        if (adapter is null)
        {
            failures.Add($"{family}: adaptör kayıtlı değil");
            return;
        }

        byte[] probe = adapter.BuildProbeRequest();

        // ---- Phase 1: broadcast discovery (standby-capable devices answer here) ----
        IPAddress? target = explicitTarget;
        for (int i = 1; i <= rounds; i++)
        {
            var discovered = await TimedAsync(
                () => _channel.BroadcastAsync(probe, adapter.ProbePort, BroadcastWindow, ct))
                .ConfigureAwait(false);
            recorder.Add("discovery", i, family, adapter, discovered, target);

            // Take a target only from a REAL answer: the harness never invents a
            // device, it reports what the network actually said.
            target ??= discovered.Outcome.Replies.Select(r => r.Source).FirstOrDefault();
        }

        // Without any reply, no later phase runs for this family. Every verdict that depends on it
        // then derives as Blocked.
        if (target is null)
        {
            failures.Add($"{family}: yayına cevap veren cihaz yok, hedef belirlenemedi");
            return;
        }

        // ---- Phase 2: repeated unicast to the known endpoint ----
        for (int i = 1; i <= rounds; i++)
        {
            var status = await TimedAsync(
                () => _channel.UnicastAsync(target, probe, adapter.ProbePort, UnicastWindow, ct))
                .ConfigureAwait(false);
            recorder.Add("status", i, family, adapter, status, target);
        }

        // ---- Phase 3: standby behavior — operator puts the console to standby ----
        //
        // The answer to "does a standby console answer 9302 at all?" only exists
        // if the console was actually in standby while these probes ran.
        for (int i = 1; i <= StandbyProbes; i++)
        {
            var standby = await TimedAsync(
                () => _channel.BroadcastAsync(probe, adapter.ProbePort, BroadcastWindow, ct))
                .ConfigureAwait(false);
            // The channel has no way to confirm standby. The note records what the operator was
            // asked to do, and the verdict relies on the replies alone.
            recorder.Add("standby", i, family, adapter, standby, target,
                note: "konsol beklemede olmalı");
        }

        // ---- Phase 4: same unicast with an application running ----
        // Unicast rather than broadcast so "running app present" is the only
        // variable — a broadcast may hit a second, idle console on the same LAN.
        var running = await TimedAsync(
            () => _channel.UnicastAsync(target, probe, adapter.ProbePort, UnicastWindow, ct))
            .ConfigureAwait(false);
        recorder.Add("running-app", 1, family, adapter, running, target,
            note: "konsolda bir oyun açık olmalı");

        // ---- Phase 5: source port window and packet shape experiments ----
        await SourcePortExperimentAsync(family, adapter, probe, target, recorder, ct)
            .ConfigureAwait(false);
        await PacketShapeExperimentAsync(family, adapter, probe, target, recorder, ct)
            .ConfigureAwait(false);

        // ---- Phase 6: wake from standby, then confirm it woke ----
        await WakeAsync(family, adapter, probe, target, rounds, recorder, failures, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Question 2: is the 9303-9319 source port zone required?
    ///
    /// Sends the byte-identical datagram from a port INSIDE the zone (each attempt
    /// records the port that actually carried it) and then from a port OUTSIDE it.
    /// If the outside leg still gets answers, the zone is not what the device is
    /// matching on; if it does not, the zone is load-bearing.
    /// </summary>
    private async Task SourcePortExperimentAsync(
        ConsoleFamily family,
        IConsoleAdapter adapter,
        byte[] probe,
        IPAddress target,
        Recorder recorder,
        CancellationToken ct)
    {
        // In-zone leg: the channel binds its ephemeral port NOW, while the
        // standby sweep's zone may or may not be held by a concurrent sweep. The
        // attempt row records the port the datagram actually used, so this leg is
        // self-describing either way.
        TimedOutcome inZone = await TimedAsync(
            () => _channel.UnicastAsync(target, probe, adapter.ProbePort, UnicastWindow, ct))
            .ConfigureAwait(false);
        recorder.Add("srcport-range", 1, family, adapter, inZone, target, note: $"kaynak portu {SourcePortMin}-{SourcePortMax}");

        // Out-of-zone leg: occupy the whole zone first, so the channel is forced
        // OUTSIDE it. This is what answers "is the zone required" — rather than
        // assuming that "not from the zone" means "from this port".
        var holders = HoldSourcePortRange();
        try
        {
            var outOfZone = await TimedAsync(
                () => _channel.UnicastAsync(target, probe, adapter.ProbePort, UnicastWindow, ct))
                .ConfigureAwait(false);
            recorder.Add("srcport-ephemeral", 1, family, adapter, outOfZone, target, note: "kaynak portu aralık dışı");
        }
        finally
        {
            // Released in finally so that a cancelled or failed leg does not keep the zone bound
            // for the rest of the process.
            foreach (var holder in holders)
            {
                holder.Dispose();
            }
        }
    }

    /// <summary>
    /// Question 7 (wire level): do the NUL terminator and the bare LF matter?
    ///
    /// Production emits <c>SRCH * HTTP/1.1\ndevice-discovery-protocol-version:2.0\n\0</c>.
    /// Two controls: the same bytes minus the trailing NUL, and the same request
    /// with CRLF line endings. A control that equals the production answer count
    /// shows the packet shape does not matter on this device; a control that
    /// falls below it shows that it does.
    /// </summary>
    private async Task PacketShapeExperimentAsync(
        ConsoleFamily family,
        IConsoleAdapter adapter,
        byte[] probe,
        IPAddress target,
        Recorder recorder,
        CancellationToken ct)
    {
        TimedOutcome baseline = await TimedAsync(
            () => _channel.UnicastAsync(target, probe, adapter.ProbePort, UnicastWindow, ct))
            .ConfigureAwait(false);
        recorder.Add("packet-baseline", 1, family, adapter, baseline, target, note: "NUL + çıplak LF (üretim biçimi)");

        // The list pattern matches only a probe of at least one byte whose last byte is NUL, so
        // only that byte is cut off. Any other probe, including an empty one, is sent unchanged,
        // and this control then equals the baseline.
        byte[] withoutNul = probe is [_, .., 0x00]
            ? probe[..^1]
            : probe;
        TimedOutcome noNul = await TimedAsync(
            () => _channel.UnicastAsync(target, withoutNul, adapter.ProbePort, UnicastWindow, ct))
            .ConfigureAwait(false);
        recorder.Add("packet-no-nul", 1, family, adapter, noNul, target, note: "NUL yok");

        TimedOutcome crlf = await TimedAsync(
            () => _channel.UnicastAsync(target, CrlfProbe(family), adapter.ProbePort, UnicastWindow, ct))
            .ConfigureAwait(false);
        recorder.Add("packet-crlf", 1, family, adapter, crlf, target, note: "CRLF satır sonu");
    }

    /// <summary>
    /// Question 3: does wake work only from standby?
    ///
    /// One <b>fresh</b> probe per round, immediately followed by the wake, then a
    /// series of settle probes after the last send. The verdict compares the
    /// console's reported state before the wake with what the settle probes saw.
    /// </summary>
    private async Task WakeAsync(
        ConsoleFamily family,
        IConsoleAdapter adapter,
        byte[] probe,
        IPAddress target,
        int rounds,
        Recorder recorder,
        List<string> failures,
        CancellationToken ct)
    {
        string address = target.ToString();
        // The registered console is matched by the exact string form of the target address. A
        // console registered under a different address skips the wake.
        var device = await _db.Consoles.FirstOrDefaultAsync(
            c => c.Family == family && c.LastAddress == address, ct).ConfigureAwait(false);
        if (device is null)
        {
            failures.Add($"{family}: {address} için kayıtlı konsol yok, uyandırma koşulmadı");
            return;
        }

        string? credential = ConsoleCredentialService.Resolve(device);
        if (string.IsNullOrEmpty(credential))
        {
            failures.Add($"{family}: uyandırma anahtarı tanımlı değil, uyandırma koşulmadı");
            return;
        }

        IConsoleCommandAdapter? wake = _commandAdapters.FirstOrDefault(
            a => a.Family == family && a.Supports(ConsoleCommandKind.Wake));
        if (wake is null)
        {
            failures.Add($"{family}: uyandırma adaptörü kayıtlı değil");
            return;
        }

        var commandTarget = new ConsoleCommandTarget(family, address, device.HostId, credential);

        for (int i = 1; i <= rounds; i++)
        {
            // Pre-wake probe: the only way to know whether the console was
            // actually standing by before this particular send.
            var preWake = await TimedAsync(
                () => _channel.UnicastAsync(target, probe, adapter.ProbePort, UnicastWindow, ct))
                .ConfigureAwait(false);
            recorder.Add("wake-pre", i, family, adapter, preWake, target, credentialPresent: true);

            // Timed separately from TimedAsync because the wake goes through the command adapter,
            // not the UDP channel.
            var sendClock = Stopwatch.StartNew();
            ConsoleCommandResult result = await wake.SendAsync(ConsoleCommandKind.Wake, commandTarget, ct)
                .ConfigureAwait(false);
            sendClock.Stop();

            // The wake-send row has source port 0, no status code and zero replies, so the reply
            // sums and port columns ignore it. The command result code goes in the note field.
            recorder.AddBare(new ConsoleAcceptanceAttempt(
                Stamp(), "wake-send", i, family.ToString(), recorder.NicFor(target),
                recorder.LocalIpFor(target), 0, address, null, sendClock.Elapsed.TotalMilliseconds,
                ConsolePowerState.Unknown.ToString(), false, device.HostId, device.HostName,
                true, 0, result.ResultCode));

            // No gap after the last send, so the settle loop starts right away.
            if (i < rounds)
            {
                await Task.Delay(WakeGap, ct).ConfigureAwait(false);
            }
        }

        // Let the console finish booting / leaving standby, then ask again with a
        // generous window: an answer we miss here would read back as a silent
        // device and turn a successful wake into a false "only from standby".
        for (int i = 1; i <= SettleProbes; i++)
        {
            // The delay comes before each probe, so the first post-wake probe is sent 2.5 s after
            // the last wake. Twelve probes cover about 30 s plus the exchange windows.
            await Task.Delay(SettleGap, ct).ConfigureAwait(false);
            var postWake = await TimedAsync(
                () => _channel.UnicastAsync(target, probe, adapter.ProbePort, UnicastWindow, ct))
                .ConfigureAwait(false);
            recorder.Add("wake-post", i, family, adapter, postWake, target, credentialPresent: true);

            // Stops at the first reply that parses as On. Replies from other sources at the target
            // address are parsed with this family's adapter.
            bool reallyBack = postWake.Outcome.Replies
                .Select(r => adapter.ParseResponse(r.Payload, r.Source))
                .Any(p => p is not null && p.PowerState == ConsolePowerState.On);
            if (reallyBack)
            {
                break;
            }
        }
    }

    // ================= shared helpers =================

    /// <summary>Stopwatch + dispatch-time wrapper around one channel operation.</summary>
    private static async Task<TimedOutcome> TimedAsync(Func<Task<UdpProbeOutcome>> call)
    {
        var clock = Stopwatch.StartNew();
        // Wall-clock start kept next to the stopwatch so that reply receive times can be turned
        // into latencies.
        var startedAt = DateTimeOffset.UtcNow;
        UdpProbeOutcome outcome = await call().ConfigureAwait(false);
        clock.Stop();
        return new TimedOutcome(outcome, startedAt, clock.Elapsed.TotalMilliseconds);
    }

    private static string Stamp() => DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

    /// <summary>
    /// Lifts the leading status code out of a raw response datagram, over a
    /// <see cref="byte"/> span so it stays usable on a captured payload.
    /// </summary>
    internal static int? StatusCodeOf(ReadOnlySpan<byte> datagram)
    {
        // Empty or oversized datagrams (over 4096 bytes) give null instead of being decoded.
        if (datagram.IsEmpty || datagram.Length > 4096)
        {
            return null;
        }
        // Trailing NULs are trimmed so that a NUL-terminated reply with no newline still parses.
        // The code is the second space-separated token of the first line, for example "HTTP/1.1
        // 620 Server Standby" gives 620.
        string text = Encoding.UTF8.GetString(datagram).TrimEnd('\0');
        int lineEnd = text.IndexOf('\n');
        string firstLine = lineEnd >= 0 ? text[..lineEnd] : text;
        var tokens = firstLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return tokens.Length >= 2
            && int.TryParse(tokens[1], NumberStyles.None, CultureInfo.InvariantCulture, out int code)
            ? code
            : null;
    }

    /// <summary>The production request with CRLF line endings, NUL kept.</summary>
    private static byte[] CrlfProbe(ConsoleFamily family)
    {
        // Must differ from the production probe only in line endings: same request line, same
        // version header, NUL kept. If any other difference is added, the CRLF control stops
        // isolating line endings.
        string text = "SRCH * HTTP/1.1\r\ndevice-discovery-protocol-version:"
            + DdpProtocol.VersionFor(family) + "\r\n";
        byte[] body = Encoding.ASCII.GetBytes(text);
        byte[] withNul = new byte[body.Length + 1];
        body.CopyTo(withNul, 0);
        withNul[^1] = 0x00;
        return withNul;
    }

    /// <summary>
    /// Binds every port of the standby window so the channel is forced to a port
    /// outside it. Ports already held by <c>PingService</c>'s sweep are simply
    /// skipped, which only makes the experiment stricter, not invalid.
    /// </summary>
    private static List<Socket> HoldSourcePortRange()
    {
        var held = new List<Socket>();
        for (int port = SourcePortMin; port <= SourcePortMax; port++)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                socket.Bind(new IPEndPoint(IPAddress.Any, port));
                held.Add(socket);
            }
            catch (SocketException)
            {
                // Already held by another sweep — fine, see the method summary.
                socket.Dispose();
            }
        }
        return held;
    }

    /// <summary>A non-loopback IPv4 interface and its mask, for source attribution.</summary>
    private sealed record HarnessNic(string Name, IPAddress Address, IPAddress Mask);

    private static List<HarnessNic> EnumerateNics()
    {
        var nics = new List<HarnessNic>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }
                foreach (var address in nic.GetIPProperties().UnicastAddresses)
                {
                    if (address.Address.AddressFamily != AddressFamily.InterNetwork
                        || address.IPv4Mask is null
                        || address.IPv4Mask.Equals(IPAddress.Any))
                    {
                        continue;
                    }
                    nics.Add(new HarnessNic(nic.Name, address.Address, address.IPv4Mask));
                }
            }
        }
        catch (NetworkInformationException)
        {
            // No inventory is better than a wrong one: attributions then read "?".
        }
        return nics;
    }

    private static List<ConsoleAcceptanceAttempt> ReadHistory(string currentPath, List<string> failures)
    {
        var attempts = new List<ConsoleAcceptanceAttempt>();
        string? directory = Path.GetDirectoryName(currentPath);
        // With no directory or one that does not exist, the result is an empty history, which
        // keeps the host-id verdict from ever reaching "no".
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
        {
            return attempts;
        }
        try
        {
            // Matches on file name only. Any file in the directory with this pattern is read as
            // evidence.
            foreach (string file in Directory.EnumerateFiles(directory, "console-acceptance-*.jsonl"))
            {
                if (string.Equals(file, currentPath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                foreach (string line in File.ReadLines(file))
                {
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }
                    try
                    {
                        var attempt = JsonSerializer.Deserialize<ConsoleAcceptanceAttempt>(line, Json);
                        if (attempt is not null)
                        {
                            attempts.Add(attempt);
                        }
                    }
                    catch (JsonException)
                    {
                        // A half-written final line (process died mid-flush) is
                        // expected to be unparseable; it is evidence about the
                        // crash, not about the device, and must not stop the run.
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            failures.Add($"history: {ex.GetType().Name}");
        }
        return attempts;
    }

    // ================= verdict derivation =================

    /// <summary>Derives the matrix from raw attempts.</summary>
    internal static IReadOnlyList<ConsoleAcceptanceAnswer> Derive(
        IReadOnlyList<ConsoleAcceptanceAttempt> attempts,
        WireEvidenceView wire,
        IReadOnlyList<ConsoleAcceptanceAttempt> history)
    {
        // Verdicts that need an answer use only attempts with replies. The others also look at
        // silent attempts.
        var answered = attempts.Where(a => a.Replies > 0).ToList();
        return new[]
        {
            StandbyAnswer(attempts, answered),
            SourcePortAnswer(attempts),
            WakeFromStandbyAnswer(attempts),
            HostIdAnswer(answered, history),
            RunningAppAnswer(attempts, answered),
            Utf8Answer(wire),
            PacketShapeAnswer(attempts),
            FirewallAnswer(answered),
            VlanAnswer(attempts, answered),
            Ps4WakeAnswer(attempts),
        };
    }

    /// <summary>
    /// Converts the private counters into the view that the internal Derive takes, so the verdicts
    /// can be computed from plain numbers.
    /// </summary>
    private static IReadOnlyList<ConsoleAcceptanceAnswer> Derive(
        IReadOnlyList<ConsoleAcceptanceAttempt> attempts,
        WireEvidence wire,
        IReadOnlyList<ConsoleAcceptanceAttempt> history)
        => Derive(attempts, new WireEvidenceView(wire.NonAsciiReplies, wire.ValidUtf8Replies, wire.InvalidUtf8Replies), history);

    private static ConsoleAcceptanceAnswer StandbyAnswer(
        IReadOnlyList<ConsoleAcceptanceAttempt> attempts,
        IReadOnlyList<ConsoleAcceptanceAttempt> answered)
    {
        var ps5 = answered.Where(a => a.Family == nameof(ConsoleFamily.Ps5)).ToList();
        // 620 is the status code this verdict treats as a standby reply. It is counted over every
        // PS5 answer from every phase, not only the standby phase.
        int standbyResponses = ps5.Count(a => a.StatusCode == 620);
        var standbyProbes = attempts.Where(a => a.Phase == "standby" && a.Family == nameof(ConsoleFamily.Ps5)).ToList();

        if (standbyResponses > 0)
        {
            return new ConsoleAcceptanceAnswer(1,
                "Standby PS5 9302 SRCH'e cevap veriyor mu?",
                Yes,
                $"{standbyResponses} PS5 yanıtı 620 (Server Standby) durum koduyla geldi.");
        }
        // A "no" needs the standby rounds to have run and all stayed silent, and the same PS5 to
        // have answered elsewhere in the run. Without that, silence cannot be told apart from "no
        // device".
        if (standbyProbes.Count > 0 && standbyProbes.All(a => a.Replies == 0) && ps5.Count > 0)
        {
            return new ConsoleAcceptanceAnswer(1,
                "Standby PS5 9302 SRCH'e cevap veriyor mu?",
                No,
                $"PS5 koşumun başka adımlarında {ps5.Count} kez cevapladı ama bekleme adımının {standbyProbes.Count} turunun hiçbirinde cevap gelmedi.");
        }
        return new ConsoleAcceptanceAnswer(1,
            "Standby PS5 9302 SRCH'e cevap veriyor mu?",
            Blocked,
            "Hiçbir PS5 yanıtı toplanmadı; bekleme modundaki gerçek bir PS5 gerekiyor.");
    }

    private static ConsoleAcceptanceAnswer SourcePortAnswer(IReadOnlyList<ConsoleAcceptanceAttempt> attempts)
    {
        var inZone = attempts.Where(a => a.Phase == "srcport-range").ToList();
        var outZone = attempts.Where(a => a.Phase == "srcport-ephemeral").ToList();
        int inZoneReplies = inZone.Sum(a => a.Replies);
        int outZoneReplies = outZone.Sum(a => a.Replies);

        if (inZoneReplies == 0)
        {
            return new ConsoleAcceptanceAnswer(2,
                "9303-9319 source port zorunlu mu?",
                Blocked,
                "Aralık içi kaynak portundan hiç yanıt gelmedi; karşılaştıracak taban yok.");
        }

        // The out-of-zone leg must actually have left us outside the zone; an
        // attempt whose recorded port SHOWS it is inside the zone would be a
        // mislabelled control and must not be compared as one.
        bool outOfZoneRecorded = outZone.Any(a => a.SourcePort is > 0
            && (a.SourcePort < SourcePortMin || a.SourcePort > SourcePortMax));
        if (!outOfZoneRecorded)
        {
            return new ConsoleAcceptanceAnswer(2,
                "9303-9319 source port zorunlu mu?",
                Blocked,
                "Aralık dışı kaynak portu kurulamadı (aralık tutulamadı); deney geçersiz.");
        }
        // This can only be reached once the in-zone leg got at least one reply, so "no replies out
        // of zone" is compared against a real baseline.
        if (outZoneReplies <= 0)
        {
            return new ConsoleAcceptanceAnswer(2,
                "9303-9319 source port zorunlu mu?",
                Yes,
                $"Aralık içi {inZoneReplies} yanıt aldı, aralık dışı hiç almadı: aralık zorunlu.");
        }
        return new ConsoleAcceptanceAnswer(2,
            "9303-9319 source port zorunlu mu?",
            No,
            $"Aralık içi {inZoneReplies}, aralık dışı {outZoneReplies} yanıt aldı: aralık zorunlu değil.");
    }

    private static ConsoleAcceptanceAnswer WakeFromStandbyAnswer(IReadOnlyList<ConsoleAcceptanceAttempt> attempts)
    {
        int sends = attempts.Count(a => a.Phase == "wake-send");
        var pre = attempts.Where(a => a.Phase == "wake-pre").ToList();
        var post = attempts.Where(a => a.Phase == "wake-post").ToList();

        if (sends == 0 || post.Count == 0)
        {
            return new ConsoleAcceptanceAnswer(3,
                "Wake yalnız standby'dan mı çalışıyor?",
                Blocked,
                "Uyandırma denenmedi (anahtar yok ya da hedef bulunamadı).");
        }

        // "Worked" means a fresh status sweep after the send found the console
        // back on — independent of which state it was in beforehand.
        bool woke = post.Any(a => a.PowerState == ConsolePowerState.On.ToString());
        bool preWasStandby = pre.Any(a => a.PowerState == ConsolePowerState.Standby.ToString());
        // A silent pre-wake row means no reply at all. This is taken as "not in standby", not as
        // an unknown state.
        bool preWasSilent = pre.Any(a => a.Replies == 0);

        if (!woke)
        {
            return new ConsoleAcceptanceAnswer(3,
                "Wake yalnız standby'dan mı çalışıyor?",
                Blocked,
                $"{sends} uyandırma gönderildi ama {post.Count} sonraki sorgunun hiçbiri açık durum görmedi; cihaz açılmadı.");
        }
        // Both flags are evaluated across all rounds. A run where some rounds were silent and some
        // were in standby cannot be attributed and falls through to Blocked below.
        if (preWasStandby && !preWasSilent)
        {
            return new ConsoleAcceptanceAnswer(3,
                "Wake yalnız standby'dan mı çalışıyor?",
                Yes,
                "Konsol yalnız bekleme durumundayken uyandırıldı ve açıldı; sessiz (kapalı) durumdan deneme olmadı.");
        }
        if (preWasSilent && !preWasStandby)
        {
            return new ConsoleAcceptanceAnswer(3,
                "Wake yalnız standby'dan mı çalışıyor?",
                No,
                "Uyandırma öncesi konsol hiç cevap vermiyordu (bekleme değil) ve yine de açıldı.");
        }
        return new ConsoleAcceptanceAnswer(3,
            "Wake yalnız standby'dan mı çalışıyor?",
            Blocked,
            "Uyandırma öncesi durum hem bekleme hem sessiz olarak gözlendi; hangisinin açılmayı sağladığı ayırt edilemiyor.");
    }

    private static ConsoleAcceptanceAnswer HostIdAnswer(
        IReadOnlyList<ConsoleAcceptanceAttempt> answered,
        IReadOnlyList<ConsoleAcceptanceAttempt> history)
    {
        // History rows are counted only if they had replies, and, like this run's rows, only if
        // they carry both an id and a name, since grouping is by name.
        var withId = answered.Concat(history.Where(a => a.Replies > 0))
            .Where(a => !string.IsNullOrEmpty(a.HostId) && !string.IsNullOrEmpty(a.HostName))
            .ToList();
        if (withId.Count == 0)
        {
            return new ConsoleAcceptanceAnswer(4,
                "host-id Ethernet/Wi-Fi geçişinde değişiyor mu?",
                Blocked,
                "Kimlik bildiren hiç yanıt toplanmadı.");
        }

        // Two different ids answering for the SAME console (matched by name),
        // in this run or a prior one, answers the question by itself.
        foreach (var byName in withId.GroupBy(a => (a.HostName, a.Family)))
        {
            var ids = byName.Select(a => a.HostId).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (ids.Count > 1)
            {
                return new ConsoleAcceptanceAnswer(4,
                    "host-id Ethernet/Wi-Fi geçişinde değişiyor mu?",
                    Yes,
                    $"\"{byName.Key.HostName}\" ({byName.Key.Family}) {ids.Count} farklı host-id ile görüldü.");
            }
        }

        // No id changed: that only counts as "no" when the answers span prior
        // runs and more than one local interface.
        int deviceNicCount = withId.Select(a => a.LocalIp).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // A "no" needs both prior runs on disk and more than one local interface among the
        // answers. A single run on one link stays Blocked even if every id matched.
        if (history.Count > 0 && deviceNicCount > 1)
        {
            return new ConsoleAcceptanceAnswer(4,
                "host-id Ethernet/Wi-Fi geçişinde değişiyor mu?",
                No,
                $"Birden çok koşumda ve {deviceNicCount} farklı yerel arayüzde aynı host-id görüldü.");
        }

        return new ConsoleAcceptanceAnswer(4,
            "host-id Ethernet/Wi-Fi geçişinde değişiyor mu?",
            Blocked,
            "Tek bağlantı türüyle koşuldu. Konsolu Ethernet↔Wi-Fi arasında değiştirip harness'i TEKRAR koşun; geçmiş dosyaları karşılaştırılacak.");
    }

    private static ConsoleAcceptanceAnswer RunningAppAnswer(
        IReadOnlyList<ConsoleAcceptanceAttempt> attempts,
        IReadOnlyList<ConsoleAcceptanceAttempt> answered)
    {
        int withApp = answered.Count(a => a.RunningAppPresent);
        int onStates = answered.Count(a => a.PowerState == ConsolePowerState.On.ToString());

        if (withApp > 0)
        {
            return new ConsoleAcceptanceAnswer(5,
                "running-app-name gerçek cihazda geliyor mu?",
                Yes,
                $"{withApp} yanıt running-app-name alanını doldurdu.");
        }
        // The Blocked wording differs from the one below only when on-state replies exist and the
        // running-app phase was actually attempted. Both results stay Blocked.
        if (onStates > 0 && attempts.Any(a => a.Phase == "running-app"))
        {
            return new ConsoleAcceptanceAnswer(5,
                "running-app-name gerçek cihazda geliyor mu?",
                Blocked,
                $"{onStates} açık-durum yanıtı geldi ama hiçbirinde oyun adı yoktu. Konsolda bir oyun AÇIKKEN tekrar koşun.");
        }
        return new ConsoleAcceptanceAnswer(5,
            "running-app-name gerçek cihazda geliyor mu?",
            Blocked,
            "Açık durumda hiç yanıt toplanmadı.");
    }

    private static ConsoleAcceptanceAnswer Utf8Answer(WireEvidenceView wire)
    {
        // Without a non-ASCII byte in any reply the encoding assumption is
        // untested, so the question stays open.
        if (wire.NonAsciiReplies == 0)
        {
            return new ConsoleAcceptanceAnswer(6,
                "UTF-8 varsayımı doğru mu?",
                Blocked,
                "Toplanan yanıtların tamamı saf ASCII'ydi; varsayım sınanmadı. Konsolun adına Türkçe karakter koyup tekrar koşun.");
        }
        if (wire.InvalidUtf8Replies > 0)
        {
            return new ConsoleAcceptanceAnswer(6,
                "UTF-8 varsayımı doğru mu?",
                No,
                $"{wire.InvalidUtf8Replies} yanıt UTF-8 olarak çözülemedi; konsol başka bir kod sayfası kullanıyor.");
        }
        return new ConsoleAcceptanceAnswer(6,
            "UTF-8 varsayımı doğru mu?",
            Yes,
            $"ASCII üstü bayt taşıyan {wire.ValidUtf8Replies} yanıtın tamamı geçerli UTF-8 olarak çözüldü.");
    }

    private static ConsoleAcceptanceAnswer PacketShapeAnswer(IReadOnlyList<ConsoleAcceptanceAttempt> attempts)
    {
        int baseline = attempts.Where(a => a.Phase == "packet-baseline").Sum(a => a.Replies);
        int noNul = attempts.Where(a => a.Phase == "packet-no-nul").Sum(a => a.Replies);
        int crlf = attempts.Where(a => a.Phase == "packet-crlf").Sum(a => a.Replies);

        // Replies summed per shape across both families. Only when every shape is silent is there
        // no baseline to compare against.
        if (baseline == 0 && noNul == 0 && crlf == 0)
        {
            return new ConsoleAcceptanceAnswer(7,
                "NUL/bare-LF varsayımları doğru mu?",
                Blocked,
                "Hiçbir paket biçimi yanıt almadı; karşılaştırma yapılamıyor.");
        }
        // Reached only when a control got replies while production did not, so this "no" rests on
        // observed answers.
        if (baseline <= 0)
        {
            return new ConsoleAcceptanceAnswer(7,
                "NUL/bare-LF varsayımları doğru mu?",
                No,
                $"Üretim biçimi hiç yanıt almadı; NUL'suz {noNul}, CRLF {crlf} yanıt aldı — gönderilen paket yanlış.");
        }
        return new ConsoleAcceptanceAnswer(7,
            "NUL/bare-LF varsayımları doğru mu?",
            Yes,
            $"Üretim biçimi (NUL + çıplak LF) {baseline} yanıt aldı. NUL'suz: {noNul}, CRLF: {crlf}.");
    }

    private static ConsoleAcceptanceAnswer FirewallAnswer(IReadOnlyList<ConsoleAcceptanceAttempt> answered)
    {
        string identity = ProcessIdentity();
        bool isSystem = IsLocalSystem(identity);

        // Only the LocalSystem identity makes this question answerable. Any other identity,
        // including "?" when the name lookup fails, stays Blocked.
        if (!isSystem)
        {
            return new ConsoleAcceptanceAnswer(8,
                "LocalSystem Windows Firewall problemi var mı?",
                Blocked,
                $"Süreç \"{identity}\" olarak koşuyor. Bu soru ancak harness Edge Windows servisinin hesabıyla (LocalSystem) koşturulunca cevaplanır.");
        }
        // Under LocalSystem, zero replies cannot separate a firewall drop from an absent device.
        if (answered.Count == 0)
        {
            return new ConsoleAcceptanceAnswer(8,
                "LocalSystem Windows Firewall problemi var mı?",
                Blocked,
                "LocalSystem altında hiç yanıt alınmadı, ama cihaz da cevaplamadı: güvenlik duvarı ile cihazsızlık ayırt edilemiyor.");
        }
        return new ConsoleAcceptanceAnswer(8,
            "LocalSystem Windows Firewall problemi var mı?",
            No,
            $"LocalSystem altında {answered.Count} yanıt alındı; gelen UDP trafiği engellenmiyor.");
    }

    private static ConsoleAcceptanceAnswer VlanAnswer(
        IReadOnlyList<ConsoleAcceptanceAttempt> attempts,
        IReadOnlyList<ConsoleAcceptanceAttempt> answered)
    {
        if (answered.Count == 0)
        {
            return new ConsoleAcceptanceAnswer(9,
                "VLAN/multi-subnet davranışı nasıl? (farklı alt ağdan yanıt alındı mı)",
                Blocked,
                "Hiç yanıt toplanmadı; alt ağ davranışı hakkında kanıt yok.");
        }

        // "?" means no local IPv4 subnet contains the source. With an empty interface inventory,
        // every reply reads as coming from off the subnet.
        int offSubnet = answered.Count(a => a.Nic == "?");
        if (offSubnet > 0)
        {
            int fromBroadcast = attempts.Count(a => a.Phase == "discovery" && a.Nic == "?" && a.Replies > 0);
            return new ConsoleAcceptanceAnswer(9,
                "VLAN/multi-subnet davranışı nasıl? (farklı alt ağdan yanıt alındı mı)",
                Yes,
                $"{offSubnet} yanıt yerel alt ağların dışından geldi (bunların {fromBroadcast} tanesi yayın turunda).");
        }
        return new ConsoleAcceptanceAnswer(9,
            "VLAN/multi-subnet davranışı nasıl? (farklı alt ağdan yanıt alındı mı)",
            No,
            $"{answered.Count} yanıtın tamamı yerel alt ağlardan geldi; alt ağ geçişi bu koşumda gözlenmedi.");
    }

    private static ConsoleAcceptanceAnswer Ps4WakeAnswer(IReadOnlyList<ConsoleAcceptanceAttempt> attempts)
    {
        var ps4 = attempts.Where(a => a.Family == nameof(ConsoleFamily.Ps4)).ToList();
        int sends = ps4.Count(a => a.Phase == "wake-send");
        if (sends == 0)
        {
            return new ConsoleAcceptanceAnswer(10,
                "PS4 non-primary cihaz LAN wake çalışıyor mu?",
                Blocked,
                "PS4 için uyandırma denenmedi (anahtar yok ya da cihaz bulunamadı).");
        }
        // Requires a standby pre-wake row. A PS4 that was silent or on before the wake leaves this
        // Blocked rather than yes or no.
        bool preWasStandby = ps4.Any(a => a.Phase == "wake-pre" && a.PowerState == ConsolePowerState.Standby.ToString());
        var post = ps4.Where(a => a.Phase == "wake-post").ToList();
        if (!preWasStandby)
        {
            return new ConsoleAcceptanceAnswer(10,
                "PS4 non-primary cihaz LAN wake çalışıyor mu?",
                Blocked,
                "PS4 uyandırma öncesi bekleme durumunda gözlenmedi; başlangıç durumu bilinmiyor.");
        }
        bool woke = post.Any(a => a.PowerState == ConsolePowerState.On.ToString());
        return new ConsoleAcceptanceAnswer(10,
            "PS4 non-primary cihaz LAN wake çalışıyor mu?",
            woke ? Yes : No,
            woke
                ? $"PS4 beklemedeyken {sends} uyandırma gönderildi ve sonraki sorgu açık durum gördü."
                : $"PS4 beklemedeyken {sends} uyandırma gönderildi, {post.Count} sonraki sorgunun hiçbiri açık durum görmedi.");
    }

    // ================= process / firewall identity =================

    private static string ProcessIdentity()
        => OperatingSystem.IsWindows() ? WindowsIdentityName() : Environment.UserName;

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string WindowsIdentityName()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return identity.Name;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or InvalidOperationException or System.Security.SecurityException)
        {
            // "?" when the identity cannot be read. IsLocalSystem then returns false, so the
            // firewall question stays Blocked.
            return "?";
        }
    }

    /// <summary>
    /// Covers the plain "NT AUTHORITY\SYSTEM" name and any name that ends in "\SYSTEM". The
    /// comparison ignores case.
    /// </summary>
    private static bool IsLocalSystem(string identity)
        => identity.EndsWith(@"\SYSTEM", StringComparison.OrdinalIgnoreCase)
        || identity.Equals(@"NT AUTHORITY\SYSTEM", StringComparison.OrdinalIgnoreCase);

    // ================= report rendering =================

    private static string BuildMarkdown(
        string runId,
        DateTimeOffset startedAt,
        int rounds,
        IPAddress? explicitTarget,
        IReadOnlyList<ConsoleAcceptanceAttempt> attempts,
        IReadOnlyList<ConsoleAcceptanceAnswer> matrix,
        IReadOnlyList<string> failures)
    {
        var sb = new StringBuilder();
        sb.AppendLine(CultureInfo.InvariantCulture, $"# Konsol Kabul Koşumu — {runId}");
        sb.AppendLine();
        sb.AppendLine(CultureInfo.InvariantCulture, $"- Başlangıç (UTC): {startedAt:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"- Tekrar sayısı: {rounds}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"- Hedef: {(explicitTarget?.ToString() ?? "yayınla keşfedildi")}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"- Süreç kimliği: {ProcessIdentity()}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"- Toplam deneme: {attempts.Count}, yanıt: {attempts.Sum(a => a.Replies)}");
        sb.AppendLine();

        sb.AppendLine("## Adım özeti");
        sb.AppendLine();
        sb.AppendLine("| Adım | Aile | Deneme | Yanıt | Ortalama gecikme (ms) | Kaynak portları |");
        sb.AppendLine("|---|---|---|---|---|---|");
        foreach (var group in attempts.GroupBy(a => (a.Phase, a.Family)).OrderBy(g => g.Key.Family).ThenBy(g => g.Key.Phase, StringComparer.Ordinal))
        {
            int replies = group.Sum(a => a.Replies);
            // Averages only rows that had replies, so silent windows do not pull the latency down.
            // A group with none shows 0.0.
            double avg = group.Where(a => a.Replies > 0).Select(a => a.LatencyMs).DefaultIfEmpty(0).Average();
            // Port 0 (not reported) is left out. An empty list prints "-".
            string ports = string.Join(", ", group.Select(a => a.SourcePort).Where(p => p > 0).Distinct().OrderBy(p => p));
            sb.AppendLine(CultureInfo.InvariantCulture,
                $"| {group.Key.Phase} | {group.Key.Family} | {group.Count()} | {replies} | {avg:F1} | {(ports.Length == 0 ? "-" : ports)} |");
        }
        sb.AppendLine();

        sb.AppendLine("## Görülen kimlikler");
        sb.AppendLine();
        var named = attempts.Where(a => !string.IsNullOrEmpty(a.HostId)).ToList();
        if (named.Count == 0)
        {
            sb.AppendLine("Kimlik bildiren yanıt yok.");
        }
        else
        {
            sb.AppendLine("| host-id | Aile | host-name | Arayüz | Yanıt |");
            sb.AppendLine("|---|---|---|---|---|");
            foreach (var group in named.GroupBy(a => (a.HostId, a.Family, a.HostName)))
            {
                // When one id was seen on several interfaces, only the first is shown.
                var nic = group.Select(a => a.Nic).Distinct().FirstOrDefault() ?? "?";
                sb.AppendLine(CultureInfo.InvariantCulture,
                    $"| {group.Key.HostId} | {group.Key.Family} | {group.Key.HostName ?? "-"} | {nic} | {group.Sum(a => a.Replies)} |");
            }
        }
        sb.AppendLine();

        if (failures.Count > 0)
        {
            sb.AppendLine("## Koşulmayan / hataya düşen adımlar");
            sb.AppendLine();
            // Distinct, because one message can be added several times, for example a write error
            // repeated on every row.
            foreach (string failure in failures.Distinct())
            {
                sb.AppendLine(CultureInfo.InvariantCulture, $"- {failure}");
            }
            sb.AppendLine();
        }

        sb.AppendLine("## Kabul matrisi");
        sb.AppendLine();
        // The legend is part of the report contract: Blocked means no evidence was collected, not
        // a negative answer.
        sb.AppendLine("> `BLOCKED — DEVICE REQUIRED` = bu soruya cevap verecek kanıt TOPLANMADI.");
        sb.AppendLine("> Harness, sıfır gerçek yanıt üzerinden EVET/HAYIR üretmez; cihazsız bir");
        sb.AppendLine("> \"cevap\", kapanmamış bir borcu kapanmış göstermek olurdu.");
        sb.AppendLine();
        sb.AppendLine("| # | Soru | Cevap | Kanıt |");
        sb.AppendLine("|---|---|---|---|");
        foreach (var answer in matrix)
        {
            sb.AppendLine(CultureInfo.InvariantCulture,
                $"| {answer.Number} | {answer.Question} | {answer.Verdict} | {answer.Evidence} |");
        }
        return sb.ToString();
    }

    // ================= internals =================

    /// <summary>A channel result together with when the operation started and how long it took.</summary>
    private sealed record TimedOutcome(UdpProbeOutcome Outcome, DateTimeOffset StartedAt, double ElapsedMs);

    /// <summary>Running UTF-8 diagnostics over non-ASCII payload replies.</summary>
    private sealed class WireEvidence
    {
        public int NonAsciiReplies { get; private set; }
        public int ValidUtf8Replies { get; private set; }
        public int InvalidUtf8Replies { get; private set; }

        public void Observe(byte[] payload)
        {
            // Replies that are pure ASCII are not counted at all. They are valid UTF-8 trivially
            // and would make the encoding look tested.
            if (!payload.Any(b => b > 0x7F))
            {
                return;
            }
            NonAsciiReplies++;
            try
            {
                // Strict = throwOnInvalidBytes. The default decoder substitutes
                // invalid bytes, and a lossy result would read back as valid UTF-8.
                var strict = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
                _ = strict.GetString(payload);
                ValidUtf8Replies++;
            }
            catch (DecoderFallbackException)
            {
                InvalidUtf8Replies++;
            }
        }
    }

    /// <summary>
    /// Incremental evidence file: every datagram is on disk before the next one
    /// is sent, so a crash leaves real observations rather than an empty file.
    /// </summary>
    private sealed class Recorder
    {
        private readonly List<ConsoleAcceptanceAttempt> _attempts;
        private readonly StreamWriter? _sink;
        private readonly List<string> _failures;
        private readonly IReadOnlyList<HarnessNic> _nics;
        private readonly WireEvidence _wire;

        public Recorder(
            List<ConsoleAcceptanceAttempt> attempts,
            StreamWriter? sink,
            List<string> failures,
            IReadOnlyList<HarnessNic> nics,
            WireEvidence wire)
        {
            _attempts = attempts;
            _sink = sink;
            _failures = failures;
            _nics = nics;
            _wire = wire;
        }

        /// <summary>
        /// Which interface a datagram rode. The send path does not expose its
        /// bound socket, so this is inferred from the local interface whose
        /// subnet contains the given address.
        /// </summary>
        public string NicFor(IPAddress? address)
            => Match(address)?.Name ?? "?";

        public string LocalIpFor(IPAddress? address)
            => Match(address)?.Address.ToString() ?? "?";

        public void Add(
            string phase,
            int iteration,
            ConsoleFamily family,
            IConsoleAdapter adapter,
            TimedOutcome timed,
            IPAddress? target,
            string? note = null,
            bool credentialPresent = false)
        {
            // Only the first reported source port is recorded. Zero means the channel reported
            // none, and the verdict and report steps skip zero ports.
            int sourcePort = timed.Outcome.SourcePorts is { Count: > 0 } ports ? ports[0] : 0;

            if (timed.Outcome.Replies.Count == 0)
            {
                // An exchange with no replies still leaves one attempt row with Replies 0. The
                // verdicts depend on these rows: a silent standby round, a silent pre-wake probe
                // and an empty control leg are all read from them.
                AddBare(new ConsoleAcceptanceAttempt(
                    Stamp(), phase, iteration, family.ToString(), NicFor(target),
                    LocalIpFor(target), sourcePort, target?.ToString() ?? "-",
                    null, timed.ElapsedMs, ConsolePowerState.Unknown.ToString(), false, null, null,
                    credentialPresent, 0, Join(note, timed.Outcome.Failures)));
                return;
            }

            foreach (var reply in timed.Outcome.Replies)
            {
                _wire.Observe(reply.Payload);
                ConsoleProbeResult? parsed = adapter.ParseResponse(reply.Payload, reply.Source);

                // One attempt row is written per reply datagram, each with Replies 1. Sums of
                // Replies therefore count datagrams, not exchanges. For example, two consoles
                // answering one broadcast give two rows.
                AddBare(new ConsoleAcceptanceAttempt(
                    Stamp(),
                    phase,
                    iteration,
                    (parsed?.Family ?? family).ToString(),
                    NicFor(reply.Source),
                    LocalIpFor(reply.Source),
                    sourcePort,
                    reply.Source.ToString(),
                    StatusCodeOf(reply.Payload),
                    reply.ReceivedAt is { } receivedAt
                        ? Math.Max(0, (receivedAt - timed.StartedAt).TotalMilliseconds)
                        : timed.ElapsedMs,
                    (parsed?.PowerState ?? ConsolePowerState.Unknown).ToString(),
                    !string.IsNullOrEmpty(parsed?.RunningAppName),
                    parsed?.HostId,
                    parsed?.HostName,
                    credentialPresent,
                    1,
                    Join(note, timed.Outcome.Failures)));
            }
        }

        public void AddBare(ConsoleAcceptanceAttempt attempt)
        {
            _attempts.Add(attempt);
            if (_sink is null)
            {
                return;
            }
            try
            {
                // AutoFlush is on, so each row reaches the file before the next probe goes out.
                // Only IOException is caught here. The in-memory row is kept either way.
                _sink.WriteLine(JsonSerializer.Serialize(attempt, Json));
            }
            catch (IOException ex)
            {
                _failures.Add($"jsonl-write: {ex.GetType().Name}");
            }
        }

        /// <summary>First interface whose subnet contains the address.</summary>
        private HarnessNic? Match(IPAddress? address)
        {
            if (address is null || address.AddressFamily != AddressFamily.InterNetwork)
            {
                return null;
            }
            // The first matching interface wins. With overlapping subnets on two interfaces,
            // attribution follows enumeration order.
            return _nics.FirstOrDefault(nic => SameSubnet(nic, address));
        }

        private static bool SameSubnet(HarnessNic nic, IPAddress address)
        {
            byte[] a = nic.Address.GetAddressBytes();
            byte[] mask = nic.Mask.GetAddressBytes();
            byte[] b = address.GetAddressBytes();
            // Only IPv4 reaches this point: Match and EnumerateNics filter on InterNetwork, so
            // both byte arrays are exactly 4 long.
            for (int i = 0; i < 4; i++)
            {
                if ((a[i] & mask[i]) != (b[i] & mask[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The operator note comes first and transport failures from the channel follow, separated
        /// by "; ". With no failures the note is returned unchanged, which may be null.
        /// </summary>
        private static string? Join(string? note, IReadOnlyList<string> transportFailures)
        {
            if (transportFailures.Count == 0)
            {
                return note;
            }
            string joined = string.Join("; ", transportFailures);
            return string.IsNullOrEmpty(note) ? joined : $"{note}; {joined}";
        }
    }

    /// <summary>Raw counters identical to <see cref="WireEvidence"/>.</summary>
    public sealed record WireEvidenceView(int NonAsciiReplies, int ValidUtf8Replies, int InvalidUtf8Replies);
}
