/*
 * Builds discovery probe datagrams and turns their replies into ConsoleProbeResult values for two
 * console families. BuildProbeRequest writes an HTTP-like search request that carries the
 * subclass's ProtocolVersion and ends with a 0x00 byte. ParseResponse checks the size and the
 * first line, collects the header lines, and requires a non-empty normalised host-id. It then
 * takes the family from the version the reply declares and the power state from the status code.
 * The two sealed subclasses only supply family, port and version constants, which DdpProtocol and
 * the wake adapter also read.
 */
using System.Text;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core.Consoles;

/// <summary>
/// PS4 ve PS5 ile konuşan <see cref="IConsoleAdapter"/> — DDP (Direct Device
/// Protocol) üzerinden sorgu gönderip cevabı ayrıştırıyor.
/// </summary>
public abstract class DdpConsoleAdapter : IConsoleAdapter
{
  // Status-code anlamları: 200 = çalışıyor, 620 = dinlenme modunda.
  // Bunun dışındaki her şey bilinmiyor sayılır.
  private const int StatusOn = 200;
  private const int StatusStandby = 620;

  public abstract ConsoleFamily Family { get; }
  public abstract int ProbePort { get; }

  protected abstract string ProtocolVersion { get; }

  public ConsoleCapabilities Capabilities { get; } = ConsoleCapabilities.ReadOnly;

  public byte[] BuildProbeRequest()
  {
    // Lines end with a bare "\n", and only the version line differs between subclasses; for Ps4
    // the text is 59 characters.
    var payload = "SRCH * HTTP/1.1\n" + "device-discovery-protocol-version:" + ProtocolVersion + "\n";

    var ascii = Encoding.ASCII.GetBytes(payload);
    // One extra byte holds the 0x00 terminator, so the 59-character Ps4 payload becomes a 60-byte
    // datagram.
    var framed = new byte[ascii.Length + 1];
    ascii.CopyTo(framed, 0);
    framed[^1] = 0x00;
    return framed;
  }

  public ConsoleProbeResult? ParseResponse(ReadOnlySpan<byte> datagram, System.Net.IPAddress source)
  {
    // Empty datagrams and any datagram over 4096 bytes are dropped before decoding.
    if (datagram.IsEmpty || datagram.Length > 4096)
    {
      return null;
    }

    // Only trailing NULs are trimmed, so the last line does not carry them; a NUL anywhere else
    // stays in the text.
    var raw = Encoding.UTF8.GetString(datagram).TrimEnd('\0');
    // CRLF is folded to LF first, so both line endings split the same way; blank lines are
    // dropped, which makes lines[0] the first non-empty line.
    var lines = raw.Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries);

    // A datagram made only of line breaks leaves no lines at all.
    if (lines.Length == 0)
    {
      return null;
    }

    var status = lines[0];

    // The first line must start with "HTTP/" in any case, so an echoed "SRCH ..." request is
    // rejected here.
    if (!status.StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase))
    {
      return null;
    }

    var headers = ParseHeaders(lines);

    // The reply is discarded if host-id is missing or empty, or if Normalise reduces it to
    // nothing; for example, "--" becomes "".
    var hostId = Normalise(Lookup(headers, "host-id"));
    if (string.IsNullOrEmpty(hostId))
    {
      return null;
    }

    // Optional fields go through Lookup, so an absent or empty header becomes null rather than "".
    return new ConsoleProbeResult(
        Family: ResolveFamily(headers),
        Source: source,
        HostId: hostId,
        PowerState: ResolvePowerState(status),
        HostName: Lookup(headers, "host-name"),
        HostType: Lookup(headers, "host-type"),
        SystemVersion: Lookup(headers, "system-version"),
        RunningAppName: Lookup(headers, "running-app-name"),
        RunningAppTitleId: Lookup(headers, "running-app-titleid"));
  }

  // ------------------------------------------------------------------ internals

  // Status-code satırının altındaki alan satırları. Aynı anahtar iki kez geçerse
  // ilki kazanıyor.
  private static Dictionary<string, string> ParseHeaders(string[] lines)
  {
    // Keys compare case-insensitively, so "Host-Id" and "host-id" count as the same key.
    var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    // The loop starts at 1 because lines[0] is the status line.
    for (var i = 1; i < lines.Length; i++)
    {
      var colon = lines[i].IndexOf(':');
      // This skips lines with no colon and lines that begin with a colon.
      if (colon <= 0)
      {
        continue;
      }

      var key = lines[i][..colon].Trim();
      // The length check catches keys made only of whitespace.
      if (key.Length == 0 || map.ContainsKey(key))
      {
        continue;
      }

      // The value is everything after the first colon, so "host-id: AA:BB" yields "AA:BB".
      map[key] = lines[i][(colon + 1)..].Trim();
    }

    return map;
  }

  private ConsoleFamily ResolveFamily(Dictionary<string, string> headers)
  {
    var declared = Lookup(headers, "device-discovery-protocol-version");

    // The match is exact and case-sensitive against the two version constants; a missing or
    // unknown version falls through to the default.
    return declared switch
    {
      Ps4ConsoleAdapter.Version => ConsoleFamily.Ps4,
      Ps5ConsoleAdapter.Version => ConsoleFamily.Ps5,
      _ => Family, // ikisi de değilse sorguyu gönderdiğimiz bağdaştırıcı.
    };
  }

  private static ConsolePowerState ResolvePowerState(string statusLine)
  {
    // For "HTTP/1.1 620 Server Standby", parts[1] is "620", which maps to Standby.
    var parts = statusLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    // NumberStyles.None rejects signs, spaces and separators, so "+200" gives Unknown, as does a
    // status line with no second token.
    if (parts.Length < 2 || !int.TryParse(parts[1], System.Globalization.NumberStyles.None,
          System.Globalization.CultureInfo.InvariantCulture, out var code))
    {
      return ConsolePowerState.Unknown;
    }

    return code switch
    {
      StatusOn => ConsolePowerState.On,
      StatusStandby => ConsolePowerState.Standby,
      _ => ConsolePowerState.Unknown,
    };
  }

  private static string? Lookup(Dictionary<string, string> headers, string key)
  {
    // Empty values are treated as absent, so callers only ever see null or a non-empty string.
    return headers.TryGetValue(key, out var value) && value.Length > 0 ? value : null;
  }

  /// <summary>
  /// Host kimliği: büyük harf, ":" ve "-" temizlenmiş.
  /// </summary>
  private static string Normalise(string? hostId)
  {
    if (string.IsNullOrWhiteSpace(hostId))
    {
      return string.Empty;
    }

    // Separators are removed before trimming and upper-casing, so " ab:cd-ef " becomes "ABCDEF".
    return hostId.Replace(":", string.Empty).Replace("-", string.Empty).Trim().ToUpperInvariant();
  }
}

/// <summary>PlayStation 4 — DDP <item>00020020</item>, UDP <item>987</item>.</summary>
public sealed class Ps4ConsoleAdapter : DdpConsoleAdapter
{
  /// <summary>
  /// This constant is shared by the probe, DdpProtocol and ResolveFamily, so each family has a
  /// single version value.
  /// </summary>
  internal const string Version = "00020020";
  internal const int Port = 987;

  public override ConsoleFamily Family => ConsoleFamily.Ps4;
  public override int ProbePort => Port;

  protected override string ProtocolVersion => Version;
}

/// <summary>PlayStation 5 — DDP <item>00030010</item>, UDP <item>9302</item>.</summary>
public sealed class Ps5ConsoleAdapter : DdpConsoleAdapter
{
  internal const string Version = "00030010";
  internal const int Port = 9302;

  public override ConsoleFamily Family => ConsoleFamily.Ps5;
  public override int ProbePort => Port;

  protected override string ProtocolVersion => Version;
}
