namespace RalteTor.Edge.Core;

/// <summary>
/// System status; GET /api/local/status (StatusEndpoints) answers it.
/// Registered by Program.cs; nothing in the first commit calls it yet, so it holds no members.
/// </summary>
public sealed class SystemStatusService
{
}
