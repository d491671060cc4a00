/*
 * Edits promotions in the local edge database. Create and Update validate a draft, check that the
 * name is not taken, copy the draft onto a SnapshotPromotion row and queue a catalog mutation in
 * the same context, so one SaveChangesAsync stores both the row and its mutation. SetActiveAsync
 * skips validation and queues only the active flag. New rows get a negative local id and a fresh
 * public id. DraftFrom and Describe turn a row back into the draft and state shapes, splitting the
 * stored CSV columns into lists.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

public sealed class PromotionEditorService(EdgeDbContext db)
{
    /// Kasanın anlayacağı dönüşüm tipleri (yüzde / sabit tutar).
    public static readonly string[] ValidTypes = ["percentage", "fixed"];

    public async Task<SnapshotPromotion> CreateAsync(PromotionDraft draft, CancellationToken ct)
    {
        var clean = Validate(draft);
        await GuardNameAsync(clean.Name, exceptId: null, ct);

        var row = new SnapshotPromotion
        {
            Id = await NextLocalIdAsync(ct),
            PublicId = ProductEditorService.NewPublicId(),
            Revision = 0,
            UsageCount = 0,
            SyncedAt = DateTimeOffset.UtcNow,
        };
        Apply(row, clean);
        db.Promotions.Add(row);
        // The payload is built from the validated draft, so the trimmed name, the resolved type
        // and the normalized lists are queued rather than the raw input.
        Enqueue(row, CatalogMutationType.Create, baseRevision: null, payload: Body(clean));

        await db.SaveChangesAsync(ct);
        return row;
    }

    public async Task UpdateAsync(long promotionId, PromotionDraft draft, CancellationToken ct)
    {
        var clean = Validate(draft);
        var row = await LoadAsync(promotionId, ct);
        // The uniqueness check runs only when the name really changes. A case-only rename such as
        // "Yaz" to "YAZ" skips it, so an existing duplicate never blocks editing other fields.
        if (!string.Equals(row.Name.Trim(), clean.Name, StringComparison.InvariantCultureIgnoreCase))
            await GuardNameAsync(clean.Name, exceptId: row.Id, ct);

        Apply(row, clean);
        // Apply leaves Revision untouched, so the base revision is the value the row had when it
        // was loaded.
        Enqueue(row, CatalogMutationType.Update, row.Revision, Body(clean));
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Durum değiştirme kendi mutation'ına sahip.</summary>
    public async Task SetActiveAsync(long promotionId, bool isActive, CancellationToken ct)
    {
        var row = await LoadAsync(promotionId, ct);
        row.IsActive = isActive;
        // The payload carries only the new flag, unlike the full body sent by Create and Update.
        Enqueue(row, isActive ? CatalogMutationType.Activate : CatalogMutationType.Deactivate,
            row.Revision, new { isActive });
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// An empty or whitespace type falls back to "percentage", the same default Validate uses.
    /// </summary>
    public static PromotionDraft DraftFrom(SnapshotPromotion row) => new(
        row.Name, string.IsNullOrWhiteSpace(row.Type) ? "percentage" : row.Type, row.Value,
        row.MaxDiscount, row.MinBasket, row.StartsAt, row.EndsAt,
        CatalogCsv.Ints(row.DaysOfWeekCsv), row.StartTime, row.EndTime,
        CatalogCsv.Longs(row.ApplicableCategoriesCsv),
        row.OfflineAllowed, row.UsageLimit, row.UsagePerCustomer, row.FirstTimeOnly,
        row.Priority, row.IsActive);

    /// <summary>Kayıttan tam durum satırı.</summary>
    public static PromotionStateInput Describe(SnapshotPromotion row) => new(
        row.Id, row.PublicId, row.Revision, row.Name, row.Type, row.Value,
        row.MaxDiscount, row.MinBasket, row.StartsAt, row.EndsAt,
        CatalogCsv.Ints(row.DaysOfWeekCsv), row.StartTime, row.EndTime,
        CatalogCsv.Longs(row.ApplicableCategoriesCsv), row.OfflineAllowed,
        row.UsageLimit, row.UsagePerCustomer, row.FirstTimeOnly, row.Priority, row.IsActive);

    /// <summary>Kayıt bütünlüğü doğrulaması.</summary>
    public static PromotionDraft Validate(PromotionDraft draft)
    {
        // A null name becomes empty and then fails the required check.
        var name = (draft.Name ?? string.Empty).Trim();
        if (name.Length == 0) throw new CatalogValidationException("Promosyon adı gerekli.");
        if (name.Length > 255) throw new CatalogValidationException("Promosyon adı en fazla 255 karakter olabilir.");

        var type = CatalogCsv.Trimmed(draft.Type) ?? "percentage";
        if (!ValidTypes.Contains(type))
            throw new CatalogValidationException("İndirim tipi 'percentage' ya da 'fixed' olmalı.");
        if (draft.Value < 0) throw new CatalogValidationException("İndirim değeri negatif olamaz.");
        // Only percentages are capped at 100. A fixed amount has no upper bound here.
        if (type == "percentage" && draft.Value > 100)
            throw new CatalogValidationException("Yüzde indirim 100'den büyük olamaz.");
        // A null MaxDiscount or MinBasket passes these checks, because the pattern matches only a
        // value below zero.
        if (draft.MaxDiscount is < 0) throw new CatalogValidationException("Üst sınır negatif olamaz.");
        if (draft.MinBasket is < 0) throw new CatalogValidationException("Alt sepet tutarı negatif olamaz.");

        var days = CatalogCsv.Normalize(draft.DaysOfWeek);
        if (days is not null && days.Any(d => !CampaignDays.IsValidIso(d)))
            throw new CatalogValidationException("Gün seçimi geçersiz (Pazartesi=1 … Pazar=7).");

        var start = CatalogCsv.Time(draft.StartTime, "Başlangıç saati");
        var end = CatalogCsv.Time(draft.EndTime, "Bitiş saati");
        // The time window must have both ends or neither. A start of 09:00 with no end throws.
        if ((start is null) != (end is null))
            throw new CatalogValidationException("Saat aralığı için hem başlangıç hem bitiş saati girin.");

        // Date order is checked only when both dates are set. Equal start and end dates are
        // allowed.
        if (draft.StartsAt is { } s && draft.EndsAt is { } e && e < s)
            throw new CatalogValidationException("Bitiş tarihi başlangıç tarihinden önce olamaz.");

        var categories = CatalogCsv.Normalize(draft.ApplicableCategories);
        // Any category id of zero or below is rejected.
        if (categories is not null && categories.Any(id => id <= 0))
            throw new CatalogValidationException("Yalnız cloud'a ulaşmış ürün grupları seçilebilir.");

        if (draft.UsageLimit is { } limit && limit < 1) throw new CatalogValidationException("Toplam kullanım sınırı en az 1 olmalı.");
        if (draft.UsagePerCustomer is { } per && per < 1) throw new CatalogValidationException("Müşteri başına kullanım sınırı en az 1 olmalı.");
        if (draft.Priority < 0) throw new CatalogValidationException("Öncelik negatif olamaz.");

        // Returns a copy with the normalized values. The fields not listed here pass through
        // unchanged.
        return draft with { Name = name, Type = type, DaysOfWeek = days, StartTime = start, EndTime = end, ApplicableCategories = categories };
    }

    private void Enqueue(SnapshotPromotion row, CatalogMutationType type, int? baseRevision, object payload)
        => db.CatalogMutations.Add(ProductEditorService.NewMutation(
            "promotion", row.PublicId, row.Id, type, baseRevision, payload));

    private async Task<SnapshotPromotion> LoadAsync(long promotionId, CancellationToken ct)
    {
        var row = await db.Promotions.FindAsync([promotionId], ct)
                  ?? throw new CatalogValidationException("Promosyon bulunamadı.");
        // A row loaded without a public id gets one here. The next SaveChangesAsync stores it, so
        // every queued mutation has a public id.
        row.PublicId ??= ProductEditorService.NewPublicId();
        return row;
    }

    private async Task GuardNameAsync(string name, long? exceptId, CancellationToken ct)
    {
        // Pulls every id and name into memory and compares trimmed names ignoring case. On create,
        // exceptId is null, so every row counts.
        var rows = await db.Promotions.Select(p => new { p.Id, p.Name }).ToListAsync(ct);
        if (rows.Any(p => p.Id != exceptId && string.Equals(p.Name.Trim(), name, StringComparison.InvariantCultureIgnoreCase)))
            throw new CatalogValidationException("Bu isimde bir promosyon zaten var.");
    }

    private async Task<long> NextLocalIdAsync(CancellationToken ct)
    {
        var min = await db.Promotions.MinAsync(p => (long?)p.Id, ct) ?? 0L;
        // Local ids always go below both zero and the current minimum. A minimum of 5 gives -1, a
        // minimum of -3 gives -4, and an empty table gives -1.
        return Math.Min(min, 0L) - 1L;
    }

    /// <summary>
    /// Lists are stored as CSV columns through CatalogCsv.From. Identity and revision fields are
    /// never overwritten.
    /// </summary>
    private static void Apply(SnapshotPromotion row, PromotionDraft d)
    {
        row.Name = d.Name;
        row.Type = d.Type;
        row.Value = d.Value;
        row.MaxDiscount = d.MaxDiscount;
        row.MinBasket = d.MinBasket;
        row.StartsAt = d.StartsAt;
        row.EndsAt = d.EndsAt;
        row.DaysOfWeekCsv = CatalogCsv.From(d.DaysOfWeek);
        row.StartTime = d.StartTime;
        row.EndTime = d.EndTime;
        row.ApplicableCategoriesCsv = CatalogCsv.From(d.ApplicableCategories);
        row.OfflineAllowed = d.OfflineAllowed;
        row.UsageLimit = d.UsageLimit;
        row.UsagePerCustomer = d.UsagePerCustomer;
        row.FirstTimeOnly = d.FirstTimeOnly;
        row.Priority = d.Priority;
        row.IsActive = d.IsActive;
    }

    /// <summary>
    /// Date fields are converted with CatalogCsv.Instant. The other fields keep their draft names.
    /// Ids travel through NewMutation's arguments instead of this body.
    /// </summary>
    private static object Body(PromotionDraft d) => new
    {
        d.Name, d.Type, d.Value, d.MaxDiscount, d.MinBasket,
        startsAt = CatalogCsv.Instant(d.StartsAt),
        endsAt = CatalogCsv.Instant(d.EndsAt),
        d.DaysOfWeek, d.StartTime, d.EndTime, d.ApplicableCategories,
        d.OfflineAllowed, d.UsageLimit, d.UsagePerCustomer, d.FirstTimeOnly,
        d.Priority, d.IsActive,
    };
}
