/*
 * Holds the editable state of a discount promotion and turns it into a PromotionDraft. That state
 * covers rule values as money and count text, a date window, days, an optional time-of-day window,
 * categories and usage limits. From fills a draft from a PromotionManageView, converting numbers
 * to text with TariffFormDraft's field formatters. SameAs compares drafts by ordinal text and
 * ordered sequences to detect unsaved edits. Parse validates every field and returns either a
 * draft or the collected field errors. The internal helpers at the end also back
 * CustomerCampaignFormDraft, so changing their blank handling or messages changes both editors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Campaign editor draft: rules, date window, categories and usage limits,
/// plus the time-of-day window that turns it into a happy-hour.
/// </summary>
public sealed class PromotionFormDraft
{
    /// <remarks>Field keys shared with the controller, so errors attach
    /// to the matching form fields.</remarks>
    public const string FieldName = "name";
    /// <summary>Field key.</summary>
    public const string FieldType = "type";
    /// <summary>Field key.</summary>
    public const string FieldValue = "value";
    /// <summary>Field key.</summary>
    public const string FieldMaxDiscount = "maxDiscount";
    /// <summary>Field key.</summary>
    public const string FieldMinBasket = "minBasket";
    /// <summary>Field key.</summary>
    public const string FieldStartTime = "startTime";
    /// <summary>Field key.</summary>
    public const string FieldEndTime = "endTime";
    /// <summary>Field key.</summary>
    public const string FieldUsageLimit = "usageLimit";
    /// <summary>Field key.</summary>
    public const string FieldUsagePerCustomer = "usagePerCustomer";
    /// <summary>Field key.</summary>
    public const string FieldPriority = "priority";
    /// <summary>The campaign date window (error attach point).</summary>
    public const string FieldDates = "startsAt";

    /// <summary>Campaign name.</summary>
    public string Name { get; set; } = string.Empty;
    /// <summary>'percentage' or 'fixed'.</summary>
    public string Type { get; set; } = "percentage";
    /// <summary>Money text for the discount value.</summary>
    public string Value { get; set; } = string.Empty;
    /// <summary>Money text — blank means "no cap".</summary>
    public string MaxDiscount { get; set; } = string.Empty;
    /// <summary>Money text — blank means "no minimum".</summary>
    public string MinBasket { get; set; } = string.Empty;
    /// <summary>When the campaign starts; null = right away.</summary>
    public DateTimeOffset? StartsAt { get; set; }
    /// <summary>When the campaign ends; null = open-ended.</summary>
    public DateTimeOffset? EndsAt { get; set; }
    /// <summary>Active days-of-week; empty = every day.</summary>
    public IReadOnlyList<int> DayIndexes { get; set; } = Array.Empty<int>();
    /// <summary>'HH:MM' happy-hour start; blank = any time of day.</summary>
    public string StartTime { get; set; } = string.Empty;
    /// <summary>'HH:MM' happy-hour end; blank = any time of day.</summary>
    public string EndTime { get; set; } = string.Empty;
    /// <summary>Category ids; empty = applies to all.</summary>
    public IReadOnlyList<long> CategoryIds { get; set; } = Array.Empty<long>();
    /// <summary>Whether it works with no connection.</summary>
    public bool OfflineAllowed { get; set; }
    /// <summary>Total redemptions; empty = unlimited.</summary>
    public string UsageLimit { get; set; } = string.Empty;
    /// <summary>Per-customer redemptions; empty = unlimited.</summary>
    public string UsagePerCustomer { get; set; } = string.Empty;
    /// <summary>First-time usage only.</summary>
    public bool FirstTimeOnly { get; set; }
    /// <summary>Sort weight.</summary>
    public string Priority { get; set; } = "0";
    /// <summary>Active.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// A blank draft — every day, any time of day, active.
    /// </summary>
    public static PromotionFormDraft NewDefault() => new();

    /// <summary>Starts an edit from the server entity.</summary>
    public static PromotionFormDraft From(PromotionManageView promotion)
    {
        // Name, type and value are set first. Type falls back to percentage when the server sends
        // blank text.
        var draft = new PromotionFormDraft
        {
            Name = promotion.Name,
            Type = string.IsNullOrWhiteSpace(promotion.Type) ? "percentage" : promotion.Type,
            Value = TariffFormDraft.MoneyField(promotion.Value),
        };
        // A missing cap or minimum becomes empty text, which OptionalMoney in Parse reads back as
        // null, meaning no cap or no minimum.
        draft.MaxDiscount = promotion.MaxDiscount is { } maxDiscount
            ? TariffFormDraft.MoneyField(maxDiscount) : string.Empty;
        draft.MinBasket = promotion.MinBasket is { } minBasket
            ? TariffFormDraft.MoneyField(minBasket) : string.Empty;
        draft.StartsAt = promotion.StartsAt;
        draft.EndsAt = promotion.EndsAt;
        // Days are converted with CampaignDays.IndexesFromIso here, and Parse converts them back
        // with ToIso.
        draft.DayIndexes = CampaignDays.IndexesFromIso(promotion.DaysOfWeek);
        draft.StartTime = promotion.StartTime ?? string.Empty;
        draft.EndTime = promotion.EndTime ?? string.Empty;
        // The spread builds a new collection, so later edits to the draft's category list do not
        // alias the view's collection.
        draft.CategoryIds = [.. promotion.ApplicableCategories];
        draft.OfflineAllowed = promotion.OfflineAllowed;
        // Limits are written as culture-independent text. A null limit becomes empty text, which
        // Parse reads back as unlimited.
        draft.UsageLimit = promotion.UsageLimit?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        draft.UsagePerCustomer = promotion.UsagePerCustomer?.ToString(CultureInfo.InvariantCulture)
                                 ?? string.Empty;
        draft.FirstTimeOnly = promotion.FirstTimeOnly;
        // Parse reads priority with the required Count, so this text must not end up blank.
        draft.Priority = TariffFormDraft.CountField(promotion.Priority);
        draft.IsActive = promotion.IsActive;
        return draft;
    }

    /// <summary>Whether two drafts hold the same values (change detection).</summary>
    public bool SameAs(PromotionFormDraft other) =>
        string.Equals(Name, other.Name, StringComparison.Ordinal)
        && string.Equals(Type, other.Type, StringComparison.Ordinal)
        && string.Equals(Value, other.Value, StringComparison.Ordinal)
        && string.Equals(MaxDiscount, other.MaxDiscount, StringComparison.Ordinal)
        && string.Equals(MinBasket, other.MinBasket, StringComparison.Ordinal)
        && StartsAt == other.StartsAt
        && EndsAt == other.EndsAt
        && DayIndexes.SequenceEqual(other.DayIndexes)
        && string.Equals(StartTime, other.StartTime, StringComparison.Ordinal)
        && string.Equals(EndTime, other.EndTime, StringComparison.Ordinal)
        && CategoryIds.SequenceEqual(other.CategoryIds)
        && OfflineAllowed == other.OfflineAllowed
        && string.Equals(UsageLimit, other.UsageLimit, StringComparison.Ordinal)
        && string.Equals(UsagePerCustomer, other.UsagePerCustomer, StringComparison.Ordinal)
        && FirstTimeOnly == other.FirstTimeOnly
        && string.Equals(Priority, other.Priority, StringComparison.Ordinal)
        && IsActive == other.IsActive;

    /// <summary>Reads and validates the draft.</summary>
    public PromotionFormResult Parse()
    {
        // Each check appends here instead of returning early, so one Parse call reports every
        // invalid field.
        var errors = new List<CatalogFieldError>();

        // A whitespace-only name counts as missing. The 255 limit is measured after trimming.
        var name = Trimmed(Name) ?? string.Empty;
        if (name.Length == 0)
        {
            errors.Add(new CatalogFieldError(FieldName, "Promosyon adı gerekli."));
        }
        else if (name.Length > 255)
        {
            errors.Add(new CatalogFieldError(FieldName, "Promosyon adı en fazla 255 karakter olabilir."));
        }

        // A blank type defaults to percentage. The match is case-sensitive, so "Fixed" is
        // rejected.
        var type = Trimmed(Type) ?? "percentage";
        if (type is not ("percentage" or "fixed"))
        {
            errors.Add(new CatalogFieldError(FieldType, "İndirim tipi 'Yüzde' ya da 'Tutar' olmalı."));
        }

        // A parse failure has already recorded an error. Falling back to 0 keeps the sign and
        // percent checks quiet for that field.
        var value = Money(Value, FieldValue, "İndirim değeri", errors) ?? 0;
        // The else-if yields at most one value error. The 100 cap applies only to the percentage
        // type: a fixed amount of 250 passes, and so does a percentage of exactly 100.
        if (value < 0)
        {
            errors.Add(new CatalogFieldError(FieldValue, "İndirim değeri negatif olamaz."));
        }
        else if (type == "percentage" && value > 100)
        {
            errors.Add(new CatalogFieldError(FieldValue, "Yüzde indirim 100'den büyük olamaz."));
        }

        // Null (blank) never matches the negative pattern, so an absent cap passes. Zero is
        // accepted.
        var maxDiscount = OptionalMoney(MaxDiscount, FieldMaxDiscount, "Üst sınır", errors);
        if (maxDiscount is < 0)
        {
            errors.Add(new CatalogFieldError(FieldMaxDiscount, "Üst sınır negatif olamaz."));
        }

        var minBasket = OptionalMoney(MinBasket, FieldMinBasket, "Alt sepet tutarı", errors);
        if (minBasket is < 0)
        {
            errors.Add(new CatalogFieldError(FieldMinBasket, "Alt sepet tutarı negatif olamaz."));
        }

        // Each time is first checked on its own. A window then needs both ends or neither, and the
        // pairing error is placed on the start-time field.
        var startTime = OptionalTime(StartTime, FieldStartTime, "Başlangıç saati", errors);
        var endTime = OptionalTime(EndTime, FieldEndTime, "Bitiş saati", errors);
        if ((startTime is null) != (endTime is null))
        {
            errors.Add(new CatalogFieldError(FieldStartTime, "Saat aralığı için hem başlangıç hem bitiş saati girin."));
        }

        // Compared only when both ends exist. Equal instants pass.
        if (StartsAt is { } startsAt && EndsAt is { } endsAt && endsAt < startsAt)
        {
            errors.Add(new CatalogFieldError(FieldDates, "Bitiş tarihi başlangıç tarihinden önce olamaz."));
        }

        // Blank stays null for unlimited and skips the minimum check. A given limit must be at
        // least 1, so 0 is an error.
        var usageLimit = OptionalCount(UsageLimit, FieldUsageLimit, "Toplam kullanım sınırı", errors);
        if (usageLimit is < 1)
        {
            errors.Add(new CatalogFieldError(FieldUsageLimit, "Toplam kullanım sınırı en az 1 olmalı."));
        }

        var usagePerCustomer = OptionalCount(UsagePerCustomer, FieldUsagePerCustomer,
            "Müşteri başına sınır", errors);
        if (usagePerCustomer is < 1)
        {
            errors.Add(new CatalogFieldError(FieldUsagePerCustomer, "Müşteri başına sınır en az 1 olmalı."));
        }

        // Priority is required: blank text fails Count and yields an error rather than defaulting,
        // even though new drafts start at "0".
        var priority = Count(Priority, FieldPriority, "Öncelik", errors) ?? 0;
        if (priority < 0)
        {
            errors.Add(new CatalogFieldError(FieldPriority, "Öncelik negatif olamaz."));
        }

        // With any error the draft is null, and the caller gets the full list instead.
        if (errors.Count > 0)
        {
            return new PromotionFormResult(null, errors);
        }

        // An empty category list is sent as null (applies to all); otherwise a new copy of the ids
        // is sent. Days go out through CampaignDays.ToIso.
        return new PromotionFormResult(new PromotionDraft(
            Name: name,
            Type: type,
            Value: value,
            MaxDiscount: maxDiscount,
            MinBasket: minBasket,
            StartsAt: StartsAt,
            EndsAt: EndsAt,
            DaysOfWeek: CampaignDays.ToIso(DayIndexes),
            StartTime: startTime,
            EndTime: endTime,
            ApplicableCategories: CategoryIds.Count == 0 ? null : [.. CategoryIds],
            OfflineAllowed: OfflineAllowed,
            UsageLimit: usageLimit,
            UsagePerCustomer: usagePerCustomer,
            FirstTimeOnly: FirstTimeOnly,
            Priority: priority,
            IsActive: IsActive), Array.Empty<CatalogFieldError>());
    }

    // ---- shared field parsing ----

    /// <summary>Trims; null when empty.</summary>
    internal static string? Trimmed(string? value)
    {
        // Null and whitespace-only input both end as null, which the Optional helpers treat as
        // blank.
        if (value is null)
        {
            return null;
        }

        var trimmed = value.Trim();
        return trimmed.Length == 0 ? null : trimmed;
    }

    /// <summary>Required money text; a field error + null when unusable.</summary>
    internal static decimal? Money(string text, string field, string label,
        List<CatalogFieldError> errors)
    {
        // What counts as a valid amount is decided by TariffFormDraft.TryMoney, which receives the
        // raw, untrimmed text.
        if (TariffFormDraft.TryMoney(text, out var amount))
        {
            return amount;
        }

        // The message is built from the label, so each field gets its own wording.
        errors.Add(new CatalogFieldError(field, label + " için geçerli bir tutar girin."));
        return null;
    }

    /// <summary>Optional money text — blank is null.</summary>
    internal static decimal? OptionalMoney(string text, string field, string label,
        List<CatalogFieldError> errors) =>
        Trimmed(text) is null ? null : Money(text, field, label, errors);

    /// <summary>Required whole count; a field error + null when unusable.</summary>
    internal static int? Count(string text, string field, string label, List<CatalogFieldError> errors)
    {
        // Same contract as Money, with TariffFormDraft.TryCount deciding what counts as a whole
        // number.
        if (TariffFormDraft.TryCount(text, out var count))
        {
            return count;
        }

        errors.Add(new CatalogFieldError(field, label + " için geçerli bir sayı girin."));
        return null;
    }

    /// <summary>Optional whole count — blank is null.</summary>
    internal static int? OptionalCount(string text, string field, string label,
        List<CatalogFieldError> errors) =>
        Trimmed(text) is null ? null : Count(text, field, label, errors);

    /// <summary>
    /// Optional 'HH:MM' clock time, normalised; null + field error when
    /// bad.
    /// </summary>
    internal static string? OptionalTime(string text, string field, string label,
        List<CatalogFieldError> errors)
    {
        // Blank returns null without an error, meaning no time bound.
        var trimmed = Trimmed(text);
        if (trimmed is null)
        {
            return null;
        }

        // Accepts hh:mm or hh:mm:ss in the invariant culture and rejects any span outside a single
        // day.
        if (!TimeSpan.TryParseExact(trimmed, ["hh\\:mm", "hh\\:mm\\:ss"],
                CultureInfo.InvariantCulture, out var span)
            || span < TimeSpan.Zero || span >= TimeSpan.FromDays(1))
        {
            errors.Add(new CatalogFieldError(field, label + " 'SS:DD' biçiminde olmalı (örn. 14:30)."));
            return null;
        }

        // The result is always hh:mm, so seconds are dropped: "14:30:45" becomes "14:30", and "
        // 08:15 " becomes "08:15".
        return span.ToString(@"hh\:mm", CultureInfo.InvariantCulture);
    }
}
