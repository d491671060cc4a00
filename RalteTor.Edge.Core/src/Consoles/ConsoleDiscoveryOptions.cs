namespace RalteTor.Edge.Core.Consoles;

/// <summary>Console monitoring settings resolved from the <c>policy.consoles</c> policy.</summary>
public sealed record ConsoleDiscoveryOptions(
    bool Enabled,
    TimeSpan Interval,
    TimeSpan ProbeTimeout,
    TimeSpan FreshnessWindow,
    TimeSpan WakeConfirmWindow)
{
    /// <summary>
    /// Disabled keeps ordinary timings: 60 s interval, 3 s probe timeout, 3 min freshness and a 45
    /// s wake window. Code that reads them while disabled still gets sane values.
    /// </summary>
    public static ConsoleDiscoveryOptions Disabled { get; } = From(false, 60, 3, 3, 45);

    /// <summary>
    /// The freshness window is given in minutes, and every other duration in seconds.
    /// </summary>
    public static ConsoleDiscoveryOptions From(bool enabled, int intervalSeconds, int probeTimeoutSeconds,
        int freshnessMinutes, int wakeConfirmSeconds) =>
        new(enabled, TimeSpan.FromSeconds(intervalSeconds), TimeSpan.FromSeconds(probeTimeoutSeconds),
            TimeSpan.FromMinutes(freshnessMinutes), TimeSpan.FromSeconds(wakeConfirmSeconds));
}

/// <summary>Tally of one discovery round or address probe.</summary>
public sealed record ConsoleDiscoveryRound(int RepliesReceived, int Upserted, int NewlyAdded, IReadOnlyList<string> Failures)
{
    public static ConsoleDiscoveryRound Skipped { get; } = new(0, 0, 0, Array.Empty<string>());

    /// <summary>
    /// DevicesSeen and DevicesAdded are aliases of Upserted and NewlyAdded.
    /// </summary>
    public int DevicesSeen => Upserted;

    public int DevicesAdded => NewlyAdded;
}
