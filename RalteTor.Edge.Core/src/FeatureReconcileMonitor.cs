namespace RalteTor.Edge.Core;

/// <summary>
/// Keeps the feature catalogue pulled from the cloud (ConfigSyncService) in view.
/// Registered by Program.cs; nothing in the first commit calls it yet, so it holds no members.
/// </summary>
public sealed class FeatureReconcileMonitor
{
}
