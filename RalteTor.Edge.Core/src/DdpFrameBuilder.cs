namespace RalteTor.Edge.Core.Consoles;

/// <summary>
/// DDP frames for PlayStation consoles; the values come from DdpProtocol and the adapters.
/// Registered by Program.cs; nothing in the first commit calls it yet, so it holds no members.
/// </summary>
public sealed class DdpFrameBuilder
{
}
