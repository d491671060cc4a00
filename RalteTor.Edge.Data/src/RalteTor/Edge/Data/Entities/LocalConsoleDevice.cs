/*
 * Holds one console host: its last address, power state, running app, automation settings and an
 * optional table link, with first-seen and last-seen times.
 */
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Data;

public class LocalConsoleDevice
{
    public long Id { get; set; }
    public bool AutomationEnabled { get; set; }
    /// <summary>
    /// A long value; LocalConsoleCommand also has an AutomationEpoch field of the same type.
    /// </summary>
    public long AutomationEpoch { get; set; }
    public ConsoleFamily Family { get; set; }
    public DateTimeOffset FirstSeenAt { get; set; }
    public string HostId { get; set; } = "";
    public string? HostName { get; set; }
    public string? HostType { get; set; }
    public string LastAddress { get; set; } = "";
    public DateTimeOffset LastSeenAt { get; set; }
    public string LocalUuid { get; set; } = Guid.NewGuid().ToString("N");
    public ConsolePowerState PowerState { get; set; }
    public string? RunningAppName { get; set; }
    public string? RunningAppTitleId { get; set; }
    public SyncStatus SyncStatus { get; set; }
    public string? SystemVersion { get; set; }
    public long? TableId { get; set; }
    /// <summary>
    /// A nullable string that has its own nullable update time in the next property.
    /// </summary>
    public string? WakeCredentialProtected { get; set; }
    public DateTimeOffset? WakeCredentialUpdatedAt { get; set; }
    public bool WakeOnSessionStart { get; set; }
}
