/*
 * Sends a wake packet to one console and then checks whether the console answers. SendAsync checks
 * the kind, credential and address, and then unicasts the packet from BuildWakePacket with a short
 * window. Next it unicasts a discovery probe from the family-matched DdpConsoleAdapter with a
 * longer window, and reports offline if nothing replies. The port and packet contents follow
 * target.Family, while the probe request follows the family passed to the constructor. UdpReply
 * and UdpProbeOutcome carry what the channel returns.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core.Consoles;

/// <summary>
/// PS4 ve PS5 için WAKEUP paketi gönderen bağdaştırıcı. Paketin biçimi:
///
/// <code>WAKEUP * HTTP/1.1
/// client-type:vr
/// auth-type:&lt;C|R&gt;
/// model:w
/// app-type:r
/// user-credential:&lt;kimlik&gt;
/// device-discovery-protocol-version:&lt;00020020|00030010&gt;
/// </code>
///
/// PS5 için bağdaştırıcı yalnızca UDP numarasını
/// (<see cref="DdpProtocol.PortFor"/>), auth-type'ı ve protokol değerini değiştiriyor, biçimi
/// değil.
/// </summary>
public sealed class DdpWakeCommandAdapter : IConsoleCommandAdapter
{
  /// <summary>
  /// Gönderimden hemen sonra cihazın ayağa kalkıp cevap verip veremediğine bakılıyor.
  /// </summary>
  private static readonly TimeSpan ReachabilityWindow = TimeSpan.FromMilliseconds(1500);

  /// <summary>
  /// Uyandırma datagram'ı için bekleme.
  /// </summary>
  private static readonly TimeSpan SendWindow = TimeSpan.FromMilliseconds(150);

  private readonly IUdpDatagramChannel _channel;
  private readonly DdpConsoleAdapter _probe;
  private readonly ILogger<DdpWakeCommandAdapter> _logger;

  public DdpWakeCommandAdapter(ConsoleFamily family, IUdpDatagramChannel channel, ILogger<DdpWakeCommandAdapter> logger)
  {
    Family = family;
    _channel = channel;
    _logger = logger;
    // The probe adapter is chosen once; any family other than Ps5 gets the Ps4 adapter.
    _probe = family == ConsoleFamily.Ps5 ? new Ps5ConsoleAdapter() : new Ps4ConsoleAdapter();
  }

  public ConsoleFamily Family { get; }

  /// <summary>
  /// Only Wake is listed, which matches the first check in SendAsync.
  /// </summary>
  public IReadOnlySet<ConsoleCommandKind> SupportedKinds { get; } = new HashSet<ConsoleCommandKind>
  {
    ConsoleCommandKind.Wake,
  };

  public async Task<ConsoleCommandResult> SendAsync(ConsoleCommandKind kind, ConsoleCommandTarget target,
    CancellationToken ct = default)
  {
    // All checks run before any datagram is sent, so each Fail result means nothing went out.
    if (kind != ConsoleCommandKind.Wake)
    {
      return ConsoleCommandResult.Fail("unsupported_kind");
    }

    if (string.IsNullOrWhiteSpace(target.Credential))
    {
      return ConsoleCommandResult.Fail("credential_missing");
    }

    // The address must be a literal IP; a host name fails TryParse and returns "no_address".
    if (!System.Net.IPAddress.TryParse(target.Address, out var address))
    {
      return ConsoleCommandResult.Fail("no_address");
    }

    var port = DdpProtocol.PortFor(target.Family);

    // The outcome of this send is not read, so the result depends only on the probe that follows.
    await _channel.UnicastAsync(address, BuildWakePacket(target.Family, target.Credential),
      port, SendWindow, ct);

    // This probe goes to the same address and port and waits up to 1500 ms.
    var outcome = await _channel.UnicastAsync(address, _probe.BuildProbeRequest(),
        port, ReachabilityWindow, ct);

    // Any reply counts as reachable; the payloads are not passed through ParseResponse here.
    if (outcome.Replies.Count == 0)
    {
      _logger.LogDebug("Uyandırma gönderildi ama {Address} sorguya cevap vermedi.", address);
      return ConsoleCommandResult.Offline("device_offline");
    }

    return ConsoleCommandResult.Ok("wake_sent");
  }

  /// <summary>
  /// DDP WAKEUP datagram'ı, sondaki 0x00 ile birlikte.
  /// </summary>
  internal static byte[] BuildWakePacket(ConsoleFamily family, string credential)
  {
    // Header order is fixed and lines end with LF; for Ps5, auth-type becomes "R" and the version
    // becomes 00030010.
    var builder = new StringBuilder()
      .Append("WAKEUP * HTTP/1.1").Append('\n')
      .Append("client-type:").Append("vr").Append('\n')
      .Append("auth-type:").Append(DdpProtocol.AuthTypeFor(family)).Append('\n')
      .Append("model:w").Append('\n')
      .Append("app-type:r").Append('\n')
      .Append("user-credential:").Append(credential).Append('\n')
      .Append("device-discovery-protocol-version:").Append(DdpProtocol.VersionFor(family)).Append('\n');

    // The framing matches BuildProbeRequest: ASCII text followed by one 0x00 byte.
    var ascii = Encoding.ASCII.GetBytes(builder.ToString());
    var framed = new byte[ascii.Length + 1];
    ascii.CopyTo(framed, 0);
    framed[^1] = 0x00;
    return framed;
  }
}

public sealed record UdpReply(System.Net.IPAddress Source, byte[] Payload, DateTimeOffset? ReceivedAt = null);

public sealed record UdpProbeOutcome(
  IReadOnlyList<UdpReply> Replies,
  int InterfacesUsed,
  IReadOnlyList<string> Failures,
  IReadOnlyList<int>? SourcePorts = null)
{
  /// <summary>
  /// A shared instance with empty lists and zero interfaces used.
  /// </summary>
  public static UdpProbeOutcome Empty { get; } = new(
    Array.Empty<UdpReply>(), 0, Array.Empty<string>(), Array.Empty<int>());
}
