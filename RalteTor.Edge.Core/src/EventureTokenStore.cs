namespace RalteTor.Edge.Core;

/// <summary>
/// Token of the Eventure payment service (not part of this product).
/// Registered by Program.cs; nothing in the first commit calls it yet, so it holds no members.
/// </summary>
public sealed class EventureTokenStore
{
}
