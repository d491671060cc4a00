/*
 * Reads and writes the cash box's settings, which are stored as key/value rows in the Meta table
 * of EdgeDbContext. The instance methods load a tracked dictionary of meta values. ApplyAsync
 * checks an edit set with Coerce, merges the checkout and console JSON policies, drops unchanged
 * values with IsUnchanged, writes the rest through SetMeta, and enqueues one settings.updated
 * outbox event before a single SaveChangesAsync. ApplyAcceptedLoyaltyPolicyAsync writes loyalty
 * values and the revision straight into meta and enqueues no event. The static readers fetch one
 * row each and turn absent or unparseable text into fixed fallbacks.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

public sealed class SettingsService
{
    /// <summary>
    /// One context is shared by every instance method, so rows loaded by ReadMetaAsync stay tracked
    /// and SetMeta's changes are committed by the next SaveChangesAsync on it.
    /// </summary>
    private readonly EdgeDbContext db;

    public SettingsService(EdgeDbContext db) => this.db = db;

    /// <summary>
    /// True when any key in the set maps to the given meta row. It lets ApplyAsync rewrite a JSON
    /// policy row once, however many of its fields changed. Every key here has already passed
    /// SettingsKeys.Find in ApplyAsync, so Find is not null.
    /// </summary>
    private static bool Touches(Dictionary<string, object?> effective, string metaKey) =>
        effective.Keys.Any(key => SettingsKeys.Find(key).MetaKey == metaKey);
    // --- Reads ---------------------------------------------------------------

    public async Task<SettingsView> GetAsync(CancellationToken ct = default)
    {
        // The view is built from the same dictionary the save path uses, so a reader sees exactly
        // the values an edit would be compared against.
        var meta = await ReadMetaAsync(ct);
        var pending = await HasPendingEditAsync(ct);
        return BuildView(meta, pending);
    }

    // --- Write ---------------------------------------------------------------

    /// <summary>
    /// Validates every edited value, then journals ONE <c>settings.updated</c> event
    /// carrying exactly the accepted changes. This call does no network.
    /// </summary>
    public async Task<SettingsSaveResult> ApplyAsync(
        IReadOnlyDictionary<string, JsonElement> changes,
        CancellationToken ct = default)
    {
        // Both reads happen before any validation, so every rejection below reports the state as
        // it was before this call.
        var meta = await ReadMetaAsync(ct);
        var pendingBefore = await HasPendingEditAsync(ct);

        // The revision the editor loaded.
        var baseRevision = ReadInt(meta, "settings.revision") ?? 0;

        // All rejections happen before the first SetMeta, so the view built here still shows the
        // unmodified settings, and Applied is always 0.
        SettingsSaveResult Rejected(string error) => new(
            Ok: false,
            Error: error,
            Applied: 0,
            BaseRevision: baseRevision,
            View: BuildView(meta, pendingBefore));

        // A null or empty edit set is rejected with the same message as a set whose values all
        // match what is stored.
        if (changes is null || changes.Count == 0)
        {
            return Rejected("Değişen bir ayar yok.");
        }

        // Ordinal comparison keeps keys case-sensitive, matching the exact key strings that
        // SettingsKeys.Find and ApplyCheckout look up.
        var accepted = new Dictionary<string, object?>(StringComparer.Ordinal);

        // Every key is validated BEFORE anything is written, so one bad value
        // rejects the whole save instead of leaving it half-applied.
        foreach (var (cloudKey, raw) in changes)
        {
            // Defense in depth: the local editor never shows these, but a direct
            // call must not reach them either.
            if (SettingsKeys.IsLoyaltyPolicyKey(cloudKey))
            {
                // Loyalty policy keys are refused before the lookup, so such a key gets this
                // message rather than the unknown-key one, even when Find would resolve it.
                return Rejected("Sadakat doğrulama ayarı yönetici onay kodu ister.");
            }

            var field = SettingsKeys.Find(cloudKey);
            if (field is null)
            {
                return Rejected("Bu ayar buluta gönderilemez: " + cloudKey);
            }

            // Coerce returns either a typed value (int, decimal, bool, string or null) or a
            // message, never both. The typed value is what Format and the merge helpers later
            // switch on.
            var (value, problem) = Coerce(field, raw);
            if (problem is not null)
            {
                return Rejected(problem);
            }

            accepted[cloudKey] = value;
        }

        // A logo that never reached the cash box cannot be removed from here.
        if (accepted.TryGetValue("receipt_logo", out var accLogo) &&
            accLogo is null &&
            (ReadBool(meta, "settings.receiptLogoOmitted") ?? false))
        {
            // This case only applies when the edit clears the logo (null) while the stored omitted
            // flag is true. Clearing a logo that did reach the cash box passes through.
            return Rejected(
                "Paneldeki logo kasanın sınırından büyük olduğu için kasaya hiç gelmedi; " +
                "kaldırmak ya da küçültmek için paneli kullanın.");
        }

        // The merged JSON policies, validated as a whole.
        var mergedCheckout = ApplyCheckout(ReadCheckout(meta), accepted);
        // The check runs on the merged policy rather than on the edits, so switching off the last
        // enabled payment method fails even when that edit is the only one in the set.
        if (!mergedCheckout.HasAnyPaymentMethod)
        {
            return Rejected("En az bir ödeme yöntemi (nakit, kart veya müşteri bakiyesi) açık kalmalı.");
        }

        // Only int values for the three console keys are applied. Coerce produces int for Int
        // fields, so a key of another kind leaves the stored number in place.
        var mergedConsoles = ApplyConsoles(ReadConsoles(meta), accepted);

        // Only changes that actually differ are journaled. An empty set is an error,
        // not a silent no-op.
        var effective = accepted
            .Where(pair => !IsUnchanged(pair.Key, pair.Value, meta, mergedCheckout, mergedConsoles))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);

        // Example: an edit that resends every current value ends up with an empty effective set
        // and is rejected here, which also means no outbox event is enqueued.
        if (effective.Count == 0)
        {
            return Rejected("Değişen bir ayar yok.");
        }

        foreach (var (cloudKey, value) in effective)
        {
            // A field with no JsonProperty owns its own meta row and is stored as Format text, for
            // example true becomes "true" and 5 becomes "5". JSON-backed fields are skipped here
            // and written as whole policy objects below.
            var field = SettingsKeys.Find(cloudKey);
            if (field.JsonProperty is null)
            {
                SetMeta(meta, field.MetaKey, Format(value));
            }
        }

        if (Touches(effective, "policy.checkout"))
        {
            // The whole merged object is serialized, so fields not named in the edit keep the
            // values ReadCheckout produced, including its defaults when the stored JSON was
            // missing or unreadable.
            SetMeta(meta, "policy.checkout", JsonSerializer.Serialize(mergedCheckout));
        }

        if (Touches(effective, "policy.consoles"))
        {
            SetMeta(meta, "policy.consoles", JsonSerializer.Serialize(mergedConsoles));
        }

        if (effective.TryGetValue("receipt_logo", out var loadedLogo) && loadedLogo is not null)
        {
            // Storing a real logo clears the omitted flag. Without this, a later removal from this
            // editor would still be blocked by the check above.
            SetMeta(meta, "settings.receiptLogoOmitted", Format(false));
        }

        // The payload carries only the effective changes and the revision the editor loaded, not
        // the full settings. It is staged before SaveChangesAsync so that it is saved together
        // with the meta rows in the same unit of work.
        OutboxWriter.Enqueue(db, "settings", "settings.updated",
            new { schemaVersion = 1, baseRevision, changes = effective, changedAt = DateTimeOffset.UtcNow });

        await db.SaveChangesAsync(ct);
        // The view is reported as pending without requerying the outbox, on the basis that the
        // event just enqueued is not yet synced.
        return new SettingsSaveResult(true, null, effective.Count, baseRevision, BuildView(meta, pending: true));
    }

    /// <summary>
    /// The cash box's own receipt footer message, trimmed; case is preserved.
    /// </summary>
    public static async Task<string?> ReceiptFooterMessageAsync(
        EdgeDbContext db,
        CancellationToken ct = default)
    {
        // FindAsync looks up by primary key. A missing row, a null value or only whitespace all
        // give null, and any other text is returned trimmed.
        var meta = await db.Meta.FindAsync(new object[] { "settings.receiptFooterMessage" }, ct);
        return string.IsNullOrWhiteSpace(meta?.Value) ? null : meta.Value.Trim();
    }

    public static async Task<ReceiptHeader> ReceiptHeaderAsync(
        EdgeDbContext db,
        CancellationToken ct = default)
    {
        // The three header rows are read in one query. Keys that have no row are simply absent
        // from the dictionary, and ReadText turns absent or blank values into null.
        string[] keys =
            ["cloud.tenantName", "settings.businessAddress", "settings.businessPhone"];
        // AsNoTracking keeps these rows out of the context's change tracker, since this static
        // path only reads them.
        var rows = await db.Meta
            .AsNoTracking()
            .Where(m => keys.Contains(m.Key))
            .ToDictionaryAsync(m => m.Key, m => m.Value, StringComparer.Ordinal, ct);

        return new ReceiptHeader(
            ReadText(rows, "cloud.tenantName"),
            ReadText(rows, "settings.businessAddress"),
            ReadText(rows, "settings.businessPhone"));
    }

    /// <summary>
    /// The logo as a printer-ready data URL (<c>data:image/png;base64,…</c>), or
    /// <c>null</c> when there is none to print.
    /// </summary>
    public static async Task<string?> ReceiptLogoAsync(
        EdgeDbContext db,
        CancellationToken ct = default)
    {
        var meta = await db.Meta.AsNoTracking()
            .FirstOrDefaultAsync(m => m.Key == "settings.receiptLogo", ct);
        // Unlike the footer, the logo text is returned untrimmed. Only a missing or blank value is
        // turned into null.
        return string.IsNullOrWhiteSpace(meta?.Value) ? null : meta.Value;
    }

    /// <summary>
    /// The console watcher's own auto-close toggle.
    /// This decides only whether an expired-while-open session CLOSES automatically.
    /// </summary>
    public static async Task<bool> AutoCloseExpiredSessionsAsync(
        EdgeDbContext db,
        CancellationToken ct = default)
    {
        var meta = await db.Meta.FindAsync(new object[] { "settings.autoCloseExpiredSessions" }, ct);
        // Absent or anything but "false" → keep the historical behavior; only an explicit
        // "false" stops the automatic close of an already-open expired session.
        return meta?.Value is not { } value || !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example: "25" clamps to 10, "0" or "-3" clamp to 1, and an absent row or text like "abc"
    /// gives 1, so the result is always between 1 and 10.
    /// </summary>
    public static async Task<int> SessionExpiryToleranceMinutesAsync(
        EdgeDbContext db,
        CancellationToken ct = default)
    {
        var meta = await db.Meta.FindAsync(new object[] { "settings.sessionExpiryToleranceMinutes" }, ct);
        return meta?.Value is { } value &&
               int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes)
            ? Math.Clamp(minutes, 1, 10)
            : 1;
    }

    public static async Task<bool> KitchenRouteCashierOrdersAsync(
        EdgeDbContext db,
        CancellationToken ct = default)
    {
        var meta = await db.Meta.FindAsync(new object[] { "settings.kitchenRouteCashierOrders" }, ct);
        // Same rule as the auto-close toggle: absent or any text except a case-insensitive "false"
        // gives true, so "no" or "0" still route orders.
        return meta?.Value is not { } value ||
               !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase);
    }

    public static async Task<bool> KitchenEnabledAsync(
        EdgeDbContext db,
        CancellationToken ct = default)
    {
        var meta = await db.Meta.FindAsync(new object[] { "settings.kitchenEnabled" }, ct);
        // Fail open on an absent/garbled value: a module switch must only be able to
        // SUPPRESS work the operator explicitly turned off.
        return meta?.Value is not string value ||
               !bool.TryParse(value.Trim(), out var parsed) ||
               parsed;
    }

    public static async Task<bool> BarEnabledAsync(
        EdgeDbContext db,
        CancellationToken ct = default)
    {
        var meta = await db.Meta.FindAsync(new object[] { "settings.barEnabled" }, ct);
        // Example: "False " is trimmed and parses to false, "maybe" fails to parse and gives true,
        // and a missing row gives true.
        return meta?.Value is not string value ||
               !bool.TryParse(value.Trim(), out var parsed) ||
               parsed;
    }

    public static async Task<bool> HighestMinChargeAsync(
        EdgeDbContext db,
        CancellationToken ct = default)
    {
        var meta = await db.Meta.FindAsync(new object[] { "settings.highestMinCharge" }, ct);
        // These three loyalty and min-charge flags work the other way from the module switches:
        // only a case-insensitive "true" turns them on, and absent or garbled text gives false.
        return meta?.Value is not null &&
               string.Equals(meta.Value, "true", StringComparison.OrdinalIgnoreCase);
    }

    public static async Task<bool> MinChargePerTariffPeriodAsync(
        EdgeDbContext db,
        CancellationToken ct = default)
    {
        var meta = await db.Meta.FindAsync(new object[] { "settings.minChargePerTariffPeriod" }, ct);
        return meta?.Value is not null &&
               string.Equals(meta.Value, "true", StringComparison.OrdinalIgnoreCase);
    }

    public static async Task<bool> LoyaltyVerificationRequiredAsync(
        EdgeDbContext db,
        CancellationToken ct = default)
    {
        var meta = await db.Meta.FindAsync(new object[] { "settings.loyaltyVerificationRequired" }, ct);
        return meta?.Value is not null &&
               string.Equals(meta.Value, "true", StringComparison.OrdinalIgnoreCase);
    }

    public static async Task<int> VisitMinMinutesAsync(
        EdgeDbContext db,
        CancellationToken ct = default)
    {
        var meta = await db.Meta.FindAsync(new object[] { "settings.visitMinMinutes" }, ct);
        // Example: "-5" gives 0, "30" gives 30, and absent or unparseable text gives 0, so the
        // result is never negative.
        return meta?.Value is not null &&
               int.TryParse(meta.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var m)
            ? Math.Max(0, m)
            : 0;
    }

    public static async Task<decimal> VisitMinAmountAsync(
        EdgeDbContext db,
        CancellationToken ct = default)
    {
        var meta = await db.Meta.FindAsync(new object[] { "settings.visitMinAmount" }, ct);
        // NumberStyles.Number with the invariant culture accepts "12.50" and "1,000.5" but not a
        // comma decimal separator such as "12,5" read as twelve and a half. A negative value is
        // raised to 0.
        return meta?.Value is not null &&
               decimal.TryParse(meta.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var a)
            ? Math.Max(0m, a)
            : 0m;
    }

    public static async Task<int?> LoyaltyPolicyVersionAsync(
        EdgeDbContext db,
        CancellationToken ct = default)
    {
        var meta = await db.Meta.FindAsync(new object[] { "settings.loyaltyPolicyVersion" }, ct);
        // Unlike the other readers, there is no clamping and no fallback number: a missing or
        // unparseable version gives null.
        return meta?.Value is not null &&
               int.TryParse(meta.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
            ? v
            : null;
    }

    /// <summary>
    /// Each argument that is null leaves its row untouched. The negative minutes and amount are
    /// raised to 0 before storing. Passing a revision overwrites settings.revision, which is the
    /// base revision the next ApplyAsync will report. No outbox event is enqueued here.
    /// </summary>
    public async Task<SettingsView> ApplyAcceptedLoyaltyPolicyAsync(
        bool? loyaltyVerificationRequired,
        int? visitMinMinutes,
        decimal? visitMinAmount,
        int? loyaltyPolicyVersion,
        int? revision,
        CancellationToken ct = default)
    {
        var meta = await ReadMetaAsync(ct);
        if (loyaltyVerificationRequired is { } required)
        {
            SetMeta(meta, "settings.loyaltyVerificationRequired", Format(required));
        }
        if (visitMinMinutes is { } minutes)
        {
            SetMeta(meta, "settings.visitMinMinutes", Format(Math.Max(0, minutes)));
        }
        if (visitMinAmount is { } amount)
        {
            SetMeta(meta, "settings.visitMinAmount", Format(Math.Max(0m, amount)));
        }
        if (loyaltyPolicyVersion is { } policyVersion)
        {
            SetMeta(meta, "settings.loyaltyPolicyVersion", Format(policyVersion));
        }
        if (revision is { } acceptedRevision)
        {
            SetMeta(meta, "settings.revision", Format(acceptedRevision));
        }

        await db.SaveChangesAsync(ct);
        // Pending is requeried after the save because this path enqueues nothing and so cannot
        // assume an edit is waiting.
        var pending = await HasPendingEditAsync(ct);
        return BuildView(meta, pending);
    }

    /// <summary>
    /// An edit counts as pending while any settings.updated outbox row has neither a synced nor a
    /// skipped timestamp.
    /// </summary>
    private async Task<bool> HasPendingEditAsync(CancellationToken ct) =>
        await db.Outbox.AnyAsync(
            o => o.EventType == "settings.updated" && o.SyncedAt == null && o.SkippedAt == null, ct);

    private async Task<Dictionary<string, string?>> ReadMetaAsync(CancellationToken ct)
    {
        // The dictionary holds only these keys. A key that has no row is absent rather than null,
        // and the Read helpers treat that as their fallback.
        var keys = SettingsKeys.FrozenMetaKeysWhileEditPending
            .Append("settings.modules")
            .Append("settings.qrWaiterCallLabel")
            .ToList();

        // The query is tracked, so SetMeta's lookup in db.Meta.Local finds these rows and changes
        // them in place.
        return await db.Meta
            .Where(m => keys.Contains(m.Key))
            .ToDictionaryAsync(m => m.Key, m => m.Value, StringComparer.Ordinal, ct);
    }

    private void SetMeta(Dictionary<string, string?> meta, string key, string? value)
    {
        // The dictionary is updated first, so BuildView after a save shows the new value without
        // rereading the table.
        meta[key] = value;
        // The Local check finds rows that were loaded or added earlier in this unit of work, so a
        // second SetMeta for the same key before saving updates that row instead of adding a
        // duplicate. Find is only reached for rows that are not tracked yet.
        var row = db.Meta.Local.FirstOrDefault(m => m.Key == key) ?? db.Meta.Find(key);
        if (row is null)
        {
            db.Meta.Add(new EdgeMeta { Key = key, Value = value });
        }
        else
        {
            row.Value = value;
        }
    }

    // --- View & codecs -------------------------------------------------------

    private static SettingsView BuildView(Dictionary<string, string?> meta, bool pending)
    {
        var consoles = ReadConsoles(meta);
        var checkout = ReadCheckout(meta);

        // CloudDelivered only tests whether the revision key is present, so a row with unparseable
        // text still counts as delivered while Revision falls back to 0.
        return new SettingsView(
            Revision: ReadInt(meta, "settings.revision") ?? 0,
            PendingSync: pending,
            CloudDelivered: meta.ContainsKey("settings.revision"),

            Checkout: checkout,

            MaxDiscountPercent: ReadDecimal(meta, "policy.maxDiscountPercent") ?? 0m,
            AllowNegativeStock: ReadBool(meta, "policy.allowNegativeStock") ?? false,
            LowStockThreshold: ReadDecimal(meta, "settings.lowStockThreshold"),
            SessionStartToleranceMinutes: ReadInt(meta, "settings.sessionStartToleranceMinutes"),
            AutoCloseExpiredSessions: ReadBool(meta, "settings.autoCloseExpiredSessions"),
            ReceiptFooterMessage: meta.GetValueOrDefault("settings.receiptFooterMessage"),
            AutoPrintReceipt: ReadBool(meta, "settings.autoPrintReceipt"),
            KitchenEnabled: ReadBool(meta, "settings.kitchenEnabled"),
            BarEnabled: ReadBool(meta, "settings.barEnabled"),

            ConsolesIntervalSeconds: consoles.IntervalSeconds,
            ConsolesProbeTimeoutSeconds: consoles.ProbeTimeoutSeconds,
            ConsolesFreshnessMinutes: consoles.FreshnessMinutes,

            KitchenRouteCashierOrders: ReadBool(meta, "settings.kitchenRouteCashierOrders"),
            SessionExpiryToleranceMinutes: ReadInt(meta, "settings.sessionExpiryToleranceMinutes"),
            HighestMinCharge: ReadBool(meta, "settings.highestMinCharge"),
            MinChargePerTariffPeriod: ReadBool(meta, "settings.minChargePerTariffPeriod"),
            LoyaltyVerificationRequired: ReadBool(meta, "settings.loyaltyVerificationRequired"),
            VisitMinMinutes: ReadInt(meta, "settings.visitMinMinutes"),
            VisitMinAmount: ReadDecimal(meta, "settings.visitMinAmount"),
            LoyaltyPolicyVersion: ReadInt(meta, "settings.loyaltyPolicyVersion"),

            QrTableOpenMode: ReadChoice(meta, "settings.qrTableOpenMode", SettingsKeys.QrTableOpenModes, "off"),
            QrWaiterCallEnabled: ReadBool(meta, "settings.qrWaiterCallEnabled") ?? true,
            QrCheckRequestEnabled: ReadBool(meta, "settings.qrCheckRequestEnabled") ?? true,
            QrWaiterCallLabel: WaiterCallLabels.CloudValue(WaiterCallLabels.FromCloud(
                meta.GetValueOrDefault("settings.qrWaiterCallLabel"))),
            CustomerAppShowHistory: ReadBool(meta, "settings.customerAppShowHistory") ?? true,
            CustomerSignupRequiresApproval: ReadBool(meta, "settings.customerSignupRequiresApproval") ?? false,

            // Panel-owned, surfaced read-only.
            BusinessName: ReadText(meta, "cloud.tenantName"),
            BusinessAddress: ReadText(meta, "settings.businessAddress"),
            BusinessPhone: ReadText(meta, "settings.businessPhone"),

            ReceiptLogo: ReadText(meta, "settings.receiptLogo"),
            ReceiptLogoOmitted: ReadBool(meta, "settings.receiptLogoOmitted") ?? false,
            Modules: ModuleSwitches.FromStored(meta.GetValueOrDefault("settings.modules")).Values);
    }

    /// <summary>
    /// The cash box's own per-module switchboard (absent = all modules on).
    /// Read by the background hosts so a switched-off module does no work at all,
    /// not merely hides its UI.
    /// </summary>
    public static async Task<ModuleSwitches> ModuleSwitchesAsync(
        EdgeDbContext db,
        CancellationToken ct = default)
    {
        var meta = await db.Meta.FindAsync(new object[] { "settings.modules" }, ct);
        return ModuleSwitches.FromStored(meta?.Value);
    }

    /// <summary>
    /// A missing, blank, null-deserializing or malformed policy all fall back to AllVisible, so a
    /// damaged row never blocks reading or saving.
    /// </summary>
    private static CheckoutVisibilityDto ReadCheckout(Dictionary<string, string?> meta)
    {
        if (!meta.TryGetValue("policy.checkout", out var json) || string.IsNullOrWhiteSpace(json))
        {
            return CheckoutVisibilityDto.AllVisible;
        }
        try { return JsonSerializer.Deserialize<CheckoutVisibilityDto>(json) ?? CheckoutVisibilityDto.AllVisible; }
        catch (JsonException) { return CheckoutVisibilityDto.AllVisible; }
    }

    private static ConsolePolicyDto ReadConsoles(Dictionary<string, string?> meta)
    {
        if (!meta.TryGetValue("policy.consoles", out var json) || string.IsNullOrWhiteSpace(json))
        {
            // The same fixed default is used for a missing, blank, null or malformed policy, so
            // all three cases merge and compare identically.
            return new ConsolePolicyDto(false, 60, 3, 3, false, false, 45);
        }
        try { return JsonSerializer.Deserialize<ConsolePolicyDto>(json) ?? new ConsolePolicyDto(false, 60, 3, 3, false, false, 45); }
        catch (JsonException) { return new ConsolePolicyDto(false, 60, 3, 3, false, false, 45); }
    }

    private static CheckoutVisibilityDto ApplyCheckout(
        CheckoutVisibilityDto current,
        Dictionary<string, object?> accepted)
    {
        // Edits are applied in the order of CheckoutFields. Any JsonProperty not named in the
        // switch falls through to ShowCredit.
        foreach (var field in SettingsKeys.CheckoutFields)
        {
            if (accepted.TryGetValue(field.CloudKey, out var v) && v is bool b)
            {
                current = field.JsonProperty switch
                {
                    "ShowCash" => current with { ShowCash = b },
                    "ShowCard" => current with { ShowCard = b },
                    "ShowMixed" => current with { ShowMixed = b },
                    "ShowDiscount" => current with { ShowDiscount = b },
                    "ShowCoupon" => current with { ShowCoupon = b },
                    "ShowPoints" => current with { ShowPoints = b },
                    "ShowCustomerBalance" => current with { ShowCustomerBalance = b },
                    "ShowBonusMinutes" => current with { ShowBonusMinutes = b },
                    "ShowQr" => current with { ShowQr = b },
                    _ => current with { ShowCredit = b },
                };
            }
        }
        // Records are immutable, so each "with" builds a new copy and the caller's current policy
        // object is not changed.
        return current;
    }

    private static ConsolePolicyDto ApplyConsoles(
        ConsolePolicyDto current,
        Dictionary<string, object?> accepted)
    {
        if (accepted.TryGetValue("consoles_interval_seconds", out var interval) &&
            interval is int i)
        {
            current = current with { IntervalSeconds = i };
        }
        if (accepted.TryGetValue("consoles_probe_timeout_seconds", out var timeout) &&
            timeout is int t)
        {
            current = current with { ProbeTimeoutSeconds = t };
        }
        if (accepted.TryGetValue("consoles_freshness_minutes", out var freshness) &&
            freshness is int f)
        {
            current = current with { FreshnessMinutes = f };
        }
        return current;
    }

    /// <summary>
    /// A value that matches what is already local is not journaled — otherwise every
    /// save of the whole panel would enqueue the full set of settings again.
    /// </summary>
    private static bool IsUnchanged(
        string cloudKey,
        object? value,
        Dictionary<string, string?> meta,
        CheckoutVisibilityDto checkout,
        ConsolePolicyDto consoles)
    {
        var field = SettingsKeys.Find(cloudKey);

        // JSON-backed fields are compared flag by flag between the stored policy and the merged
        // one, rather than against the edited value. For example, with ShowCash already false, an
        // edit setting it to false reads false on both sides and is dropped.
        if (field.MetaKey == "policy.checkout")
        {
            var current = ReadCheckout(meta);
            return Equals(CheckoutFlag(current, field.JsonProperty!), CheckoutFlag(checkout, field.JsonProperty!));
        }

        if (field.MetaKey == "policy.consoles")
        {
            var current = ReadConsoles(meta);
            return Equals(ConsoleNumber(current, field.JsonProperty!), ConsoleNumber(consoles, field.JsonProperty!));
        }

        // For plain rows, a missing key counts as unchanged only when a nullable field is being
        // cleared. Any other value, even an empty string, is a change.
        if (!meta.TryGetValue(field.MetaKey, out var existing))
        {
            // Nothing stored locally: clearing a nullable field changes nothing.
            return field.Nullable && value is null;
        }

        // The comparison is an ordinal match on the Format text. For example, a stored "2.5" and
        // an incoming decimal 2.50, which formats as "2.50", count as different.
        return string.Equals(existing, Format(value), StringComparison.Ordinal);
    }

    /// <summary>
    /// This is the same property set as ApplyCheckout and the same fallthrough to ShowCredit, so a
    /// flag is read from the same place it is written.
    /// </summary>
    private static bool CheckoutFlag(CheckoutVisibilityDto dto, string property) => property switch
    {
        "ShowCash" => dto.ShowCash,
        "ShowCard" => dto.ShowCard,
        "ShowMixed" => dto.ShowMixed,
        "ShowDiscount" => dto.ShowDiscount,
        "ShowCoupon" => dto.ShowCoupon,
        "ShowPoints" => dto.ShowPoints,
        "ShowCustomerBalance" => dto.ShowCustomerBalance,
        "ShowBonusMinutes" => dto.ShowBonusMinutes,
        "ShowQr" => dto.ShowQr,
        _ => dto.ShowCredit,
    };

    private static int ConsoleNumber(ConsolePolicyDto dto, string property) => property switch
    {
        nameof(ConsolePolicyDto.IntervalSeconds) => dto.IntervalSeconds,
        nameof(ConsolePolicyDto.ProbeTimeoutSeconds) => dto.ProbeTimeoutSeconds,
        _ => dto.FreshnessMinutes,
    };

    /// <summary>
    /// Reads one JSON value into <c>int</c>, <c>decimal?</c>, <c>bool</c> or
    /// <c>string?</c>, refusing anything that is not that type. <c>null</c> is valid
    /// only for a nullable field, and an empty/whitespace string means «use the
    /// default» for a nullable field and is otherwise rejected.
    /// </summary>
    private static (object? Value, string? Problem) Coerce(SettingsField field, JsonElement raw)
    {
        switch (field.Kind)
        {
            case SettingsValueKind.Toggle:
                return raw.ValueKind switch
                {
                    JsonValueKind.True => (true, null),
                    JsonValueKind.False => (false, null),
                    _ => (null, field.CloudKey + " açık/kapalı bir değer olmalı."),
                };

            case SettingsValueKind.Int:
                // TryGetDecimal rejects numbers outside decimal's range, so they count as "not a
                // number" rather than throwing.
                if (raw.ValueKind != JsonValueKind.Number || !raw.TryGetDecimal(out var asInt))
                {
                    return (null, field.CloudKey + " bir sayı olmalı.");
                }
                // Example: 12.0 rounds to 12, which is equal, so it is accepted. 12.5 rounds to
                // 13, which is not equal, so it is rejected as not whole. The cast below therefore
                // never drops a fraction.
                var rounded = decimal.Round(asInt, 0, MidpointRounding.AwayFromZero);
                if (rounded != asInt)
                {
                    return (null, field.CloudKey + " tam sayı olmalı.");
                }
                if (OutOfRange(field, rounded) is { } outOfRange)
                {
                    return outOfRange;
                }
                return ((int)rounded, null);

            case SettingsValueKind.Decimal:
                if (raw.ValueKind != JsonValueKind.Number || !raw.TryGetDecimal(out var asDecimal))
                {
                    return (null, field.CloudKey + " bir sayı olmalı.");
                }
                if (OutOfRange(field, asDecimal) is { } outOfRange2)
                {
                    return outOfRange2;
                }
                return (asDecimal, null);

            case SettingsValueKind.LogoDataUrl:
                if (raw.ValueKind == JsonValueKind.Null)
                {
                    // A JSON null means removing the logo. It is accepted here, and ApplyAsync's
                    // omitted-logo check decides whether the removal may proceed.
                    return (null, null);
                }
                if (raw.ValueKind != JsonValueKind.String)
                {
                    return (null, FieldName(field) + " metin olmalı.");
                }
                var logo = raw.GetString() ?? string.Empty;
                var logoProblem = ReceiptLogoDataUrl.Validate(logo);
                return logoProblem is null ? (logo, null) : (null, logoProblem);

            case SettingsValueKind.Choice:
                if (raw.ValueKind != JsonValueKind.String)
                {
                    return (null, $"Geçersiz değer: {raw}");
                }
                var choice = raw.GetString() ?? string.Empty;
                // A field with no Choices list accepts any string. Otherwise the match is exact
                // and case-sensitive.
                return field.Choices is null || field.Choices.Contains(choice, StringComparer.Ordinal)
                    ? (choice, null)
                    : (null, "Geçersiz değer: " + choice);
        }

        // Text.
        if (raw.ValueKind == JsonValueKind.Null && !field.Required)
        {
            // A null for an optional text field becomes null when the field is nullable and an
            // empty string when it is not. A required field falls through and is rejected as empty
            // below.
            return (field.Nullable ? null : string.Empty, null);
        }
        if (raw.ValueKind is not (JsonValueKind.String or JsonValueKind.Null))
        {
            return (null, FieldName(field) + " metin olmalı.");
        }
        var text = raw.GetString() ?? string.Empty;
        // Only required or nullable text is trimmed, so a plain optional field keeps its
        // surrounding spaces, and those spaces count toward MaxLength.
        if (field.Required || field.Nullable)
        {
            text = text.Trim();
        }
        if (field.Required && text.Length == 0)
        {
            return (null, FieldName(field) + " boş olamaz.");
        }
        if (field.MaxLength is { } max && text.Length > max)
        {
            return (null, $"{FieldName(field)} en çok {max} karakter olabilir.");
        }
        // Example: "   " for a nullable field trims to empty and is stored as null, which
        // IsUnchanged then treats as clearing the field.
        return (field.Nullable && text.Length == 0 ? null : text, null);
    }

    private static string FieldName(SettingsField field) => field.Label ?? field.CloudKey;

    private static (object? Value, string? Problem)? OutOfRange(SettingsField field, decimal value)
    {
        // Both bounds are optional, and a missing bound does not constrain the value. The value is
        // compared as a decimal before any cast to int.
        if ((field.Minimum is { } min && value < min) || (field.Maximum is { } max && value > max))
        {
            return (null, $"{field.CloudKey} {field.Minimum} ile {field.Maximum} arasında olmalı.");
        }
        return null;
    }

    /// <summary>
    /// Decimals keep their scale, so 2.50m becomes "2.50". Null becomes an empty string, which is
    /// how a cleared nullable field is written to its meta row.
    /// </summary>
    private static string Format(object? value) => value switch
    {
        bool b => b ? "true" : "false",
        int i => i.ToString(CultureInfo.InvariantCulture),
        decimal d => d.ToString(CultureInfo.InvariantCulture),
        _ => value?.ToString() ?? string.Empty,
    };

    private static string ReadChoice(
        Dictionary<string, string?> meta,
        string key,
        IReadOnlyList<string> allowed,
        string fallback) =>
        meta.TryGetValue(key, out var value) && allowed.Contains(value!, StringComparer.Ordinal)
            ? value!
            : fallback;

    private static string? ReadText(Dictionary<string, string?> meta, string key) =>
        meta.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;

    /// <summary>
    /// Absent gives null, so callers can pick their own default. A present value is true only for a
    /// case-insensitive "true", so "yes" or "1" read as false.
    /// </summary>
    private static bool? ReadBool(Dictionary<string, string?> meta, string key) =>
        meta.TryGetValue(key, out var v) ? string.Equals(v, "true", StringComparison.OrdinalIgnoreCase) : null;

    /// <summary>
    /// Integer parsing with the invariant culture: "1.0" or " 1,000 " fail and give null.
    /// </summary>
    private static int? ReadInt(Dictionary<string, string?> meta, string key) =>
        meta.TryGetValue(key, out var v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var r)
            ? r
            : null;

    private static decimal? ReadDecimal(Dictionary<string, string?> meta, string key) =>
        meta.TryGetValue(key, out var v) && decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out var r)
            ? r
            : null;
}
