namespace RalteTor.Edge.Core;

/// <summary>
/// Per-operation client-supplied mutation identity. A retry reuses the same id, so the
/// operation stays ensure-style.
/// Normalize trims a supplied value and keeps it as the operation's identity; only an absent
/// (null/whitespace) value gets a freshly minted GUID. Values longer than 64 characters are rejected.
/// </summary>
public static class MutationId
{
    public static string Normalize(string? value)
    {
        // Only a missing value gets a new 32-character GUID; a supplied one is kept after
        // trimming, so retries map to the same identity.
        var normalized = string.IsNullOrWhiteSpace(value) ? Guid.NewGuid().ToString("N") : value.Trim();
        // The limit applies after trimming, so surrounding spaces do not count toward 64.
        if (normalized.Length > 64)
        {
            throw new InvalidOperationException("mutationId en fazla 64 karakter olabilir.");
        }
        return normalized;
    }

    const int LockStripeCount = 256;

    // Fixed set of striped semaphores; a scope + mutation id hashes onto one stripe.
    private static readonly SemaphoreSlim[] LockStripes = Enumerable.Range(0, LockStripeCount)
        .Select(_ => new SemaphoreSlim(1, 1))
        .ToArray();

    /// <summary>
    /// Acquire the per-mutation critical section without blocking a thread-pool thread.
    /// Disposing the returned lease releases the stripe exactly once.
    /// </summary>
    public static async Task<IDisposable> AcquireAsync(string scope, string normalizedMutationId, CancellationToken ct)
    {
        var key = scope + ":" + normalizedMutationId;
        // The hash is cast to uint before the modulo so negative hashes still land in 0..255;
        // different keys can share a stripe and then wait on each other.
        var stripe = LockStripes[(int)((uint)StringComparer.Ordinal.GetHashCode(key) % LockStripeCount)];
        await stripe.WaitAsync(ct);
        return new MutationLease(stripe);
    }

    private sealed class MutationLease : IDisposable
    {
        private SemaphoreSlim? _semaphore;

        public MutationLease(SemaphoreSlim semaphore) => _semaphore = semaphore;
        /// <summary>
        /// Interlocked.Exchange clears the field before Release, so a second Dispose releases
        /// nothing.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _semaphore, null)?.Release();
    }
}
