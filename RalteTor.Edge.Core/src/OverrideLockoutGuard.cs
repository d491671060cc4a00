/*
 * Counts failed override attempts under a lock and blocks further attempts for 30 seconds once
 * five have piled up; callers check EnsureNotLockedOut before trying, then report the outcome.
 */
namespace RalteTor.Edge.Core;

// Art arda 5 hatalı denemede 30 sn kilit. Bellek içi (yeniden başlatma sıfırlar).
public sealed class OverrideLockoutGuard
{
    private const int MaxFails = 5;
    private static readonly TimeSpan LockoutFor = TimeSpan.FromSeconds(30);
    private readonly object gate = new();
    private int fails;
    /// <summary>
    /// MinValue means no lockout has been set.
    /// </summary>
    private DateTimeOffset lockedUntil = DateTimeOffset.MinValue;

    public void EnsureNotLockedOut()
    {
        lock (gate)
        {
            if (DateTimeOffset.UtcNow < lockedUntil)
                throw new InvalidOperationException("Çok fazla hatalı deneme — kısa süre bekleyin");
        }
    }

    /// <summary>
    /// Only the failure count is cleared; an active lockout stays in place.
    /// </summary>
    public void ResetFails()
    {
        lock (gate) fails = 0;
    }

    public void RegisterFail()
    {
        lock (gate)
        {
            // The counter restarts at zero when a lockout begins, so five fresh failures are
            // needed to trigger the next one; failures reported during a lockout are still
            // counted.
            if (++fails >= MaxFails)
            {
                lockedUntil = DateTimeOffset.UtcNow + LockoutFor;
                fails = 0;
            }
        }
    }

    public void ResetForTests()
    {
        lock (gate)
        {
            fails = 0;
            lockedUntil = DateTimeOffset.MinValue;
        }
    }
}
