/*
 * Mirrors the cloud's configuration into the local EF Core snapshot and reads parts of it back.
 * PullAsync asks the cloud for config conditional on the stored ETag, then stages upserts for
 * customers, credentials, catalogue rows, settings and programs. Most scalar values live in the
 * Meta key/value table through SetMetaAsync. SetMetaAsync only stages changes, so every public
 * writer ends with one SaveChangesAsync. A row that has a local edit still pending (catalogue or
 * tariff mutations, unsynced outbox events) keeps its local values instead of taking the cloud's.
 * RefreshRemoteSessionsAsync separately feeds the in-memory RemoteSessionStore and records whether
 * the cloud answered.
 */
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using RalteTor.Edge.Sync;

namespace RalteTor.Edge.Core;

public sealed partial class ConfigSyncService
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; only the licence, feature
    /// catalogue and loyalty JSON use them, while permissions, checkout, consoles and category ids
    /// are serialized with default options, so those stored shapes differ.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    private readonly EdgeDbContext _db;
    private readonly ICloudClient _cloud;
    /// <summary>
    /// Shared session mirror; this class only writes to it, replacing its contents and recording
    /// success or failure times.
    /// </summary>
    private readonly RemoteSessionStore _remote;
    /// <summary>
    /// Mutated in place by ApplySettingsAsync, so every holder of this instance sees a new cut-over
    /// hour or time zone without a restart.
    /// </summary>
    private readonly ReportOptions _reportOptions;

    /// <summary>Typed cloud client: the HttpClient comes through UseCloudHttpHandler.</summary>
    public ConfigSyncService(HttpClient http, EdgeDbContext db, RemoteSessionStore remote, ReportOptions reportOptions)
    {
        _cloud = new HttpCloudClient(http);
        _db = db;
        _remote = remote;
        _reportOptions = reportOptions;
    }

    /// <summary>
    /// FindAsync looks at tracked entities first, so a value staged by SetMetaAsync but not yet
    /// saved is already returned here; a missing key yields null.
    /// </summary>
    public async Task<string?> GetMetaAsync(string key, CancellationToken ct) =>
        (await _db.Meta.FindAsync([key], ct))?.Value;

    /// <summary>
    /// Yields null when the key is missing, blank (PullAsync writes "" when the snapshot has no
    /// licence) or not valid JSON.
    /// </summary>
    public Task<LicenseStatusDto?> GetLicenseStatusAsync(CancellationToken ct) => ReadJsonAsync<LicenseStatusDto>(LicenseKey, ct);

    public Task<FeatureCatalogDto?> GetFeatureCatalogAsync(CancellationToken ct) => ReadJsonAsync<FeatureCatalogDto>(FeaturesKey, ct);

    /// <summary>
    /// Only a stored "true" in any letter case counts; a missing row or any other text means false,
    /// and ApplySettingsAsync writes exactly "true" or "false".
    /// </summary>
    public async Task<bool> IsWhiteLabelEnabledAsync(CancellationToken ct) =>
        string.Equals(await GetMetaAsync(CloudPairingService.WhiteLabelKey, ct), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The white-label flag and the tenant name are two separate reads; the tenant name may be null
    /// when it was never synced.
    /// </summary>
    public async Task<BrandIdentity> GetBrandAsync(CancellationToken ct) =>
        BrandIdentity.Resolve(await IsWhiteLabelEnabledAsync(ct), await GetMetaAsync("cloud.tenantName", ct));

    public Task<ApprovalPolicyDto> GetApprovalPolicyAsync(CancellationToken ct) => ApprovalPolicyStore.ReadAsync(_db, ct);

    /// <summary>Refreshes the mirror of sessions opened on the web; a failure marks it offline.</summary>
    public async Task RefreshRemoteSessionsAsync(CancellationToken ct)
    {
        // Only the listed exception types are turned into an offline mark; any other exception
        // reaches the caller. TaskCanceledException includes cancellation through ct, so a
        // cancelled refresh is recorded as a failure rather than thrown.
        try
        {
            // The session list is replaced before MarkOk, so the success time is only recorded
            // once new data is in place.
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
        // With no ETag stored yet, an empty string is sent.
        var etag = await GetMetaAsync(ETagKey, ct) ?? "";
        var pulled = await _cloud.PullConfigAsync(etag, ct);
        var now = DateTimeOffset.UtcNow;
        // Staged before the not-modified check so that both branches record the pull time; the
        // round-trip "O" format keeps the offset and full precision.
        await SetMetaAsync(LastPullKey, now.ToString("O"), ct);
        if (pulled.NotModified)
        {
            // Only the last-pull timestamp is pending here; the result repeats the stored ETag
            // with zero counts.
            await _db.SaveChangesAsync(ct);
            return new ConfigSyncResult(true, etag, 0, 0, 0, 0, 0, now);
        }

        // Customers pass null for both pending flags, so UpsertSnapshotCustomerAsync runs its own
        // two outbox queries for every customer in the snapshot.
        var snap = pulled.Snapshot;
        foreach (var c in snap.Customers)
            await UpsertSnapshotCustomerAsync(_db, c, now, null, null, ct);
        foreach (var c in snap.OverrideCredentials)
        {
            // Credentials are upserted by id only; a credential missing from the snapshot stays in
            // the local table.
            var row = await _db.OverrideCredentials.FindAsync([c.Id], ct);
            if (row is null) _db.OverrideCredentials.Add(row = new SnapshotOverrideCredential { Id = c.Id });
            row.Name = c.Name; row.Role = c.Role; row.RoleSlug = c.RoleSlug; row.CanDiscount = c.CanDiscount;
            row.PinHash = c.PinHash; row.PinSalt = c.PinSalt;
            (row.RoleName, row.ApprovalPinHash, row.ApprovalPinSalt) = (c.RoleName, c.ApprovalPinHash, c.ApprovalPinSalt);
            row.PermissionsJson = c.Permissions is null ? null : JsonSerializer.Serialize(c.Permissions);
            row.SyncedAt = now;
        }
        // A missing licence or catalogue is stored as "", which ReadJsonAsync reads back as null,
        // so it clears the previous value instead of keeping it.
        await SetMetaAsync(LicenseKey, snap.LicenseStatus is null ? "" : JsonSerializer.Serialize(snap.LicenseStatus, Web), ct);
        await SetMetaAsync(FeaturesKey, snap.FeatureCatalog is null ? "" : JsonSerializer.Serialize(snap.FeatureCatalog, Web), ct);
        // Invariant culture keeps the decimal point stable, e.g. 12.5 is stored as "12.5" whatever
        // the machine's culture.
        await SetMetaAsync("policy.maxDiscountPercent", snap.MaxDiscountPercent.ToString(System.Globalization.CultureInfo.InvariantCulture), ct);
        await SetMetaAsync(SettingsKeys.AllowNegativeStockMetaKey, snap.AllowNegativeStock ? "true" : "false", ct);
        // Unlike licence and features, an absent checkout, consoles, approval or attachment
        // section leaves the previously stored value untouched.
        if (snap.Checkout is not null) await SetMetaAsync(SettingsKeys.CheckoutMetaKey, JsonSerializer.Serialize(snap.Checkout), ct);
        if (snap.Consoles is not null) await SetMetaAsync(SettingsKeys.ConsolesMetaKey, JsonSerializer.Serialize(snap.Consoles), ct);
        if (snap.ApprovalPolicy is not null)
            await SetMetaAsync(ApprovalPolicyStore.MetaKey, ApprovalPolicyStore.Serialize(snap.ApprovalPolicy), ct);
        if (snap.SupportAttachments is not null)
            await SetMetaAsync(SupportAttachmentPolicyStore.MetaKey, SupportAttachmentPolicyStore.Serialize(snap.SupportAttachments), ct);
        await ApplyCatalogAsync(snap, now, ct);
        if (snap.Settings is not null) await ApplySettingsAsync(snap.Settings, ct);
        if (snap.Loyalty is not null) await ApplyLoyaltyAsync(snap.Loyalty, ProgramWriteSource.Pull, ct);
        if (snap.VisitDiscount is not null) await ApplyVisitDiscountAsync(snap.VisitDiscount, ProgramWriteSource.Pull, ct);
        // The new ETag is staged last and saved in the same SaveChangesAsync as everything above,
        // so if any step throws, this call saves nothing and the next pull sends the old ETag.
        await SetMetaAsync(ETagKey, snap.ETag, ct);
        await _db.SaveChangesAsync(ct);
        // Counts are the snapshot list sizes, including tables, tariffs and products that were
        // skipped because a local edit was pending.
        return new ConfigSyncResult(false, snap.ETag, snap.Tables.Count, snap.Tariffs.Count, snap.Products.Count,
            snap.Customers.Count, snap.Devices.Count, now);
    }

    /// <summary>
    /// Source values only label the caller; all of these public wrappers stage the program and then
    /// save it at once.
    /// </summary>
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

    /// <summary>
    /// The apply task is already running when it is passed in; awaiting it first ensures the save
    /// sees its staged changes, and an exception from it skips the save.
    /// </summary>
    private async Task SaveAfter(Task apply, CancellationToken ct)
    {
        await apply;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Every source writes the same way: the cloud owns the program.</summary>
    private Task ApplyLoyaltyAsync(LoyaltyProgramDto program, ProgramWriteSource source, CancellationToken ct) =>
        SetMetaAsync("policy.loyalty", JsonSerializer.Serialize(program, Web), ct);

    /// <summary>
    /// Replaces the program wholesale: every existing program and tier row is removed, then a
    /// single program with Id 1 and exactly the cloud's tiers are added, so local tiers missing
    /// from the DTO disappear.
    /// </summary>
    private async Task ApplyVisitDiscountAsync(VisitDiscountProgramDto program, ProgramWriteSource source, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        _db.VisitDiscountPrograms.RemoveRange(await _db.VisitDiscountPrograms.ToListAsync(ct));
        _db.VisitDiscountTiers.RemoveRange(await _db.VisitDiscountTiers.ToListAsync(ct));
        _db.VisitDiscountPrograms.Add(new SnapshotVisitDiscountProgram { Id = 1, IsActive = program.IsActive, HoldLastTier = program.HoldLastTier, SyncedAt = now });
        foreach (var t in program.Tiers)
            _db.VisitDiscountTiers.Add(new SnapshotVisitDiscountTier { Id = t.Id, VisitNumber = t.VisitNumber, DiscountPercent = t.DiscountPercent, SyncedAt = now });
        // The revision is stored with invariant culture beside the rows so readers can tell which
        // program version is in place.
        await SetMetaAsync("policy.visitDiscount.revision", program.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture), ct);
    }

    /// <summary>
    /// Upserts the cloud's tables, tariffs, products, their categories, promotions, customer
    /// campaigns, coupons, games and devices by id. A row with a local edit still on its way to the
    /// cloud (an incomplete mutation) keeps the local values. A tariff's schedules and a product's
    /// recipe, when the snapshot carries them, become the cloud's rows; nothing else is deleted here.
    /// A device with an open rental keeps its local status.
    /// </summary>
    private async Task ApplyCatalogAsync(ConfigSnapshotDto snap, DateTimeOffset now, CancellationToken ct)
    {
        // Public ids with unfinished work: catalogue mutations not Completed or Cancelled, plus
        // tariff mutations not Synced, Cancelled or Superseded. Ordinal comparison means ids must
        // match case exactly.
        var done = new[] { CatalogMutationState.Completed, CatalogMutationState.Cancelled };
        var busy = (await _db.CatalogMutations.Where(m => !done.Contains(m.State)).Select(m => m.EntityPublicId).ToListAsync(ct))
            .Concat(await _db.TariffMutations.Where(m => m.State != TariffMutationState.Synced && m.State != TariffMutationState.Cancelled && m.State != TariffMutationState.Superseded)
                .Select(m => m.TariffPublicId).ToListAsync(ct))
            .ToHashSet(StringComparer.Ordinal);
        // A row with a null public id is never busy, so it is always overwritten by the cloud.
        bool Busy(string? publicId) => publicId is not null && busy.Contains(publicId);

        // Table categories, coupons and games are not checked against busy ids; their cloud values
        // always win. Each absent optional list is treated as empty.
        foreach (var c in snap.TableCategories ?? [])
        {
            var row = await _db.TableCategories.FindAsync([c.Id], ct) ?? _db.TableCategories.Add(new SnapshotTableCategory { Id = c.Id }).Entity;
            (row.Name, row.SortOrder, row.DefaultTariffId, row.SyncedAt) = (c.Name, c.SortOrder, c.DefaultTariffId, now);
        }
        // A busy table is skipped entirely, including its LastSyncedJson, so the pending local
        // edit still compares against the older baseline.
        foreach (var t in snap.Tables.Where(t => !Busy(t.PublicId)))
        {
            var row = await _db.Tables.FindAsync([t.Id], ct) ?? _db.Tables.Add(new SnapshotTable { Id = t.Id }).Entity;
            (row.Name, row.Status, row.CategoryId, row.Zone, row.Type, row.CategorySort, row.CategoryName) = (t.Name, t.Status, t.CategoryId, t.Zone, t.Type, t.CategorySort, t.CategoryName);
            (row.DefaultTariffId, row.Icon, row.PublicId, row.Revision, row.IsActive) = (t.DefaultTariffId, t.Icon, t.PublicId, t.Revision, t.IsActive);
            (row.OwnDefaultTariffId, row.DefaultTariffPublicId, row.TypeLabel, row.QrCode, row.SyncedAt) = (t.OwnDefaultTariffId, t.DefaultTariffPublicId, t.TypeLabel, t.QrCode, now);
            // Built after every field has been assigned, so the stored JSON describes the cloud
            // values just written and serves as the sync baseline for later local edits.
            row.LastSyncedJson = TableCloudState.BuildJson(CatalogLocalState.Describe(row));
        }
        foreach (var t in snap.Tariffs.Where(t => !Busy(t.PublicId)))
        {
            var row = await _db.Tariffs.FindAsync([t.Id], ct) ?? _db.Tariffs.Add(new SnapshotTariff { Id = t.Id }).Entity;
            (row.Name, row.HourlyRate, row.Type, row.OpeningFee, row.MinimumMinutes, row.IncrementMinutes) = (t.Name, t.HourlyRate, t.Type, t.OpeningFee, t.MinimumMinutes, t.IncrementMinutes);
            (row.IncrementPrice, row.MinCharge, row.RoundingStep, row.RoundingType, row.IsActive) = (t.IncrementPrice, t.MinCharge, t.RoundingStep, t.RoundingType, t.IsActive);
            (row.DurationMinutes, row.MinDurationMinutes, row.CloudUpdatedAt, row.PublicId, row.Revision, row.SyncedAt) = (t.DurationMinutes, t.MinDurationMinutes, t.UpdatedAt, t.PublicId, t.Revision, now);
            row.CategoryIdsJson = t.CategoryIds is null ? null : JsonSerializer.Serialize(t.CategoryIds);
            // When the snapshot carries no schedules, local schedules are left as they are;
            // continue is safe because schedules are the last step for a tariff.
            if (snap.TariffSchedules is null) continue;
            var plan = snap.TariffSchedules.Where(s => s.TariffId == t.Id).ToList();
            // Deletes this tariff's local schedules whose ids the cloud no longer lists. Example:
            // local ids 1, 2, 3 and plan 2, 3, 4 remove 1, update 2 and 3, and add 4.
            _db.TariffSchedules.RemoveRange((await _db.TariffSchedules.Where(s => s.TariffId == t.Id).ToListAsync(ct)).Where(r => plan.All(s => s.Id != r.Id)));
            foreach (var s in plan)
            {
                // Looked up by schedule id alone, so an existing schedule row is reassigned to
                // this tariff if the cloud moved it.
                var sr = await _db.TariffSchedules.FindAsync([s.Id], ct) ?? _db.TariffSchedules.Add(new SnapshotTariffSchedule { Id = s.Id }).Entity;
                (sr.TariffId, sr.DayOfWeek, sr.StartTime, sr.EndTime, sr.Price) = (t.Id, s.DayOfWeek, TariffCloudState.NormalizeTime(s.StartTime), TariffCloudState.NormalizeTime(s.EndTime), s.Price);
                (sr.OpeningFee, sr.MinCharge, sr.IsActive, sr.SyncedAt) = (s.OpeningFee, s.MinCharge, s.IsActive, now);
            }
        }
        foreach (var c in (snap.ProductCategories ?? []).Where(c => !Busy(c.PublicId)))
        {
            // A new category starts active; IsActive is not copied from the cloud for new or
            // existing rows.
            var row = await _db.ProductCategories.FindAsync([c.Id], ct) ?? _db.ProductCategories.Add(new SnapshotProductCategory { Id = c.Id, IsActive = true }).Entity;
            (row.Name, row.SortOrder, row.PublicId, row.Revision, row.SyncedAt) = (c.Name, c.SortOrder, c.PublicId, c.Revision, now);
            row.LastSyncedJson = ProductCategoryCloudState.BuildJson(CatalogLocalState.Describe(row));
        }
        foreach (var p in snap.Products.Where(p => !Busy(p.PublicId)))
        {
            var row = await _db.Products.FindAsync([p.Id], ct) ?? _db.Products.Add(new SnapshotProduct { Id = p.Id }).Entity;
            // Describe reads the cloud product together with the row before this loop overwrites
            // it. The public id, category public id, cost, tax rate, description, unit, ingredient
            // flag and sort order come from its result rather than from p, so this call must stay
            // ahead of the assignments.
            var state = CatalogLocalState.Describe(p, row);
            (row.Name, row.Price, row.CategoryId, row.Stock, row.TracksStock, row.MinStock, row.IsActive) = (p.Name, p.Price, p.CategoryId, p.Stock, p.TracksStock, p.MinStock, p.IsActive);
            (row.PrepStation, row.Barcode, row.PublicId, row.Revision, row.CategoryPublicId) = (p.PrepStation, p.Barcode, state.PublicId, p.Revision, state.CategoryPublicId);
            (row.Cost, row.TaxRate, row.Description, row.Unit, row.IsIngredient, row.SortOrder, row.SyncedAt) = (state.Cost, state.TaxRate, state.Description, state.Unit ?? "", state.IsIngredient, state.SortOrder, now);
            // Recipes follow the same rule as schedules: absent means untouched, present means the
            // cloud's item set for each product, keyed by recipe item id.
            if (snap.Recipes is null) continue;
            var recipe = snap.Recipes.Where(r => r.ProductId == p.Id).ToList();
            _db.RecipeItems.RemoveRange((await _db.RecipeItems.Where(r => r.ProductId == p.Id).ToListAsync(ct)).Where(r => recipe.All(x => x.Id != r.Id)));
            foreach (var r in recipe)
            {
                var rr = await _db.RecipeItems.FindAsync([r.Id], ct) ?? _db.RecipeItems.Add(new SnapshotRecipeItem { Id = r.Id }).Entity;
                (rr.ProductId, rr.ComponentProductId, rr.Quantity, rr.SyncedAt) = (p.Id, r.ComponentProductId, r.Quantity, now);
            }
        }
        // Usage counts come from the cloud too, so local redemptions not yet synced are
        // overwritten on non-busy promotions.
        foreach (var p in (snap.Promotions ?? []).Where(p => !Busy(p.PublicId)))
        {
            var row = await _db.Promotions.FindAsync([p.Id], ct) ?? _db.Promotions.Add(new SnapshotPromotion { Id = p.Id }).Entity;
            (row.Name, row.Type, row.Value, row.MaxDiscount, row.IsActive, row.StartsAt, row.EndsAt) = (p.Name, p.Type, p.Value, p.MaxDiscount, p.IsActive, p.StartsAt, p.EndsAt);
            (row.DaysOfWeekCsv, row.StartTime, row.EndTime, row.MinBasket, row.ApplicableCategoriesCsv, row.OfflineAllowed) = (p.DaysOfWeekCsv, p.StartTime, p.EndTime, p.MinBasket, p.ApplicableCategoriesCsv, p.OfflineAllowed);
            (row.UsageLimit, row.UsagePerCustomer, row.FirstTimeOnly, row.UsageCount, row.Priority) = (p.UsageLimit, p.UsagePerCustomer, p.FirstTimeOnly, p.UsageCount, p.Priority);
            (row.PublicId, row.Revision, row.SyncedAt) = (p.PublicId, p.Revision, now);
            row.LastSyncedJson = PromotionCloudState.BuildJson(PromotionEditorService.Describe(row));
        }
        foreach (var c in (snap.CustomerCampaigns ?? []).Where(c => !Busy(c.PublicId)))
        {
            var row = await _db.CustomerCampaigns.FindAsync([c.Id], ct) ?? _db.CustomerCampaigns.Add(new SnapshotCustomerCampaign { Id = c.Id }).Entity;
            (row.Name, row.Type, row.IsActive, row.DiscountPercent, row.DaysOfWeekCsv, row.StartTime, row.EndTime) = (c.Name, c.Type, c.IsActive, c.DiscountPercent, c.DaysOfWeekCsv, c.StartTime, c.EndTime);
            (row.StartsOn, row.EndsOn, row.StacksWithVisitDiscount, row.PublicId, row.Revision, row.SyncedAt) = (c.StartsOn, c.EndsOn, c.StacksWithVisitDiscount, c.PublicId, c.Revision, now);
            row.LastSyncedJson = CustomerCampaignCloudState.BuildJson(CustomerCampaignEditorService.Describe(row));
        }
        foreach (var c in snap.Coupons ?? [])
        {
            var row = await _db.Coupons.FindAsync([c.Id], ct) ?? _db.Coupons.Add(new SnapshotCoupon { Id = c.Id }).Entity;
            (row.Code, row.Name, row.Type, row.Value, row.MinAmount, row.MaxDiscount, row.IsActive, row.StartsAt, row.EndsAt) = (c.Code, c.Name, c.Type, c.Value, c.MinAmount, c.MaxDiscount, c.IsActive, c.StartsAt, c.EndsAt);
            (row.UsageLimit, row.UsageCount, row.ValidFromTime, row.ValidToTime, row.ApplicableDays) = (c.UsageLimit, c.UsageCount, c.ValidFromTime, c.ValidToTime, c.ApplicableDays);
            (row.FirstTimeOnly, row.UsagePerCustomer, row.SyncedAt) = (c.FirstTimeOnly, c.UsagePerCustomer, now);
        }
        foreach (var g in snap.Games ?? [])
        {
            var row = await _db.Games.FindAsync([g.Id], ct) ?? _db.Games.Add(new SnapshotGame { Id = g.Id }).Entity;
            (row.Name, row.Platform, row.BuyPrice, row.SellPrice, row.Barcode, row.IsActive, row.ImageUrl, row.SyncedAt) = (g.Name, g.Platform, g.BuyPrice, g.SellPrice, g.Barcode, g.IsActive, g.ImageUrl, now);
        }
        // Matches the exact status text "active"; the set lets the device loop keep the local
        // status of rented devices.
        var rented = (await _db.Rentals.Where(r => r.Status == "active").Select(r => r.DeviceId).ToListAsync(ct)).ToHashSet();
        foreach (var d in snap.Devices)
        {
            var row = await _db.Devices.FindAsync([d.Id], ct) ?? _db.Devices.Add(new SnapshotDevice { Id = d.Id }).Entity;
            (row.DeviceNo, row.Name, row.Type, row.Status, row.SyncedAt) = (d.DeviceNo, d.Name ?? "", d.Type, rented.Contains(d.Id) ? row.Status : d.Status, now);
        }
    }

    /// <summary>
    /// Writes the cloud's business settings to the local keys SettingsService reads. A local edit
    /// still waiting in the outbox keeps its values until the cloud has it.
    /// </summary>
    private async Task ApplySettingsAsync(SettingsDto s, CancellationToken ct)
    {
        // Any unsynced "settings.updated" event skips the whole method, including the report
        // options, white-label flag and tenant name.
        if (await _db.Outbox.AnyAsync(o => o.SyncedAt == null && o.EventType == "settings.updated", ct)) return;
        // Each key is paired with its cloud value; null entries are skipped below, so a null in
        // the DTO keeps the stored value rather than clearing it.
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
        // These in-memory changes happen before any meta row is saved, so they stay in effect even
        // if the later SaveChangesAsync fails.
        _reportOptions.TrySetTimeZone(s.Timezone);
        foreach (var (key, value) in values)
        {
            // Also skips modules when the DTO's value is not a JSON object, because it was mapped
            // to null above.
            if (value is null) continue;
            // Booleans become "true"/"false" to match IsWhiteLabelEnabledAsync; numbers format
            // with invariant culture, e.g. 2.5m gives "2.5"; anything else, such as strings, uses
            // ToString.
            await SetMetaAsync(key, value switch
            {
                bool b => b ? "true" : "false",
                IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
                _ => value.ToString()!,
            }, ct);
        }
    }

    /// <summary>
    /// Only JsonException is caught, so a malformed stored value reads as null instead of failing
    /// the caller.
    /// </summary>
    private async Task<T?> ReadJsonAsync<T>(string key, CancellationToken ct) where T : class
    {
        var raw = await GetMetaAsync(key, ct);
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try { return JsonSerializer.Deserialize<T>(raw, Web); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Upserts by key in the change tracker only; nothing is written until the caller's
    /// SaveChangesAsync.
    /// </summary>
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
        // Batch callers may pass a precomputed set to avoid this query. Otherwise the set holds
        // the text before the first ':' of each unsynced "customer.updated" idempotency key, e.g.
        // "abc:7" gives "abc", and a key with no colon is used whole.
        IReadOnlySet<string> pendingProfileEdits = pendingProfileEditUuids ?? (await db.Outbox
                .Where(o => o.SyncedAt == null && o.EventType == "customer.updated")
                .Select(o => o.IdempotencyKey)
                .ToListAsync(ct))
            .Select(key => key.Split(':', 2)[0])
            .ToHashSet(StringComparer.Ordinal);

        // A single flag for the whole outbox: any unsynced balance or points event, for any
        // customer, stops balance, points and bonus minutes from updating on every existing
        // customer.
        var hasMoneyPending = hasUnsyncedMoneyEvents ?? await db.Outbox.AnyAsync(
            o => o.SyncedAt == null
                 && (o.EventType.StartsWith("customer.balance.") || o.EventType.StartsWith("customer.points.")), ct);

        var entity = await db.Customers.FindAsync(new object[] { c.Id }, ct);
        var isNew = entity == null;
        if (entity == null)
        {
            entity = new SnapshotCustomer { Id = c.Id };
            db.Customers.Add(entity);
        }
        else
        {
            // A customer found in the Added state was added earlier in this same unsaved context,
            // for example when the snapshot repeats an id, so it still counts as new and takes the
            // cloud's profile and balance.
            isNew = db.Entry(entity).State == EntityState.Added;
        }

        // Edição de perfil local ainda não enviada: preserva os dados locais.
        var hasPendingEdit = !isNew && entity.LocalUuid is { } uuid && pendingProfileEdits.Contains(uuid);
        if (!hasPendingEdit)
        {
            // The name is always replaced, but blank cloud birth date, phone, email or notes never
            // clear a local value; phone and email are trimmed.
            entity.Name = c.Name;
            if (c.BirthDate.HasValue)
                entity.BirthDate = c.BirthDate;
            if (!string.IsNullOrWhiteSpace(c.Phone))
                entity.Phone = c.Phone.Trim();
            if (!string.IsNullOrWhiteSpace(c.Email))
                entity.Email = c.Email.Trim();
            if (!string.IsNullOrWhiteSpace(c.Notes))
                entity.Notes = c.Notes;
        }

        // Portal code, QR hash and tier are taken from the cloud even while a local profile edit
        // is pending; a blank tier becomes null.
        entity.PortalCode = c.PortalCode;
        entity.QrTokenHash = c.QrTokenHash;
        entity.LoyaltyTierName = string.IsNullOrWhiteSpace(c.LoyaltyTierName) ? null : c.LoyaltyTierName.Trim();

        // Saldo/pontos só vêm do Cloud quando não há movimentação local pendente.
        if (isNew || !hasMoneyPending)
        {
            // New customers always take the cloud's balance, points and bonus minutes, since they
            // have no local movements.
            entity.Balance = c.Balance;
            entity.LoyaltyPoints = c.LoyaltyPoints;
            entity.BonusMinutes = c.BonusMinutes;
        }

        entity.SyncedAt = now;
        return entity;
    }

    /// <summary>
    /// Marks which path is writing a program: a regular pull, an accepted program or the cloud's
    /// current program.
    /// </summary>
    private enum ProgramWriteSource
    {
        Pull = 0,
        Accepted = 1,
        CloudCurrent = 2,
    }
}

/// <summary>
/// Immutable validation result with a discount amount and message; Code and Name default to null.
/// </summary>
public sealed record CouponValidation(bool Valid, decimal Discount, string Message, string? Code = null, string? Name = null);
