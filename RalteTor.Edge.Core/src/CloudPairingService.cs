/*
 * Pairs this device with a cloud account and unpairs it, keeping the pairing state as key/value
 * rows in the local Meta table. PairAsync asks the cloud client for a token, stages the protected
 * token and the tenant, device and branch ids, and commits them in one save. It then refreshes the
 * in-memory token cache and the auth monitor, and tries a config pull. UnpairAsync refuses while
 * outbox rows are pending unless forced, then deletes the pairing keys locally even if the remote
 * call fails. SetMeta only stages changes, so callers must save afterwards.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using RalteTor.Edge.Sync;

namespace RalteTor.Edge.Core;

/// <summary>
/// RequiresForce is true only when unpairing was refused because of pending outbox rows, and
/// PendingCount reports how many there were.
/// </summary>
public sealed record CloudUnpairOutcome(bool Ok, string? Error, int PendingCount, bool RequiresForce);

public sealed class CloudPairingService
{
    private readonly EdgeDbContext _db;
    private readonly ICloudClient _cloud;
    private readonly IEdgeTokenStore _tokens;
    private readonly ConfigSyncService _config;
    private readonly CloudAuthMonitor? _authMonitor;

    public CloudPairingService(EdgeDbContext db, ICloudClient cloud, IEdgeTokenStore tokens, ConfigSyncService config, CloudAuthMonitor? authMonitor = null)
    {
        _db = db;
        _cloud = cloud;
        _tokens = tokens;
        _config = config;
        _authMonitor = authMonitor;
    }

    public const string TokenKey = "cloud.edgeToken";
    public const string BaseUrlKey = "cloud.baseUrl";
    public const string DeviceNameKey = "cloud.deviceName";
    public const string TenantIdKey = "cloud.tenantId";
    public const string DeviceIdKey = "cloud.deviceId";
    public const string BranchIdKey = "cloud.branchId";
    public const string WhiteLabelKey = "cloud.whiteLabel";

    public async Task<CloudPairOutcome> PairAsync(string baseUrl, string email, string deviceName, string password, CancellationToken ct)
    {
        // A blank base URL becomes an empty string: it is still passed to the cloud client but is
        // not stored, so any previously saved base URL stays in place.
        var url = string.IsNullOrWhiteSpace(baseUrl) ? "" : baseUrl.Trim();

        var result = await _cloud.PairWithAccountAsync(url, email, password, deviceName, ct);
        if (!result.Ok || string.IsNullOrWhiteSpace(result.EdgeToken))
            return new CloudPairOutcome(false, FriendlyError(result), null, null);

        // Only the protected token is persisted; the plain token goes to the in-memory cache only
        // after the save succeeds.
        await SetMeta(TokenKey, SecretProtector.Protect(result.EdgeToken)!, ct);
        if (!string.IsNullOrWhiteSpace(url)) await SetMeta(BaseUrlKey, url, ct);
        await SetMeta("cloud.tenantName", result.TenantName ?? "", ct);
        await SetMeta(DeviceNameKey, result.DeviceName ?? deviceName, ct);
        await SetMeta(TenantIdKey, result.TenantId.ToString(), ct);
        await SetMeta(DeviceIdKey, result.DeviceId.ToString(), ct);
        await SetMeta(BranchIdKey, result.BranchId.ToString(), ct);
        // A single SaveChangesAsync commits every Meta row staged above together.
        await _db.SaveChangesAsync(ct);
        _tokens.SetCache(result.EdgeToken);
        _authMonitor?.MarkValid();

        // A failed config pull does not fail pairing, because the outcome has already been saved.
        try { await _config.PullAsync(ct); } catch { /* reprise par le cycle de sync */ }
        return new CloudPairOutcome(true, null, result.TenantName, result.DeviceName ?? deviceName);
    }

    /// <summary>
    /// Délie le poste du compte cloud. Si des événements sont encore en attente de
    /// synchronisation, exige <paramref name="force"/> (sinon elles seraient perdues).
    /// </summary>
    public async Task<CloudUnpairOutcome> UnpairAsync(bool force, CancellationToken ct)
    {
        // Pending means neither synced nor skipped; for example, three such rows with force false
        // return Ok false, PendingCount 3 and RequiresForce true.
        var pending = await _db.Outbox.CountAsync(o => o.SyncedAt == null && o.SkippedAt == null, ct);
        if (pending > 0 && !force)
            return new CloudUnpairOutcome(false, "Senkronlanmamış kayıt var.", pending, true);

        try { await _cloud.UnpairAsync(ct); } catch { /* best-effort : on délie quand même localement */ }

        // Business address, phone and receipt-logo settings are removed together with the pairing
        // keys.
        var pairingKeys = new[] { TokenKey, BaseUrlKey, "cloud.tenantName", DeviceNameKey, TenantIdKey, DeviceIdKey, BranchIdKey, WhiteLabelKey, "settings.businessAddress", "settings.businessPhone", "settings.receiptLogo", "settings.receiptLogoOmitted" };
        var entries = await _db.Meta.Where(m => pairingKeys.Contains(m.Key)).ToListAsync(ct);
        _db.Meta.RemoveRange(entries);
        await _db.SaveChangesAsync(ct);
        _tokens.SetCache(null);
        _authMonitor?.MarkValid();

        return new CloudUnpairOutcome(true, null, pending, false);
    }

    /// <summary>
    /// Status 0 is treated as unreachable, any status of 500 or above as a server error, and codes
    /// not listed get the generic message.
    /// </summary>
    private static string FriendlyError(AccountPairResult r) => r.StatusCode switch
    {
        401 or 422 => "E-posta veya şifre hatalı.",
        403 => "Bu hesabın cihaz eşleştirme yetkisi yok (işletme sahibi/yönetici gerekir).",
        429 => "Çok fazla deneme — kısa süre bekleyip tekrar deneyin.",
        0 => "Buluta ulaşılamadı (internet yok veya adres hatalı).",
        >= 500 => "Bulut sunucu hatası — birazdan tekrar deneyin.",
        _ => "Eşleştirme başarısız oldu.",
    };

    private async Task SetMeta(string key, string value, CancellationToken ct)
    {
        // FindAsync checks tracked entities first, so setting the same key twice before saving
        // updates one row instead of adding a duplicate.
        var m = await _db.Meta.FindAsync(new object[] { key }, ct);
        if (m is null) _db.Meta.Add(new EdgeMeta { Key = key, Value = value });
        else m.Value = value;
    }
}
