/*
 * Holds the shared names, codes and messages for saving loyalty and visit-discount settings, along
 * with the rules that check and compare those settings. Validators return the first failing rule
 * as a Turkish message, or null when everything is valid. They check range before decimal places,
 * so an out-of-range value reports its range. The dirty checks compare a saved copy with the form
 * and treat a missing saved copy as clean. The text helpers build tr-TR formatted rate and example
 * lines for the form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RalteTor.Edge.Shared;

/// <summary>Sadakat ve ziyaret indirimi ayarlarının sözleşmesi ve doğrulaması.</summary>
public static class LoyaltySettingsContract
{
    public const string LoyaltyProgramEntity = "loyaltyProgram";
    public const string VisitDiscountProgramEntity = "visitDiscountProgram";
    public const string PublicId = "program";
    public const string OperationType = "update";
    public const string ApproverPermission = "catalog.manage";

    public const string Offline = "offline";
    public const string RevisionConflict = "revision_conflict";

    public const string ApprovalRequired = "APPROVAL_REQUIRED";
    public const string ApprovalInvalid = "APPROVAL_INVALID";
    public const string ApprovalLocked = "APPROVAL_LOCKED";
    public const string ApprovalCodeNotSet = "APPROVAL_CODE_NOT_SET";
    public const string Validation = "VALIDATION";

    public const string OfflineMessage = "İnternet bağlantısı gerekli — ayar kaydedilmedi. Bağlantı gelince tekrar kaydedin.";
    public const string ConflictMessage = "Bu ayar başka yerden değişmiş; güncel hali yüklendi, değişikliğiniz formda duruyor.";

    /// <summary>Sayı alanlarının ondalık hassasiyeti.</summary>
    public const int PointsPerCurrencyScale = 2;

    public const int PointValueScale = 4;
    public const int DiscountPercentScale = 2;

    /// <summary>Aralık ve ondalık basamak kontrolü; geçerliyse null.</summary>
    public static string? ValidateLoyalty(LoyaltyProgramPayload payload)
    {
        // Bounds are inclusive: 0.01 and 100 pass, while 0.009 fails here before the decimal-place
        // check runs.
        if (payload.PointsPerCurrency is < 0.01m or > 100m)
        {
            return "\"1 TL harcamada kaç puan\" 0,01 ile 100 arasında olmalı.";
        }

        if (!FitsScale(payload.PointsPerCurrency, PointsPerCurrencyScale))
        {
            return $"\"1 TL harcamada kaç puan\" en fazla {PointsPerCurrencyScale} ondalık basamak olabilir.";
        }

        if (payload.PointValue is < 0.0001m or > 10m)
        {
            return "\"1 puanın değeri\" 0,0001 ile 10 TL arasında olmalı.";
        }

        if (!FitsScale(payload.PointValue, PointValueScale))
        {
            return $"\"1 puanın değeri\" en fazla {PointValueScale} ondalık basamak olabilir.";
        }

        if (payload.MinPointsToRedeem is < 1 or > 10000)
        {
            return "\"En az kaç puanla kullanılır\" 1 ile 10.000 arasında olmalı.";
        }

        return null;
    }

    /// <summary>Değer verilen ondalık basamak sayısına sığıyor mu.</summary>
    public static bool FitsScale(decimal value, int scale) => decimal.Round(value, scale) == value;

    public static string? ValidateVisitDiscount(VisitDiscountProgramPayload payload)
    {
        // Null tiers count as an empty list, which is valid.
        var tiers = payload.Tiers ?? Array.Empty<VisitDiscountTierPayload>();

        // Returns on the first bad tier, so the duplicate check below runs only once every tier is
        // valid on its own.
        foreach (var tier in tiers)
        {
            if (tier.VisitNumber is < 1 or > 100)
            {
                return "Ziyaret numarası 1 ile 100 arasında olmalı.";
            }

            if (tier.DiscountPercent is < 0 or > 100)
            {
                return "İndirim yüzdesi 0 ile 100 arasında olmalı.";
            }

            if (!FitsScale(tier.DiscountPercent, DiscountPercentScale))
            {
                return $"İndirim yüzdesi en fazla {DiscountPercentScale} ondalık basamak olabilir.";
            }
        }

        // GroupBy keeps first-seen order, so with visit numbers 2, 3, 2, 3 the message names visit
        // 2.
        var duplicated = tiers.GroupBy(t => t.VisitNumber).FirstOrDefault(g => g.Count() > 1);
        return duplicated is null
            ? null
            : $"{duplicated.Key}. ziyaret için iki kademe var — birini silin.";
    }

    /// <summary>Yanıttaki revizyon yoksa 0 sayılır; gösterilenle hangisi büyükse o kullanılır.</summary>
    public static int NextBaseRevision(int? replyRevision, int shownRevision) =>
        Math.Max(replyRevision ?? 0, shownRevision);

    public static bool TryParseNumber(string? text, out decimal value)
    {
        // The comma becomes a dot and thousands separators are not allowed, so both "1,5" and
        // "1.5" read as 1.5, and any dot or comma is taken as the decimal point. Empty or blank
        // input returns false with value 0.
        var normalized = (text ?? "").Trim().Replace(',', '.');
        value = 0;
        return normalized.Length > 0
            && decimal.TryParse(
                normalized,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out value);
    }

    /// <summary>Oran metni: 1 TL'de kazanılan puan, puan değeri ve geri kazanım yüzdesi.</summary>
    public static string RateText(decimal pointsPerCurrency, decimal pointValue)
    {
        var culture = CultureInfo.GetCultureInfo("tr-TR");
        // Cashback is points per TL times point value, expressed as a percentage: 5 points at
        // ₺0.01 gives 5 × 0.01 × 100 = 5%.
        var cashbackPercent = pointsPerCurrency * pointValue * 100m;
        return $"1 TL = {pointsPerCurrency.ToString("0.##", culture)} puan, 1 puan = ₺{pointValue.ToString("0.####", culture)} (geri kazanım %{cashbackPercent.ToString("0.##", culture)})";
    }

    /// <summary>Hazır oran seçenekleri; tam eşleşmeyen oran "özel" sayılır.</summary>
    public static readonly IReadOnlyList<int> RatePresets = new[] { 1, 3, 5 };

    public const decimal PresetPointValue = 0.01m;

    public static int? RatePresetFor(decimal pointsPerCurrency, decimal pointValue)
    {
        // Matching uses decimal equality, which ignores trailing zeros. So 3.00 points at 0.0100
        // maps to preset 3, while 3 points at 0.02 counts as custom and returns null.
        if (pointValue != PresetPointValue)
        {
            return null;
        }

        foreach (var preset in RatePresets)
        {
            if (pointsPerCurrency == preset)
            {
                return preset;
            }
        }

        return null;
    }

    /// <summary>Kayıtlı hali yoksa form kirli sayılmaz.</summary>
    public static bool IsLoyaltyFormDirty(LoyaltyProgramPayload? saved, LoyaltyProgramPayload form) =>
        saved is not null && saved != form;

    /// <summary>Kademe sırası önemsizdir; karşılaştırma sıralanmış kademelerle yapılır.</summary>
    public static bool IsVisitFormDirty(VisitDiscountProgramPayload? saved, VisitDiscountProgramPayload? form)
    {
        // With no saved copy there is nothing to compare against, so the form is clean. A saved
        // copy with no form counts as changed.
        if (saved is null)
        {
            return false;
        }

        if (form is null)
        {
            return true;
        }

        return saved.IsActive != form.IsActive
            || saved.HoldLastTier != form.HoldLastTier
            || !OrderedTiers(saved.Tiers).SequenceEqual(OrderedTiers(form.Tiers));
    }

    /// <summary>
    /// Sorting by visit number and then by percent makes tier order irrelevant; the tiers are then
    /// compared by record value equality.
    /// </summary>
    private static IEnumerable<VisitDiscountTierPayload> OrderedTiers(IReadOnlyList<VisitDiscountTierPayload>? tiers) =>
        (tiers ?? Array.Empty<VisitDiscountTierPayload>()).OrderBy(t => t.VisitNumber).ThenBy(t => t.DiscountPercent);

    /// <summary>
    /// A null saved state is treated as matching the form. Unchanged and active gives no note, and
    /// unchanged and inactive gives the caller's closed note. A change gives the open or close
    /// notice.
    /// </summary>
    public static string? ProgramSwitchNote(bool? savedActive, bool formActive, string closedNote) =>
        (savedActive ?? formActive) == formActive
            ? formActive ? null : closedNote
            : formActive
                ? "Kaydet'e basınca program açılır."
                : "Kaydet'e basınca program kapanır.";

    public static string ExampleText(decimal pointsPerCurrency, decimal pointValue)
    {
        var culture = CultureInfo.GetCultureInfo("tr-TR");
        // Works on a 100 TL spend: 1 point per TL at ₺0.01 gives 100 points worth ₺1.
        var totalPoints = 100m * pointsPerCurrency;
        var moneyBack = totalPoints * pointValue;
        return $"100 TL harcayan {totalPoints.ToString("0.##", culture)} puan kazanır = ₺{moneyBack.ToString("0.##", culture)}";
    }
}
