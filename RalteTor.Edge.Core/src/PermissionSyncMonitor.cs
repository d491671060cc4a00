namespace RalteTor.Edge.Core;

/// <summary>
/// Role permission sync state; pending role edits are read by RolePermissionService.
/// Registered by Program.cs; nothing in the first commit calls it yet, so it holds no members.
/// </summary>
public sealed class PermissionSyncMonitor
{
}
