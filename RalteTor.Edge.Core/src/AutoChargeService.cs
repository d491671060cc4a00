namespace RalteTor.Edge.Core;

/// <summary>
/// Automatic charging of running sessions; the timed enforcement runs in WatchdogService.
/// Registered by Program.cs; nothing in the first commit calls it yet, so it holds no members.
/// </summary>
public sealed class AutoChargeService
{
}
