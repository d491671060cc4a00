namespace RalteTor.Edge.Core;

/// <summary>
/// One automation job at a time on this edge (process-wide; compare SessionSwapGate).
/// Registered by Program.cs; nothing in the first commit calls it yet, so it holds no members.
/// </summary>
public sealed class LocalAutomationLock
{
}
