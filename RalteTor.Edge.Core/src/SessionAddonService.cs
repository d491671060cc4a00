namespace RalteTor.Edge.Core;

/// <summary>
/// Add-ons sold onto a running session.
/// Registered by Program.cs; nothing in the first commit calls it yet, so it holds no members.
/// </summary>
public sealed class SessionAddonService
{
}
