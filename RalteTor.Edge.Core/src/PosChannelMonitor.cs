namespace RalteTor.Edge.Core;

/// <summary>
/// State of the POS sales channels.
/// Registered by Program.cs; nothing in the first commit calls it yet, so it holds no members.
/// </summary>
public sealed class PosChannelMonitor
{
}
