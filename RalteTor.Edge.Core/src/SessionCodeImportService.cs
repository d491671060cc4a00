namespace RalteTor.Edge.Core;

/// <summary>
/// Imports session codes into the till (scoped, per request).
/// Registered by Program.cs; nothing in the first commit calls it yet, so it holds no members.
/// </summary>
public sealed class SessionCodeImportService
{
}
