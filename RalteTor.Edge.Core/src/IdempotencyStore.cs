namespace RalteTor.Edge.Core;

/// <summary>
/// Per-request idempotency; the keys live on the rows themselves (IdempotencyKey columns, MutationId).
/// Registered by Program.cs; nothing in the first commit calls it yet, so it holds no members.
/// </summary>
public sealed class IdempotencyStore
{
}
