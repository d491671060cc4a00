/*
 * Holds the latest gap between this machine's clock and a server's clock behind one lock. It flags
 * the gap once it passes two minutes either way.
 */
namespace RalteTor.Edge.Core;
public sealed class ClockSkewMonitor
{
    public static readonly TimeSpan WarnThreshold = TimeSpan.FromMinutes(2);
    private readonly object _gate = new();
    private TimeSpan? _skew;
    private DateTimeOffset? _measuredAt;
    /// <param name="serverTime">Sunucunun dönen zamanı (Date başlığı)</param>
    /// <param name="localNow">Bu makinenin aynı anda okuduğu zaman</param>
    public void Record(DateTimeOffset serverTime, DateTimeOffset localNow)
    {
        lock (_gate)
        {
            // Positive means the local clock is ahead: local 10:05 against server 10:00 gives +5
            // minutes.
            _skew = localNow - serverTime;
            _measuredAt = localNow;
        }
    }
    public TimeSpan? Skew { get { lock (_gate) return _skew; } }
    public DateTimeOffset? MeasuredAt { get { lock (_gate) return _measuredAt; } }
    public bool IsDrifted
    {
        // False before any Record call; exactly two minutes still counts as not drifted.
        get { lock (_gate) return _skew is { } s && (s > WarnThreshold || s < -WarnThreshold); }
    }
}
