using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// Lets an operator create / edit / activate / deactivate a birthday or happy-hour campaign on the
/// local snapshot cache, queueing each change into the catalog mutation outbox for the cloud to apply.
/// </summary>
public sealed class CustomerCampaignEditorService
{
    /// <summary>The kinds a campaign can be.</summary>
    public static readonly string[] ValidTypes = ["happy_hour", "birthday"];

    private readonly EdgeDbContext _db;

    public CustomerCampaignEditorService(EdgeDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Create a campaign and queue it upstream. A synthetic negative local id stands in until the
    /// cloud issues its real one.
    /// </summary>
    public async Task<SnapshotCustomerCampaign> CreateAsync(CustomerCampaignDraft draft, CancellationToken ct)
    {
        var clean = Validate(draft);
        await GuardNameAsync(clean.Name, exceptId: null, ct);

        var row = new SnapshotCustomerCampaign
        {
            Id = await NextLocalIdAsync(ct),
            PublicId = ProductEditorService.NewPublicId(),
            Revision = 0,
            SyncedAt = DateTimeOffset.UtcNow,
        };

        Apply(row, clean);
        _db.CustomerCampaigns.Add(row);
        // A create has no base revision because the cloud has never seen the row.
        Enqueue(row, CatalogMutationType.Create, baseRevision: null, Body(clean));

        // The row and its outbox mutation are saved together, so a failed save queues nothing.
        await _db.SaveChangesAsync(ct);
        return row;
    }

    public async Task UpdateAsync(long campaignId, CustomerCampaignDraft draft, CancellationToken ct)
    {
        var clean = Validate(draft);
        var row = await LoadAsync(campaignId, ct);

        // The name check runs only when the trimmed name changes ignoring case, so renaming
        // "Happy" to "happy" never trips over the row itself.
        if (!string.Equals(row.Name.Trim(), clean.Name, StringComparison.InvariantCultureIgnoreCase))
            await GuardNameAsync(clean.Name, exceptId: row.Id, ct);

        Apply(row, clean);
        // The base revision is the revision loaded from the snapshot, so the cloud can tell which
        // version this edit was made against.
        Enqueue(row, CatalogMutationType.Update, row.Revision, Body(clean));

        await _db.SaveChangesAsync(ct);
    }

    public async Task SetActiveAsync(long campaignId, bool isActive, CancellationToken ct)
    {
        var row = await LoadAsync(campaignId, ct);
        row.IsActive = isActive;
        // This payload carries only the flag, not the full field set that Update sends.
        Enqueue(row,
            isActive ? CatalogMutationType.CampaignActivate : CatalogMutationType.CampaignDeactivate,
            row.Revision, new { isActive });

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>A campaign's current values as an edit draft; a blank type reads as happy_hour.</summary>
    public static CustomerCampaignDraft DraftFrom(SnapshotCustomerCampaign row) => new(
        row.Name,
        string.IsNullOrWhiteSpace(row.Type) ? "happy_hour" : row.Type,
        row.DiscountPercent,
        CatalogCsv.Ints(row.DaysOfWeekCsv),
        row.StartTime,
        row.EndTime,
        row.StartsOn,
        row.EndsOn,
        row.StacksWithVisitDiscount,
        row.IsActive);

    /// <summary>The local snapshot campaign row as state input.</summary>
    public static CustomerCampaignStateInput Describe(SnapshotCustomerCampaign row) => new(
        row.Id,
        row.PublicId,
        row.Revision,
        row.Name,
        row.Type,
        row.DiscountPercent,
        CatalogCsv.Ints(row.DaysOfWeekCsv),
        row.StartTime,
        row.EndTime,
        row.StartsOn,
        row.EndsOn,
        row.StacksWithVisitDiscount,
        row.IsActive);

    /// <summary>Normalize + reject bad input up front, before any name-uniqueness check or queueing.</summary>
    public static CustomerCampaignDraft Validate(CustomerCampaignDraft draft)
    {
        var name = (draft.Name ?? string.Empty).Trim();
        if (name.Length == 0)
            throw new CatalogValidationException("Kampanya adı gerekli.");
        if (name.Length > 255)
            throw new CatalogValidationException("Kampanya adı en fazla 255 karakter olabilir.");

        // A blank or missing type defaults to happy_hour, matching DraftFrom.
        var type = CatalogCsv.Trimmed(draft.Type) ?? "happy_hour";
        if (!ValidTypes.Contains(type))
            throw new CatalogValidationException("Kampanya tipi 'happy_hour' ya da 'birthday' olmalı.");

        // Both 0 and 100 are accepted.
        if (draft.DiscountPercent is < 0 or > 100m)
            throw new CatalogValidationException("İndirim yüzdesi 0-100 aralığında olmalı.");

        var days = CatalogCsv.Normalize(draft.DaysOfWeek);
        // An empty or null day list normalizes to null, meaning no day restriction, and skips this
        // check.
        if (days != null && days.Any(d => !CampaignDays.IsValidCarbon(d)))
            throw new CatalogValidationException("Gün seçimi geçersiz (Pazar=0 … Cumartesi=6).");

        var start = CatalogCsv.Time(draft.StartTime, "Başlangıç saati");
        var end = CatalogCsv.Time(draft.EndTime, "Bitiş saati");
        // Times are parsed before the type rule is applied, so a malformed time on a birthday
        // campaign fails as a format error.
        var isBirthday = type == "birthday";

        if (isBirthday && (start != null || end != null))
            throw new CatalogValidationException("Doğum günü kampanyasında saat aralığı girilmez.");

        // Outside birthday campaigns the window has to be both times or neither; a lone start or
        // end is rejected.
        if (!isBirthday && (start == null) != (end == null))
            throw new CatalogValidationException("Saat aralığı için hem başlangıç hem bitiş saati girin.");

        // The date range is checked only when both ends are set, and equal dates are allowed.
        if (draft.StartsOn is { } starts && draft.EndsOn is { } ends && ends < starts)
            throw new CatalogValidationException("Bitiş tarihi başlangıç tarihinden önce olamaz.");

        return draft with
        {
            Name = name,
            Type = type,
            DaysOfWeek = days,

            // A birthday campaign isn't tied to a time of day — store no window.
            StartTime = isBirthday ? null : start,
            EndTime = isBirthday ? null : end,
        };
    }

    // ---- internals ---------------------------------------------------------

    private void Enqueue(SnapshotCustomerCampaign row, CatalogMutationType type, int? baseRevision, object payload)
    {
        _db.CatalogMutations.Add(
            ProductEditorService.NewMutation("customerCampaign", row.PublicId, row.Id, type, baseRevision, payload));
    }

    /// <summary>Loads a campaign row, giving it a public id if it has none yet.</summary>
    private async Task<SnapshotCustomerCampaign> LoadAsync(long campaignId, CancellationToken ct)
    {
        var row = await _db.CustomerCampaigns.FindAsync(new object[] { campaignId }, ct)
            ?? throw new CatalogValidationException("Kampanya bulunamadı.");

        // Older rows may lack a public id; one is given before any mutation is queued so the
        // outbox entry can refer to it.
        if (row.PublicId == null)
            row.PublicId = ProductEditorService.NewPublicId();

        return row;
    }

    /// <summary>
    /// Campaign names must be unique ignoring case; checked against the local snapshot cache.
    /// </summary>
    private async Task GuardNameAsync(string name, long? exceptId, CancellationToken ct)
    {
        // Only id and name are loaded, and the case-insensitive match runs in memory so it does
        // not depend on the database collation.
        var all = await _db.CustomerCampaigns
            .Select(c => new { c.Id, c.Name })
            .ToListAsync(ct);

        // Stored names are trimmed here because older rows may hold padding, while the incoming
        // name was already trimmed by Validate.
        if (all.Any(c => c.Id != exceptId && string.Equals(c.Name.Trim(), name,
                StringComparison.InvariantCultureIgnoreCase)))
        {
            throw new CatalogValidationException("Bu isimde bir kampanya zaten var.");
        }
    }

    /// <summary>A fresh negative id, below zero and below prior synthetic ones.</summary>
    private async Task<long> NextLocalIdAsync(CancellationToken ct)
    {
        // Local ids count down from -1 below the lowest existing id, so they never collide with
        // positive cloud ids. Example: ids {5, -2} give -3; an empty table gives -1.
        var minId = await _db.CustomerCampaigns.MinAsync(c => (long?)c.Id, ct) ?? 0;
        // Clamping to 0 keeps the result negative when every existing id is positive: a minimum of
        // 7 still yields -1.
        return Math.Min(minId, 0L) - 1;
    }

    private static void Apply(SnapshotCustomerCampaign row, CustomerCampaignDraft d)
    {
        row.Name = d.Name;
        row.Type = d.Type;
        row.DiscountPercent = d.DiscountPercent;
        row.DaysOfWeekCsv = CatalogCsv.From(d.DaysOfWeek);
        row.StartTime = d.StartTime;
        row.EndTime = d.EndTime;
        row.StartsOn = d.StartsOn;
        row.EndsOn = d.EndsOn;
        row.StacksWithVisitDiscount = d.StacksWithVisitDiscount;
        row.IsActive = d.IsActive;
        // Id / PublicId / Revision / SyncedAt are set where the row is created, never by Apply().
    }

    /// <summary>Every editable field travels as values, not a whole row.</summary>
    private static object Body(CustomerCampaignDraft d) => new
    {
        name = d.Name,
        type = d.Type,
        discountPercent = d.DiscountPercent,
        daysOfWeek = d.DaysOfWeek,
        startTime = d.StartTime,
        endTime = d.EndTime,
        startsOn = CatalogCsv.Day(d.StartsOn),
        endsOn = CatalogCsv.Day(d.EndsOn),
        stacksWithVisitDiscount = d.StacksWithVisitDiscount,
        isActive = d.IsActive,
    };
}
