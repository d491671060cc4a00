using System.Net.Sockets;
using System.Text.Json;

namespace RalteTor.Edge.Core.Consoles;

/// <summary>
/// One LAN-leg attempt, as recorded for the acceptance report.
/// </summary>
/// <param name="TimestampUtc">When the attempt ran.</param>
/// <param name="Phase">The phase the attempt belongs to.</param>
/// <param name="Iteration">Which run of the phase this is.</param>
/// <param name="Family">The address family.</param>
/// <param name="Nic">The NIC the local IP was resolved on.</param>
/// <param name="LocalIp">The local address the request was sent from.</param>
/// <param name="SourcePort">The local port.</param>
/// <param name="ConsoleIp">The console IP.</param>
/// <param name="StatusCode">The HTTP status code, if the console answered.</param>
/// <param name="LatencyMs">Round-trip latency, in milliseconds.</param>
/// <param name="PowerState">The console's PowerState for this attempt, if read.</param>
/// <param name="RunningAppPresent">Whether the console reported a running app.</param>
/// <param name="HostId">The console's id, if known.</param>
/// <param name="HostName">The console's network name, if known.</param>
/// <param name="CredentialPresent">Whether a credential was present.</param>
/// <param name="Replies">How many replies were accepted for this attempt.</param>
/// <param name="Note">Anything worth recording about the attempt.</param>
public sealed record ConsoleAcceptanceAttempt(
    string TimestampUtc,
    string Phase,
    int Iteration,
    string Family,
    string Nic,
    string LocalIp,
    int SourcePort,
    string ConsoleIp,
    int? StatusCode,
    double LatencyMs,
    string? PowerState,
    bool RunningAppPresent,
    string? HostId,
    string? HostName,
    bool CredentialPresent,
    int Replies,
    string Note);

/// <summary>
/// One line of the accept-or-reject matrix: a question, what the run observed,
/// and whether it held.
/// </summary>
/// <param name="Number">The acceptance criterion's number.</param>
/// <param name="Question">The criterion itself.</param>
/// <param name="Verdict">The verdict for the criterion.</param>
/// <param name="Evidence">The attempts that established it.</param>
public sealed record ConsoleAcceptanceAnswer(
    int Number,
    string Question,
    string Verdict,
    string Evidence);

/// <summary>
/// The accept-or-reject report: the run, the matrix of answers, and the files
/// they landed in.
/// </summary>
public sealed record ConsoleAcceptanceReport(
    string RunId,
    string JsonlPath,
    string MarkdownPath,
    int Attempts,
    int Replies,
    IReadOnlyList<ConsoleAcceptanceAnswer> Matrix,
    IReadOnlyList<string> Failures);
