/*
 * Holds one console command with its scheduling window, attempt counters, start and completion
 * times and result fields. Shared enums type its kind, source, state and expected power state.
 */
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Data;

public class LocalConsoleCommand
{
    public long Id { get; set; }
    /// <summary>
    /// Kept next to MaxAttempts, but nothing here stops it from passing that limit.
    /// </summary>
    public int Attempts { get; set; }
    public long AutomationEpoch { get; set; }
    public long? CloudCommandId { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public long ConsoleDeviceId { get; set; }
    public string CorrelationId { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    /// <summary>
    /// DueAt and ExpiresAt are non-nullable, so every command carries both times. StartedAt,
    /// CompletedAt and DurationMs are nullable.
    /// </summary>
    public DateTimeOffset DueAt { get; set; }
    public int? DurationMs { get; set; }
    public ConsolePowerState? ExpectedState { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public string IdempotencyKey { get; set; } = "";
    public ConsoleCommandKind Kind { get; set; }
    public int MaxAttempts { get; set; }
    /// <summary>
    /// Defaults to a new 32-hex-digit GUID string that is separate from the numeric Id.
    /// </summary>
    public string PublicId { get; set; } = Guid.NewGuid().ToString("N");
    public string? ResultCode { get; set; }
    public string? ResultMessage { get; set; }
    public long? SessionId { get; set; }
    public ConsoleCommandSource Source { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public ConsoleCommandState State { get; set; }
    public SyncStatus SyncStatus { get; set; }
}
