namespace RalteTor.Edge.Core;

/// <summary>
/// Recent-log entry shipped in the diagnostic bundle: a Serilog event
/// rendered to strings and captured by the in-memory ring buffer.
/// </summary>
public sealed record DiagLogEntry(
    string Timestamp,
    string Level,
    string Message,
    string? Exception);
