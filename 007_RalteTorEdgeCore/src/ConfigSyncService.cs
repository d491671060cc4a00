using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using RalteTor.Edge.Sync;

namespace RalteTor.Edge.Core;

public sealed partial class ConfigSyncService
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    private readonly EdgeDbContext _db;
    private readonly ICloudClient _cloud;
    private readonly RemoteSessionStore _remote;
    private readonly ReportOptions _reportOptions;

    /// <summary>Typed cloud client: the HttpClient comes through UseCloudHttpHandler.</summary>
    public ConfigSyncService(HttpClient http, EdgeDbContext db, RemoteSessionStore remote, ReportOptions reportOptions)
    {
        _cloud = new HttpCloudClient(http);
        _db = db;
        _remote = remote;
        _reportOptions = reportOptions;
    }

    public async Task<string?> GetMetaAsync(string key, CancellationToken ct) =>
        (await _db.Meta.FindAsync([key], ct))?.Value;

    public Task<LicenseStatusDto?> GetLicenseStatusAsync(CancellationToken ct) => ReadJsonAsync<LicenseStatusDto>(LicenseKey, ct);

    public Task<FeatureCatalogDto?> GetFeatureCatalogAsync(CancellationToken ct) => ReadJsonAsync<FeatureCatalogDto>(FeaturesKey, ct);

    public async Task<bool> IsWhiteLabelEnabledAsync(CancellationToken ct) =>
        string.Equals(await GetMetaAsync(CloudPairingService.WhiteLabelKey, ct), "true", StringComparison.OrdinalIgnoreCase);

    public async Task<BrandIdentity> GetBrandAsync(CancellationToken ct) =>
        BrandIdentity.Resolve(await IsWhiteLabelEnabledAsync(ct), await GetMetaAsync("cloud.tenantName", ct));

    public Task<ApprovalPolicyDto> GetApprovalPolicyAsync(CancellationToken ct) => ApprovalPolicyStore.ReadAsync(_db, ct);

    /// <summary>Refreshes the mirror of sessions opened on the web; a failure marks it offline.</summary>
    public async Task RefreshRemoteSessionsAsync(CancellationToken ct)
    {
        try
        {
            _remote.Set(await _cloud.GetActiveSessionsAsync(ct));
            _remote.MarkOk(DateTimeOffset.UtcNow);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            _remote.MarkFailed(DateTimeOffset.UtcNow, ex.Message);
        }
    }

    /// <summary>
    /// Pulls the cloud config (conditional on the stored ETag) and applies it to the local
    /// snapshot: customers, override credentials, licence, feature catalogue, approval policy and
    /// programs. Cloud errors propagate (the caller reports offline).
    /// </summary>
    public async Task<ConfigSyncResult> PullAsync(CancellationToken ct)
    {
        var etag = await GetMetaAsync(ETagKey, ct) ?? "";
        var pulled = await _cloud.PullConfigAsync(etag, ct);
        var now = DateTimeOffset.UtcNow;
        await SetMetaAsync(LastPullKey, now.ToString("O"), ct);
        if (pulled.NotModified)
        {
            await _db.SaveChangesAsync(ct);
            return new ConfigSyncResult(true, etag, 0, 0, 0, 0, 0, now);
        }

        var snap = pulled.Snapshot;
        foreach (var c in snap.Customers)
            await UpsertSnapshotCustomerAsync(_db, c, now, null, null, ct);
        foreach (var c in snap.OverrideCredentials)
        {
            var row = await _db.OverrideCredentials.FindAsync([c.Id], ct);
            if (row is null) _db.OverrideCredentials.Add(row = new SnapshotOverrideCredential { Id = c.Id });
            row.Name = c.Name; row.Role = c.Role; row.RoleSlug = c.RoleSlug; row.CanDiscount = c.CanDiscount;
            row.PinHash = c.PinHash; row.PinSalt = c.PinSalt;
            row.PermissionsJson = c.Permissions is null ? null : JsonSerializer.Serialize(c.Permissions);
            row.SyncedAt = now;
        }
        await SetMetaAsync(LicenseKey, snap.LicenseStatus is null ? "" : JsonSerializer.Serialize(snap.LicenseStatus, Web), ct);
        await SetMetaAsync(FeaturesKey, snap.FeatureCatalog is null ? "" : JsonSerializer.Serialize(snap.FeatureCatalog, Web), ct);
        await SetMetaAsync("policy.maxDiscountPercent", snap.MaxDiscountPercent.ToString(System.Globalization.CultureInfo.InvariantCulture), ct);
        if (snap.ApprovalPolicy is not null)
            await SetMetaAsync(ApprovalPolicyStore.MetaKey, ApprovalPolicyStore.Serialize(snap.ApprovalPolicy), ct);
        if (snap.SupportAttachments is not null)
            await SetMetaAsync(SupportAttachmentPolicyStore.MetaKey, SupportAttachmentPolicyStore.Serialize(snap.SupportAttachments), ct);
        await ApplyCatalogAsync(snap, now, ct);
        if (snap.Settings is not null) await ApplySettingsAsync(snap.Settings, ct);
        if (snap.Loyalty is not null) await ApplyLoyaltyAsync(snap.Loyalty, ProgramWriteSource.Pull, ct);
        if (snap.VisitDiscount is not null) await ApplyVisitDiscountAsync(snap.VisitDiscount, ProgramWriteSource.Pull, ct);
        await SetMetaAsync(ETagKey, snap.ETag, ct);
        await _db.SaveChangesAsync(ct);
        return new ConfigSyncResult(false, snap.ETag, snap.Tables.Count, snap.Tariffs.Count, snap.Products.Count,
            snap.Customers.Count, snap.Devices.Count, now);
    }

    public Task ApplyAcceptedLoyaltyProgramAsync(LoyaltyProgramDto program, CancellationToken ct) =>
        SaveAfter(ApplyLoyaltyAsync(program, ProgramWriteSource.Accepted, ct), ct);

    public Task ApplyCloudCurrentLoyaltyProgramAsync(LoyaltyProgramDto program, CancellationToken ct) =>
        SaveAfter(ApplyLoyaltyAsync(program, ProgramWriteSource.CloudCurrent, ct), ct);

    public Task ApplyAcceptedVisitDiscountProgramAsync(VisitDiscountProgramDto program, CancellationToken ct) =>
        SaveAfter(ApplyVisitDiscountAsync(program, ProgramWriteSource.Accepted, ct), ct);

    public Task ApplyCloudCurrentVisitDiscountProgramAsync(VisitDiscountProgramDto program, CancellationToken ct) =>
        SaveAfter(ApplyVisitDiscountAsync(program, ProgramWriteSource.CloudCurrent, ct), ct);

    private const string ETagKey = "config.etag";
    private const string LastPullKey = "config.lastPullAt";
    private const string LicenseKey = "config.licenseStatus";
    private const string FeaturesKey = "config.featureCatalog";

    private async Task SaveAfter(Task apply, CancellationToken ct)
    {
        await apply;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Every source writes the same way: the cloud owns the program.</summary>
    private Task ApplyLoyaltyAsync(LoyaltyProgramDto program, ProgramWriteSource source, CancellationToken ct) =>
        SetMetaAsync("policy.loyalty", JsonSerializer.Serialize(program, Web), ct);

    private async Task ApplyVisitDiscountAsync(VisitDiscountProgramDto program, ProgramWriteSource source, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        _db.VisitDiscountPrograms.RemoveRange(await _db.VisitDiscountPrograms.ToListAsync(ct));
        _db.VisitDiscountTiers.RemoveRange(await _db.VisitDiscountTiers.ToListAsync(ct));
        _db.VisitDiscountPrograms.Add(new SnapshotVisitDiscountProgram { Id = 1, IsActive = program.IsActive, HoldLastTier = program.HoldLastTier, SyncedAt = now });
        foreach (var t in program.Tiers)
            _db.VisitDiscountTiers.Add(new SnapshotVisitDiscountTier { Id = t.Id, VisitNumber = t.VisitNumber, DiscountPercent = t.DiscountPercent, SyncedAt = now });
        await SetMetaAsync("policy.visitDiscount.revision", program.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture), ct);
    }

    /// <summary>
    /// Upserts the cloud's tables, tariffs, products, their categories and devices by id. A row
    /// with a local edit still on its way to the cloud (an incomplete mutation) keeps the local
    /// values; nothing is deleted here.
    /// </summary>
    private async Task ApplyCatalogAsync(ConfigSnapshotDto snap, DateTimeOffset now, CancellationToken ct)
    {
        var done = new[] { CatalogMutationState.Completed, CatalogMutationState.Cancelled };
        var busy = (await _db.CatalogMutations.Where(m => !done.Contains(m.State)).Select(m => m.EntityPublicId).ToListAsync(ct))
            .Concat(await _db.TariffMutations.Where(m => m.State != TariffMutationState.Synced && m.State != TariffMutationState.Cancelled && m.State != TariffMutationState.Superseded)
                .Select(m => m.TariffPublicId).ToListAsync(ct))
            .ToHashSet(StringComparer.Ordinal);
        bool Busy(string? publicId) => publicId is not null && busy.Contains(publicId);

        foreach (var c in snap.TableCategories ?? [])
        {
            var row = await _db.TableCategories.FindAsync([c.Id], ct) ?? _db.TableCategories.Add(new SnapshotTableCategory { Id = c.Id }).Entity;
            (row.Name, row.SortOrder, row.DefaultTariffId, row.SyncedAt) = (c.Name, c.SortOrder, c.DefaultTariffId, now);
        }
        foreach (var t in snap.Tables.Where(t => !Busy(t.PublicId)))
        {
            var row = await _db.Tables.FindAsync([t.Id], ct) ?? _db.Tables.Add(new SnapshotTable { Id = t.Id }).Entity;
            (row.Name, row.Status, row.CategoryId, row.Zone, row.Type, row.CategorySort, row.CategoryName) = (t.Name, t.Status, t.CategoryId, t.Zone, t.Type, t.CategorySort, t.CategoryName);
            (row.DefaultTariffId, row.Icon, row.PublicId, row.Revision, row.IsActive) = (t.DefaultTariffId, t.Icon, t.PublicId, t.Revision, t.IsActive);
            (row.OwnDefaultTariffId, row.DefaultTariffPublicId, row.TypeLabel, row.SyncedAt) = (t.OwnDefaultTariffId, t.DefaultTariffPublicId, t.TypeLabel, now);
            row.LastSyncedJson = TableCloudState.BuildJson(CatalogLocalState.Describe(row));
        }
        foreach (var t in snap.Tariffs.Where(t => !Busy(t.PublicId)))
        {
            var row = await _db.Tariffs.FindAsync([t.Id], ct) ?? _db.Tariffs.Add(new SnapshotTariff { Id = t.Id }).Entity;
            (row.Name, row.HourlyRate, row.Type, row.OpeningFee, row.MinimumMinutes, row.IncrementMinutes) = (t.Name, t.HourlyRate, t.Type, t.OpeningFee, t.MinimumMinutes, t.IncrementMinutes);
            (row.IncrementPrice, row.MinCharge, row.RoundingStep, row.RoundingType, row.IsActive) = (t.IncrementPrice, t.MinCharge, t.RoundingStep, t.RoundingType, t.IsActive);
            (row.DurationMinutes, row.MinDurationMinutes, row.CloudUpdatedAt, row.PublicId, row.Revision, row.SyncedAt) = (t.DurationMinutes, t.MinDurationMinutes, t.UpdatedAt, t.PublicId, t.Revision, now);
            row.CategoryIdsJson = t.CategoryIds is null ? null : JsonSerializer.Serialize(t.CategoryIds);
        }
        foreach (var c in (snap.ProductCategories ?? []).Where(c => !Busy(c.PublicId)))
        {
            var row = await _db.ProductCategories.FindAsync([c.Id], ct) ?? _db.ProductCategories.Add(new SnapshotProductCategory { Id = c.Id, IsActive = true }).Entity;
            (row.Name, row.SortOrder, row.PublicId, row.Revision, row.SyncedAt) = (c.Name, c.SortOrder, c.PublicId, c.Revision, now);
            row.LastSyncedJson = ProductCategoryCloudState.BuildJson(CatalogLocalState.Describe(row));
        }
        foreach (var p in snap.Products.Where(p => !Busy(p.PublicId)))
        {
            var row = await _db.Products.FindAsync([p.Id], ct) ?? _db.Products.Add(new SnapshotProduct { Id = p.Id }).Entity;
            var state = CatalogLocalState.Describe(p, row);
            (row.Name, row.Price, row.CategoryId, row.Stock, row.TracksStock, row.MinStock, row.IsActive) = (p.Name, p.Price, p.CategoryId, p.Stock, p.TracksStock, p.MinStock, p.IsActive);
            (row.PrepStation, row.Barcode, row.PublicId, row.Revision, row.CategoryPublicId) = (p.PrepStation, p.Barcode, state.PublicId, p.Revision, state.CategoryPublicId);
            (row.Cost, row.TaxRate, row.Description, row.Unit, row.IsIngredient, row.SortOrder, row.SyncedAt) = (state.Cost, state.TaxRate, state.Description, state.Unit ?? "", state.IsIngredient, state.SortOrder, now);
        }
        foreach (var d in snap.Devices)
        {
            var row = await _db.Devices.FindAsync([d.Id], ct) ?? _db.Devices.Add(new SnapshotDevice { Id = d.Id }).Entity;
            (row.DeviceNo, row.Name, row.Type, row.Status, row.SyncedAt) = (d.DeviceNo, d.Name ?? "", d.Type, d.Status, now);
        }
    }

    /// <summary>
    /// Writes the cloud's business settings to the local keys SettingsService reads. A local edit
    /// still waiting in the outbox keeps its values until the cloud has it.
    /// </summary>
    private async Task ApplySettingsAsync(SettingsDto s, CancellationToken ct)
    {
        if (await _db.Outbox.AnyAsync(o => o.SyncedAt == null && o.EventType == "settings.updated", ct)) return;
        var values = new (string Key, object? Value)[]
        {
            ("settings.revision", s.Revision), ("settings.lowStockThreshold", s.LowStockThreshold),
            ("settings.sessionStartToleranceMinutes", s.SessionStartToleranceMinutes),
            ("settings.sessionExpiryToleranceMinutes", s.SessionExpiryToleranceMinutes),
            ("settings.autoCloseExpiredSessions", s.AutoCloseExpiredSessions), ("settings.receiptFooterMessage", s.ReceiptFooterMessage),
            ("settings.autoPrintReceipt", s.AutoPrintReceipt), ("settings.kitchenEnabled", s.KitchenEnabled), ("settings.barEnabled", s.BarEnabled),
            ("settings.kitchenRouteCashierOrders", s.KitchenRouteCashierOrders), ("settings.highestMinCharge", s.HighestMinCharge),
            ("settings.minChargePerTariffPeriod", s.MinChargePerTariffPeriod),
            ("settings.loyaltyVerificationRequired", s.LoyaltyVerificationRequired), ("settings.visitMinMinutes", s.VisitMinMinutes),
            ("settings.visitMinAmount", s.VisitMinAmount), ("settings.loyaltyPolicyVersion", s.LoyaltyPolicyVersion),
            ("settings.qrTableOpenMode", s.QrTableOpenMode), ("settings.qrWaiterCallEnabled", s.QrWaiterCallEnabled),
            ("settings.qrWaiterCallLabel", s.QrWaiterCallLabel), ("settings.qrCheckRequestEnabled", s.QrCheckRequestEnabled),
            ("settings.customerAppShowHistory", s.CustomerAppShowHistory),
            ("settings.customerSignupRequiresApproval", s.CustomerSignupRequiresApproval),
            (CloudPairingService.WhiteLabelKey, s.WhiteLabel), ("cloud.tenantName", s.TenantName),
            ("settings.businessAddress", s.BusinessAddress), ("settings.businessPhone", s.BusinessPhone),
            ("settings.receiptLogo", s.ReceiptLogo), ("settings.receiptLogoOmitted", s.ReceiptLogoOmitted),
            ("settings.modules", s.Modules is { ValueKind: JsonValueKind.Object } m ? m.GetRawText() : null),
            (SettingsKeys.BusinessDayStartHourMetaKey, s.BusinessDayStartHour), (SettingsKeys.TimezoneMetaKey, s.Timezone),
        };
        // Reports, visit discounts and the UI's business day read the cut-over hour and zone from here.
        if (s.BusinessDayStartHour is { } hour) _reportOptions.DayCutoverHour = hour;
        _reportOptions.TrySetTimeZone(s.Timezone);
        foreach (var (key, value) in values)
        {
            if (value is null) continue;
            await SetMetaAsync(key, value switch
            {
                bool b => b ? "true" : "false",
                IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
                _ => value.ToString()!,
            }, ct);
        }
    }

    private async Task<T?> ReadJsonAsync<T>(string key, CancellationToken ct) where T : class
    {
        var raw = await GetMetaAsync(key, ct);
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try { return JsonSerializer.Deserialize<T>(raw, Web); }
        catch (JsonException) { return null; }
    }

    private async Task SetMetaAsync(string key, string value, CancellationToken ct)
    {
        var m = await _db.Meta.FindAsync([key], ct);
        if (m is null) _db.Meta.Add(new EdgeMeta { Key = key, Value = value });
        else m.Value = value;
    }

    // Aplica o cliente vindo do Cloud no snapshot local, sem sobrescrever edições locais
    // de perfil nem saldo/pontos ainda pendentes no outbox.
    internal static async Task<SnapshotCustomer> UpsertSnapshotCustomerAsync(
        EdgeDbContext db, CustomerDto c, DateTimeOffset now,
        IReadOnlySet<string>? pendingProfileEditUuids, bool? hasUnsyncedMoneyEvents, CancellationToken ct)
    {
        // Outbox keys are "uuid:suffix"; only the part before the first colon is matched against
        // LocalUuid. Callers syncing many customers pass the set in to avoid one query each.
        IReadOnlySet<string> pendingProfileEdits = pendingProfileEditUuids ?? (await db.Outbox
                .Where(o => o.SyncedAt == null && o.EventType == "customer.updated")
                .Select(o => o.IdempotencyKey)
                .ToListAsync(ct))
            .Select(key => key.Split(':', 2)[0])
            .ToHashSet(StringComparer.Ordinal);

        // Any unsynced balance or points event blocks Cloud money values for every customer, not
        // only this one.
        var hasMoneyPending = hasUnsyncedMoneyEvents ?? await db.Outbox.AnyAsync(
            o => o.SyncedAt == null
                 && (o.EventType.StartsWith("customer.balance.") || o.EventType.StartsWith("customer.points.")), ct);

        // FindAsync checks tracked entities first, so a customer added earlier in the same unit of
        // work is found here rather than inserted twice.
        var entity = await db.Customers.FindAsync(new object[] { c.Id }, ct);
        var isNew = entity == null;
        if (entity == null)
        {
            entity = new SnapshotCustomer { Id = c.Id };
            db.Customers.Add(entity);
        }
        else
        {
            // An entity found but still in Added state was created in this batch and has no
            // uploaded history, so it is treated as new.
            isNew = db.Entry(entity).State == EntityState.Added;
        }

        // Edição de perfil local ainda não enviada: preserva os dados locais.
        var hasPendingEdit = !isNew && entity.LocalUuid is { } uuid && pendingProfileEdits.Contains(uuid);
        if (!hasPendingEdit)
        {
            entity.Name = c.Name;
            // Null or blank Cloud fields keep the local value instead of clearing it; Name is
            // always overwritten.
            if (c.BirthDate.HasValue)
                entity.BirthDate = c.BirthDate;
            if (!string.IsNullOrWhiteSpace(c.Phone))
                entity.Phone = c.Phone.Trim();
            if (!string.IsNullOrWhiteSpace(c.Email))
                entity.Email = c.Email.Trim();
            if (!string.IsNullOrWhiteSpace(c.Notes))
                entity.Notes = c.Notes;
        }

        // Portal code, QR hash and tier are Cloud-owned and applied even over pending local edits.
        entity.PortalCode = c.PortalCode;
        entity.QrTokenHash = c.QrTokenHash;
        entity.LoyaltyTierName = string.IsNullOrWhiteSpace(c.LoyaltyTierName) ? null : c.LoyaltyTierName.Trim();

        // Saldo/pontos só vêm do Cloud quando não há movimentação local pendente.
        if (isNew || !hasMoneyPending)
        {
            entity.Balance = c.Balance;
            entity.LoyaltyPoints = c.LoyaltyPoints;
            entity.BonusMinutes = c.BonusMinutes;
        }

        entity.SyncedAt = now;
        return entity;
    }

    private enum ProgramWriteSource
    {
        Pull = 0,
        Accepted = 1,
        CloudCurrent = 2,
    }
}

public sealed record CouponValidation(bool Valid, decimal Discount, string Message, string? Code = null, string? Name = null);
