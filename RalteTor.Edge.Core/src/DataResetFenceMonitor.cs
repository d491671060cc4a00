namespace RalteTor.Edge.Core;

/// <summary>
/// Veri reset'i beklenirken istek yollarını kapatan süreç-içi durum.
/// Kapatma zamanını ve isteğe bağlı sebebini iş parçacığı güvenli tutar.
/// </summary>
public sealed class DataResetFenceMonitor
{
    private readonly object _gate = new();
    private System.DateTimeOffset? _blockedSince;
    private string? _reason;

    /// <summary>İlk kapatma zamanını korur; tekrarlayan çağrı blok başlangıcını değiştirmez.</summary>
    public void MarkBlocked(System.DateTimeOffset now, string? reason = null)
    {
        lock (_gate)
        {
            // Keeps the first block time, so repeated probes while a reset is pending never move
            // the start forward.
            _blockedSince ??= now;
            // A blank reason leaves any earlier reason in place.
            if (!string.IsNullOrWhiteSpace(reason))
            {
                _reason = reason;
            }
        }
    }

    /// <summary>
    /// Bulut erişilemezse durumu değiştirmez; reset bekliyorsa kapatır, değilse temizler.
    /// </summary>
    public void ApplyProbe(bool cloudReachable, bool resetPending, System.DateTimeOffset now)
    {
        // An unreachable cloud says nothing about the reset, so the current block or clear state
        // is kept as is.
        if (!cloudReachable)
        {
            return;
        }

        if (resetPending)
        {
            MarkBlocked(now);
            return;
        }

        MarkClear();
    }

    public void MarkClear()
    {
        lock (_gate)
        {
            // Clears time and reason together under the lock so readers never see one without the
            // other.
            _blockedSince = null;
            _reason = null;
        }
    }

    public bool IsBlocked => BlockedSince is not null;

    public System.DateTimeOffset? BlockedSince
    {
        get { lock (_gate) { return _blockedSince; } }
    }

    public string? Reason
    {
        get { lock (_gate) { return _reason; } }
    }
}
