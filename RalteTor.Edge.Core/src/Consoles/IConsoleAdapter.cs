using System.Net;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core.Consoles;

/// <summary>What a console family can be asked through its adapter.</summary>
public enum ConsoleCapabilities
{
    ReadOnly = 0,
}

/// <summary>Builds a console family's discovery probe and reads its replies.</summary>
public interface IConsoleAdapter
{
    ConsoleFamily Family { get; }
    int ProbePort { get; }
    ConsoleCapabilities Capabilities { get; }
    byte[] BuildProbeRequest();
    ConsoleProbeResult? ParseResponse(ReadOnlySpan<byte> datagram, IPAddress source);
}

/// <summary>One console as a probe reply describes it.</summary>
public sealed record ConsoleProbeResult(
    ConsoleFamily Family,
    IPAddress Source,
    string HostId,
    ConsolePowerState PowerState,
    string? HostName,
    string? HostType,
    string? SystemVersion,
    string? RunningAppName,
    string? RunningAppTitleId)
{
    public IPAddress Address => Source;
}

/// <summary>Outcome of one delivery attempt, as the command queue reads it.</summary>
public enum ConsoleCommandDelivery
{
    Delivered,
    DeviceOffline,
    Failed,
}
