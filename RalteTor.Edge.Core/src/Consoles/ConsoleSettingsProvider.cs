using System.Text.Json;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core.Consoles;

/// <summary>
/// Konsol izleme ayarını kaynağıyla çözümler: <c>policy.consoles</c> meta
/// anahtarı. Anahtar hiç yokken <see cref="CurrentAsync"/>
/// <see cref="ConsoleDiscoveryFallback"/>'in verdiği varsayılanı döndürür.
/// Bozuk JSON keşfi kapalı kabul eder.
/// <see cref="AutomationAsync"/> ise (a) otomatik oturum açma için master
/// anahtarı ve (b) uyandırma için ayrı wake kapısını döndürür; bozuk ya da
/// eksik politika → kapalı.
/// </summary>
public sealed class ConsoleSettingsProvider
{
    private readonly EdgeDbContext _db;
    private readonly ConsoleDiscoveryFallback _fallback;
    private readonly ILogger<ConsoleSettingsProvider> _logger;

    public ConsoleSettingsProvider(
        EdgeDbContext db,
        ConsoleDiscoveryFallback fallback,
        ILogger<ConsoleSettingsProvider> logger)
    {
        _db = db;
        _fallback = fallback;
        _logger = logger;
    }

    /// <summary>
    /// Otomasyonun iki ayrı kapısı. Master: otomatik oturum açma.
    /// Wake: uyandırma (ikincil kapı). Master kapalıysa her ikisi de kapalıdır.
    /// </summary>
    public sealed record Automation(bool Master, bool Wake)
    {
        /// <summary>
        /// Single shared instance for every closed path; records compare by value, so callers may
        /// test against it with ==.
        /// </summary>
        public static Automation Off { get; } = new(Master: false, Wake: false);
    }

    /// <summary>
    /// Wake is only read once the master gate is open, so Wake is never true while Master is false.
    /// </summary>
    public async Task<Automation> AutomationAsync(CancellationToken ct = default)
    {
        ConsolePolicyDto? policy = await ReadPolicyAsync(ct);
        // A missing, blank or unparseable policy comes back as null here and is treated like an
        // explicit off, unlike CurrentAsync, which uses the fallback for a missing key.
        if (policy is null || !policy.Enabled || !policy.AutomationEnabled)
            return Automation.Off;
        return new Automation(Master: true, Wake: policy.WakeEnabled);
    }

    /// <summary>
    /// Meta'daki ham politika (JSON); yoksa ya da okunamıyorsa (bozuk)
    /// <c>null</c>.
    /// </summary>
    private async Task<ConsolePolicyDto?> ReadPolicyAsync(CancellationToken ct)
    {
        EdgeMeta? meta = await _db.Meta.FindAsync(new object[] { "policy.consoles" }, ct);
        if (meta is null || string.IsNullOrWhiteSpace(meta.Value))
            return null;

        try
        {
            // A JSON literal null deserializes to null without throwing, and the caller treats it
            // the same as a parse failure.
            return JsonSerializer.Deserialize<ConsolePolicyDto>(meta.Value);
        }
        catch (JsonException)
        {
            // No logging on this path; CurrentAsync reads the same key and logs the parse failure
            // there.
            return null;
        }
    }

    public async Task<ConsoleDiscoveryOptions> CurrentAsync(CancellationToken ct = default)
    {
        // Same key and emptiness test as ReadPolicyAsync, but here a missing key returns the
        // injected fallback rather than off.
        EdgeMeta? meta = await _db.Meta.FindAsync(new object[] { "policy.consoles" }, ct);
        if (meta is null || string.IsNullOrWhiteSpace(meta.Value))
            return _fallback.Options;

        try
        {
            var policy = JsonSerializer.Deserialize<ConsolePolicyDto>(meta.Value);
            // A literal JSON null gets Disabled, not the fallback: the key exists, so the fallback
            // does not apply.
            return policy is null
                ? ConsoleDiscoveryOptions.Disabled
                : ConsoleDiscoveryOptions.From(
                    policy.Enabled,
                    policy.IntervalSeconds,
                    policy.ProbeTimeoutSeconds,
                    policy.FreshnessMinutes,
                    policy.WakeConfirmSeconds);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Konsol politikası çözümlenemedi, keşif kapalı kabul edildi.");
            return ConsoleDiscoveryOptions.Disabled;
        }
    }
}
