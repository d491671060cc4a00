using System.Net;

namespace RalteTor.Edge.Core.Consoles;

/// <summary>Sends one UDP datagram and gathers the replies that arrive within a time window.</summary>
public interface IUdpDatagramChannel
{
    Task<UdpProbeOutcome> BroadcastAsync(byte[] payload, int port, TimeSpan window, CancellationToken ct = default);

    Task<UdpProbeOutcome> UnicastAsync(IPAddress address, byte[] payload, int port, TimeSpan window, CancellationToken ct = default);
}
