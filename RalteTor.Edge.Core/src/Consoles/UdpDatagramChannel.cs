using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Configuration;

namespace RalteTor.Edge.Core.Consoles;

/// <summary>
/// <see cref="IUdpDatagramChannel"/> over UDP sockets. A broadcast goes to the addresses of the
/// <c>Consoles:BroadcastAddresses</c> setting (comma separated, default 255.255.255.255).
/// </summary>
public sealed class UdpDatagramChannel(IConfiguration config) : IUdpDatagramChannel
{
    public Task<UdpProbeOutcome> BroadcastAsync(byte[] payload, int port, TimeSpan window, CancellationToken ct = default)
    {
        // Every entry is parsed before anything is sent. One entry that is not an IP address makes
        // Parse throw, and no datagram goes out.
        var targets = (config["Consoles:BroadcastAddresses"] ?? "255.255.255.255")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(IPAddress.Parse).ToList();
        return ExchangeAsync(targets, null, payload, port, window, ct);
    }

    public Task<UdpProbeOutcome> UnicastAsync(IPAddress address, byte[] payload, int port, TimeSpan window, CancellationToken ct = default)
        => ExchangeAsync([address], address, payload, port, window, ct);

    private static async Task<UdpProbeOutcome> ExchangeAsync(IReadOnlyList<IPAddress> targets, IPAddress? onlyFrom,
        byte[] payload, int port, TimeSpan window, CancellationToken ct)
    {
        var replies = new List<UdpReply>();
        var failures = new List<string>();
        // Port 0 lets the OS pick a free local port. EnableBroadcast is needed to send to a
        // broadcast address.
        using var socket = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
        var localPort = ((IPEndPoint)socket.Client.LocalEndPoint!).Port;
        foreach (var target in targets)
        {
            // A failed send to one target is recorded, and the remaining targets are still tried.
            try { await socket.SendAsync(payload, new IPEndPoint(target, port), ct); }
            catch (SocketException ex) { failures.Add($"{target}: {ex.Message}"); }
        }
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The window starts after all sends, so it bounds the listening time only.
        timeout.CancelAfter(window);
        while (true)
        {
            UdpReceiveResult received;
            try { received = await socket.ReceiveAsync(timeout.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { break; }
            catch (SocketException ex) { failures.Add(ex.Message); continue; }
            // A unicast only counts what the addressed device answers.
            if (onlyFrom is null || received.RemoteEndPoint.Address.Equals(onlyFrom))
                replies.Add(new UdpReply(received.RemoteEndPoint.Address, received.Buffer, DateTimeOffset.UtcNow));
        }
        return new UdpProbeOutcome(replies, 1, failures, [localPort]);
    }
}
