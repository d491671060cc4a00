namespace RalteTor.Edge.Core;

/// <summary>
/// Migration of a version 1 installation's data; the schema itself is migrated by BootstrapService.
/// Registered by Program.cs; nothing in the first commit calls it yet, so it holds no members.
/// </summary>
public sealed class V1MigrationService
{
}
