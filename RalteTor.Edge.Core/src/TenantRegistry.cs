using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;

namespace RalteTor.Edge.Core;

/// <summary>Tenant/site → shared secret.</summary>
public interface IAgentSecretProvider
{
    string? GetSecret(long tenantId, long siteId);
}

/// <summary>
/// Replay protection. Each nonce must be unique inside the freshness window;
/// older entries are evicted to bound memory.
/// </summary>
public interface INonceStore
{
    /// <summary>Returns false when the nonce was already seen (replay).</summary>
    bool TryRegister(string nonce, DateTimeOffset now);
}

public sealed class InMemoryNonceStore : INonceStore
{
    private static readonly TimeSpan Retain = TimeSpan.FromMinutes(10);
    private readonly ConcurrentDictionary<string, DateTimeOffset> _seen = new();

    public bool TryRegister(string nonce, DateTimeOffset now)
    {
        // A blank nonce is treated as a replay and rejected, so it never enters the store.
        if (string.IsNullOrWhiteSpace(nonce)) return false;
        // Expired entries are pruned on every call, so memory stays bounded by the nonces seen in
        // the last ten minutes.
        foreach (var kv in _seen)
        {
            if (now - kv.Value > Retain) _seen.TryRemove(kv.Key, out _);
        }
        // TryAdd is atomic, so of two concurrent requests with the same nonce only one is
        // accepted.
        return _seen.TryAdd(nonce, now);
    }
}

/// <summary>Reads a single shared secret from configuration.</summary>
public sealed class ConfigAgentSecretProvider(IConfiguration cfg) : IAgentSecretProvider
{
    /// <summary>
    /// The tenant and site are ignored; every pair gets the same configured secret, or null when
    /// the setting is blank.
    /// </summary>
    public string? GetSecret(long tenantId, long siteId)
    {
        var s = cfg["Agent:Secret"];
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }
}
