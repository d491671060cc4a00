namespace RalteTor.Edge.Core;

/// <summary>
/// Checks before a table session opens; the checks themselves run in SessionService.EvaluateOpenAsync.
/// Registered by Program.cs; nothing in the first commit calls it yet, so it holds no members.
/// </summary>
public sealed class OpenSessionValidator
{
}
