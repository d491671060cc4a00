namespace RalteTor.Edge.Core;

/// <summary>
/// Final step of a sale (order or session close).
/// Registered by Program.cs; nothing in the first commit calls it yet, so it holds no members.
/// </summary>
public sealed class CommerceFinalizer
{
}
