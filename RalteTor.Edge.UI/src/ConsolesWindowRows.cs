/*
 * Holds the data shapes for the consoles window. The wire classes are filled from JSON from the
 * local service. ConsoleRowVm and ConsoleCommandRowVm are row models for WPF binding. ConsoleRowVm
 * keeps the console's fields as set at creation and derives its network, running-game, last-seen
 * and chip-visibility values from them on every read.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>
/// One console as the service reports it, with its family and power state as enums and its optional
/// table link in TableId.
/// </summary>
public sealed class ConsoleWire
{
    public string HostId { get; init; } = string.Empty;
    public long Id { get; init; }
    public ConsoleFamily Family { get; init; }
    public string LastAddress { get; init; } = string.Empty;
    public ConsolePowerState PowerState { get; init; }
    public bool IsStale { get; init; }
    public string? HostName { get; init; }
    public string? HostType { get; init; }
    public string? SystemVersion { get; init; }
    public string? RunningAppName { get; init; }
    public string? RunningAppTitleId { get; init; }
    public DateTimeOffset FirstSeenAt { get; init; }
    public DateTimeOffset LastSeenAt { get; init; }
    public bool Paired { get; init; }
    public bool AutomationEnabled { get; init; }
    public bool WakeOnSessionStart { get; init; }
    public long? TableId { get; init; }
}

/// <summary>
/// Consoles starts as an empty list, so a reply without that property still gives a usable list.
/// </summary>
public sealed class ConsoleListWire
{
    public bool Enabled { get; init; }
    public List<ConsoleWire> Consoles { get; init; } = [];
}

/// <summary>
/// Id is nullable, like TableId on a row, so a choice can carry no table id.
/// </summary>
public sealed record ConsoleTableChoice(long? Id, string Name);

public sealed class ConsoleRowVm
{
    public long Id { get; init; }
    public string HostId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string FamilyLabel { get; init; } = string.Empty;
    public string? HostType { get; init; }
    public string LastAddress { get; init; } = string.Empty;
    public string? SystemVersion { get; init; }
    public string? RunningAppName { get; init; }
    public string? RunningAppTitleId { get; init; }
    public DateTimeOffset FirstSeenAt { get; init; }
    public DateTimeOffset LastSeenAt { get; init; }
    public bool IsStale { get; init; }
    public bool Paired { get; init; }
    public bool AutomationEnabled { get; init; }
    public bool WakeOnSessionStart { get; init; }
    public long? TableId { get; init; }
    public string NetworkText => $"{LastAddress} · {HostId}";
    public string TableText { get; init; } = string.Empty;
    public string PowerKey { get; init; } = string.Empty;
    public string PowerLabel { get; init; } = string.Empty;
    public string PowerTooltip { get; init; } = string.Empty;
    /// <summary>
    /// When there is no game name this gives an empty string rather than null, and
    /// RunningVisibility collapses the line.
    /// </summary>
    public string RunningLine =>
        !string.IsNullOrWhiteSpace(RunningAppName) ? $"Oyun: {RunningAppName}" : "";
    public Visibility RunningVisibility =>
        !string.IsNullOrWhiteSpace(RunningAppName) ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The class raises no change notifications, so a bound relative time keeps the value it first
    /// read until the row is rebuilt.
    /// </summary>
    public string LastSeenText => ConsolesWindow.Ago(LastSeenAt);
    public string LastSeenTooltip => ConsolesWindow.Moment(LastSeenAt);
    /// <summary>
    /// Collapsed chips take no layout space, unlike hidden ones.
    /// </summary>
    public Visibility PairedChipVisibility => Paired ? Visibility.Visible : Visibility.Collapsed;
    public Visibility AutomationChipVisibility => AutomationEnabled ? Visibility.Visible : Visibility.Collapsed;
}

public sealed class ConsoleTableWire
{
    public long Id { get; init; }
    public string? Name { get; init; }
}

/// <summary>
/// Holds the counts from one round plus its failure messages. Failures defaults to empty when the
/// property is absent.
/// </summary>
public sealed class ConsoleRoundWire
{
    public int RepliesReceived { get; init; }
    public int DevicesSeen { get; init; }
    public int DevicesAdded { get; init; }
    public List<string> Failures { get; init; } = [];
}

/// <summary>
/// The completion time, result code, message and duration are nullable, so a command can arrive
/// without them.
/// </summary>
public sealed class ConsoleCommandWire
{
    public string PublicId { get; init; } = string.Empty;
    public ConsoleCommandKind Kind { get; init; }
    public ConsoleCommandState State { get; init; }
    public ConsoleCommandSource Source { get; init; }
    public long? SessionId { get; init; }
    public int Attempts { get; init; }
    public int MaxAttempts { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? CompletedAt { get; init; }
    public string? ResultCode { get; init; }
    public string? ResultMessage { get; init; }
    public int? DurationMs { get; init; }
    public string? CreatedBy { get; init; }
}

/// <summary>
/// These are preformatted display strings only, so all formatting happens before a row is built.
/// </summary>
public sealed class ConsoleCommandRowVm
{
    public string Title { get; init; } = string.Empty;
    public string StateLabel { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
    public string CreatedText { get; init; } = string.Empty;
}
