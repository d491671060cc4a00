/*
 * Holds the editable text and flags of a happy-hour or birthday customer campaign. It loads them
 * from a CustomerCampaignManageView, compares two drafts to detect unsaved changes, and validates
 * them into a CustomerCampaignDraft. Parse reuses PromotionFormDraft's trimming, money and
 * clock-time helpers, so both editors reject input the same way and collect each problem as a
 * CatalogFieldError keyed by the Field constants. Every check runs, and a draft is returned only
 * when the error list stays empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Customer campaign draft: a birthday/happy-hour promotion with a
/// discount percent, days, time-of-day and date window.
/// </summary>
public sealed class CustomerCampaignFormDraft
{
    /// <remarks>Field keys shared with the controller.</remarks>
    public const string FieldName = "name";
    /// <summary>Field key.</summary>
    public const string FieldType = "type";
    /// <summary>Field key.</summary>
    public const string FieldDiscountPercent = "discountPercent";
    /// <summary>Field key.</summary>
    public const string FieldStartTime = "startTime";
    /// <summary>Field key.</summary>
    public const string FieldEndTime = "endTime";
    /// <summary>The campaign date window (error attach point).</summary>
    public const string FieldDates = "startsOn";

    /// <summary>Campaign name.</summary>
    public string Name { get; set; } = string.Empty;
    /// <summary>'happy_hour' or 'birthday'.</summary>
    public string Type { get; set; } = "happy_hour";
    /// <summary>Money text for the discount percent (0-100).</summary>
    public string DiscountPercent { get; set; } = string.Empty;
    /// <summary>Active days-of-week; empty = every day.</summary>
    public IReadOnlyList<int> DayIndexes { get; set; } = Array.Empty<int>();
    /// <summary>'HH:MM' start; blank = any time of day.</summary>
    public string StartTime { get; set; } = string.Empty;
    /// <summary>'HH:MM' end; blank = any time of day.</summary>
    public string EndTime { get; set; } = string.Empty;
    /// <summary>Date window start; null = open.</summary>
    public DateTimeOffset? StartsOn { get; set; }
    /// <summary>Date window end; null = open.</summary>
    public DateTimeOffset? EndsOn { get; set; }
    /// <summary>Stacks with the first-visit discount.</summary>
    public bool StacksWithVisitDiscount { get; set; } = true;
    /// <summary>Active.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>A blank draft — always on.</summary>
    public static CustomerCampaignFormDraft NewDefault() => new();

    /// <summary>Starts an edit from the server entity.</summary>
    public static CustomerCampaignFormDraft From(CustomerCampaignManageView campaign) =>
        new()
        {
            Name = campaign.Name,
            Type = string.IsNullOrWhiteSpace(campaign.Type) ? "happy_hour" : campaign.Type,
            DiscountPercent = TariffFormDraft.MoneyField(campaign.DiscountPercent),
            DayIndexes = CampaignDays.IndexesFromCarbon(campaign.DaysOfWeek),
            StartTime = campaign.StartTime ?? string.Empty,
            EndTime = campaign.EndTime ?? string.Empty,
            StartsOn = campaign.StartsOn,
            EndsOn = campaign.EndsOn,
            StacksWithVisitDiscount = campaign.StacksWithVisitDiscount,
            IsActive = campaign.IsActive,
        };

    /// <summary>Whether two drafts hold the same values.</summary>
    public bool SameAs(CustomerCampaignFormDraft other) =>
        string.Equals(Name, other.Name, StringComparison.Ordinal)
        && string.Equals(Type, other.Type, StringComparison.Ordinal)
        && string.Equals(DiscountPercent, other.DiscountPercent, StringComparison.Ordinal)
        && DayIndexes.SequenceEqual(other.DayIndexes)
        && string.Equals(StartTime, other.StartTime, StringComparison.Ordinal)
        && string.Equals(EndTime, other.EndTime, StringComparison.Ordinal)
        && StartsOn == other.StartsOn
        && EndsOn == other.EndsOn
        && StacksWithVisitDiscount == other.StacksWithVisitDiscount
        && IsActive == other.IsActive;

    /// <summary>Reads and validates the draft.</summary>
    public CustomerCampaignFormResult Parse()
    {
        // Errors accumulate across all checks so the form can show every problem at once; the
        // final count decides the outcome.
        var errors = new List<CatalogFieldError>();

        // A whitespace-only name trims to null and falls to the empty string, so it counts as
        // missing. The 255 limit applies to the trimmed length.
        var name = PromotionFormDraft.Trimmed(Name) ?? string.Empty;
        if (name.Length == 0)
        {
            errors.Add(new CatalogFieldError(FieldName, "Kampanya adı gerekli."));
        }
        else if (name.Length > 255)
        {
            errors.Add(new CatalogFieldError(FieldName, "Kampanya adı en fazla 255 karakter olabilir."));
        }

        // A blank type falls back to happy_hour instead of failing. The pattern match is
        // case-sensitive, so any other text, including different casing, is rejected.
        var type = PromotionFormDraft.Trimmed(Type) ?? "happy_hour";
        if (type is not ("happy_hour" or "birthday"))
        {
            errors.Add(new CatalogFieldError(FieldType, "Kampanya tipi 'Mutlu saat' ya da 'Doğum günü' olmalı."));
        }

        // An unreadable amount already gets one field error from Money. Substituting 0 keeps the
        // range check below from adding a second error for the same field.
        var discount = PromotionFormDraft.Money(DiscountPercent, FieldDiscountPercent,
            "İndirim yüzdesi", errors) ?? 0;
        // Both bounds are inclusive: 0 and 100 pass, 100.01 fails.
        if (discount is < 0 or > 100)
        {
            errors.Add(new CatalogFieldError(FieldDiscountPercent, "İndirim yüzdesi 0-100 aralığında olmalı."));
        }

        // Both times are parsed even for birthday campaigns, so malformed text still reports its
        // own format error.
        var isBirthday = type == "birthday";
        var startTime = PromotionFormDraft.OptionalTime(StartTime, FieldStartTime, "Başlangıç saati", errors);
        var endTime = PromotionFormDraft.OptionalTime(EndTime, FieldEndTime, "Bitiş saati", errors);
        // Birthday campaigns take no time window at all. A happy hour needs both ends or neither.
        // Either error is attached to the start-time field.
        if (isBirthday)
        {
            if (startTime is not null || endTime is not null)
            {
                errors.Add(new CatalogFieldError(FieldStartTime, "Doğum günü kampanyasında saat aralığı girilmez."));
            }
        }
        else if ((startTime is null) != (endTime is null))
        {
            errors.Add(new CatalogFieldError(FieldStartTime, "Saat aralığı için hem başlangıç hem bitiş saati girin."));
        }

        // Compared only when both dates are set. An open end on either side passes, and equal
        // dates are allowed.
        if (StartsOn is { } startsOn && EndsOn is { } endsOn && endsOn < startsOn)
        {
            errors.Add(new CatalogFieldError(FieldDates, "Bitiş tarihi başlangıç tarihinden önce olamaz."));
        }

        // Any error returns a null draft with the full list, so callers must check the draft
        // before saving.
        if (errors.Count > 0)
        {
            return new CustomerCampaignFormResult(null, errors);
        }

        // Day indexes go out through CampaignDays.ToCarbon, the counterpart of the
        // IndexesFromCarbon call in From. Birthday times are forced to null in the saved draft.
        return new CustomerCampaignFormResult(new CustomerCampaignDraft(
            Name: name,
            Type: type,
            DiscountPercent: discount,
            DaysOfWeek: CampaignDays.ToCarbon(DayIndexes),
            StartTime: isBirthday ? null : startTime,
            EndTime: isBirthday ? null : endTime,
            StartsOn: StartsOn,
            EndsOn: EndsOn,
            StacksWithVisitDiscount: StacksWithVisitDiscount,
            IsActive: IsActive), Array.Empty<CatalogFieldError>());
    }
}
