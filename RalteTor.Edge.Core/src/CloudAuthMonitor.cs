namespace RalteTor.Edge.Core;
/// <summary>
/// Bulut "geçersiz oturum" durumunun süreç içi tek doğruluk kaynağı. Birden fazla
/// etkileşim noktası aynı hatayı görebilir; her geçersiz cevap artan backoff + uyarı başlatır,
/// uyarı yeniden doğrulama geçene kadar kalır.
/// </summary>
public sealed class CloudAuthMonitor
{
    public static readonly TimeSpan BaseBackoff = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(5);
    public const string WarningMessage = "Bulut oturumu geçersiz — kasayı yeniden eşleştirin.";
    private readonly object _gate = new();
    private DateTimeOffset? _invalidSince;
    private int _consecutiveFailures;
    private DateTimeOffset? _nextRetryAt;
    public void MarkInvalid(DateTimeOffset now)
    {
        lock (_gate)
        {
            // Keeps the first failure time across repeated failures; only MarkValid clears it.
            _invalidSince ??= now;
            // The count is capped at 10, so the power of two below never grows unbounded.
            _consecutiveFailures = Math.Min(_consecutiveFailures + 1, 10);
            // Doubles from 30 s per failure and is capped at 5 minutes: 30, 60, 120, 240, then 300
            // s from the fifth failure on.
            var backoff = Math.Min(MaxBackoff.TotalSeconds,
                BaseBackoff.TotalSeconds * Math.Pow(2, _consecutiveFailures - 1));
            _nextRetryAt = now.AddSeconds(backoff);
        }
    }
    /// <summary>Bulut cevap verdi ve token artık geçerli; tüm backoff/uyarı sıfırlanır.</summary>
    public void MarkValid()
    {
        lock (_gate)
        {
            _invalidSince = null;
            _consecutiveFailures = 0;
            _nextRetryAt = null;
        }
    }
    /// <summary>Backoff penceresi içindeyken bulut denemesi atlanmalı (true döner).</summary>
    public bool ShouldBackOff(DateTimeOffset now)
    {
        lock (_gate)
            return _nextRetryAt is { } at && now < at;
    }
    public DateTimeOffset? InvalidSince { get { lock (_gate) return _invalidSince; } }
    public bool IsAuthInvalid => InvalidSince is not null;
    public DateTimeOffset? NextRetryAt { get { lock (_gate) return _nextRetryAt; } }
    public int ConsecutiveFailures { get { lock (_gate) return _consecutiveFailures; } }
    /// <summary>
    /// The warning stays until MarkValid, even after the backoff window has passed.
    /// </summary>
    public string? CurrentWarning { get { lock (_gate) return _invalidSince is null ? null : WarningMessage; } }
}
