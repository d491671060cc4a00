using System;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Heartbeat cevabı — `{ Ok, ServerTime }`.
/// </summary>
public sealed record HeartbeatResult(bool Ok, DateTimeOffset? ServerTime);
