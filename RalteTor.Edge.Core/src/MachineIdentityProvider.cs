namespace RalteTor.Edge.Core;

/// <summary>
/// This machine's identity as the edge reports it.
/// Registered by Program.cs; nothing in the first commit calls it yet, so it holds no members.
/// </summary>
public sealed class MachineIdentityProvider
{
}
