namespace RalteTor.Edge.Core;

/// <summary>
/// Dining (food-only) sessions at a table.
/// Registered by Program.cs; nothing in the first commit calls it yet, so it holds no members.
/// </summary>
public sealed class DiningSessionService
{
}
