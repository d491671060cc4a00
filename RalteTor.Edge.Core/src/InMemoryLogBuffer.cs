using System;
using System.Collections.Generic;
using System.Linq;
using Serilog.Core;
using Serilog.Events;

namespace RalteTor.Edge.Core;

/// <summary>
/// Bounded ring-buffer Serilog sink. Captures the last N log events so the
/// diagnostic bundle can serve them without reading the rolling log file.
/// Thread-safe via a single lock — log emission rate is low and lock
/// contention is acceptable.
/// </summary>
public sealed class InMemoryLogBuffer : ILogEventSink
{
    private readonly int _capacity;
    private readonly object _gate = new();
    private readonly Queue<DiagLogEntry> _entries = new();

    public InMemoryLogBuffer(int capacity = 200)
    {
        _capacity = capacity;
    }

    /// <summary>Total entries currently held.</summary>
    public int Count
    {
        get { lock (_gate) return _entries.Count; }
    }

    /// <summary>Serilog ILogEventSink implementation.</summary>
    public void Emit(LogEvent logEvent)
    {
        var entry = new DiagLogEntry(
            Timestamp: logEvent.Timestamp.ToString("O"),
            Level: logEvent.Level.ToString(),
            Message: logEvent.RenderMessage(),
            Exception: logEvent.Exception?.ToString());

        lock (_gate)
        {
            _entries.Enqueue(entry);
            // Trims after every enqueue, so the queue never holds more than the capacity once the
            // lock is released and the oldest events are dropped first.
            while (_entries.Count > _capacity)
            {
                _entries.Dequeue();
            }
        }
    }

    /// <summary>
    /// Returns up to <paramref name="take"/> most recent entries in
    /// reverse-chronological order (newest first). Cap is clamped to
    /// [1, capacity].
    /// </summary>
    public IReadOnlyList<DiagLogEntry> Recent(int take)
    {
        lock (_gate)
        {
            // Queue enumerates oldest first, so Reverse gives newest first. ToList copies inside
            // the lock, so callers never enumerate the live queue while Emit mutates it.
            return _entries.Reverse().Take(Math.Clamp(take, 1, _capacity)).ToList();
        }
    }
}
