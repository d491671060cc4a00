using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core.Consoles;

/// <summary>Reads a console's power state at an address (implemented by ConsoleDiscoveryService).</summary>
public interface IConsolePowerObserver
{
    Task<ConsolePowerState> ObserveAsync(ConsoleFamily family, string address, CancellationToken ct = default);
}
