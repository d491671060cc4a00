/*
 * Holds a tariff form as raw text fields and turns it into a validated TariffDraft. From fills a
 * form from an existing tariff, writing money in the Turkish format and counts as ASCII digits,
 * and the UI then edits the strings. SameAs compares two forms to detect unsaved changes. Parse
 * reads every field through TryMoney and TryCount, checks ranges by the chosen type, and returns
 * either a draft or the full list of field errors. NeedsOpeningFeeConfirmation compares a draft
 * about to be saved against the opening fee text this instance holds.
 */
using System.Globalization;

namespace RalteTor.Edge.Shared;

/// <summary>Tariff create/edit form: raw Turkish text in, validated <see cref="TariffDraft"/> out.</summary>
/// <remarks>
/// The one money field is read by the chosen type (<see cref="VisibleFieldsFor"/>/<see cref="Parse"/>):
/// the hourly rate for hourly tariffs, the package or daily price otherwise.
/// </remarks>
public sealed class TariffFormDraft
{
    /// <summary>
    /// Field keys placed in each TariffFieldError so the form can tie a message to its input; every
    /// error Parse adds uses one of these.
    /// </summary>
    public const string FieldName = "name";

    public const string FieldRate = "rate";
    public const string FieldOpeningFee = "openingFee";
    public const string FieldMinimumMinutes = "minimumMinutes";
    public const string FieldDurationMinutes = "durationMinutes";
    public const string FieldIncrementMinutes = "incrementMinutes";
    public const string FieldIncrementPrice = "incrementPrice";
    public const string FieldMinCharge = "minCharge";
    public const string FieldRoundingStep = "roundingStep";

    /// <summary>
    /// Parse trims this; it is an error if the result is empty or longer than
    /// TariffLimits.MaxNameLength.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Parse keeps this only if it is in ValidTypes and otherwise saves hourly; VisibleFieldsFor
    /// likewise gives any unknown value the hourly layout.
    /// </summary>
    public string Type { get; set; } = "hourly";
    public bool IsActive { get; set; } = true;

    /// <summary>The money field; its label varies by <see cref="Type"/>.</summary>
    public string Rate { get; set; } = string.Empty;

    /// <summary>
    /// Optional like every money field: empty text reads as zero.
    /// </summary>
    public string OpeningFee { get; set; } = string.Empty;

    /// <summary>
    /// Empty text reads as zero; only negative values are rejected.
    /// </summary>
    public string MinimumMinutes { get; set; } = string.Empty;

    /// <summary>Shown for package/daily only.</summary>
    public string DurationMinutes { get; set; } = string.Empty;

    /// <summary>Shown for hourly only.</summary>
    public string IncrementMinutes { get; set; } = string.Empty;

    /// <summary>Shown for hourly only.</summary>
    public string IncrementPrice { get; set; } = string.Empty;

    /// <summary>
    /// Must parse, must not be negative and must stay within TariffLimits.MaxMoney.
    /// </summary>
    public string MinCharge { get; set; } = string.Empty;

    /// <summary>
    /// Parse replaces values outside ValidRoundingTypes with up, without an error.
    /// </summary>
    public string RoundingType { get; set; } = "up";

    /// <summary>Free text accepted.</summary>
    public string RoundingStep { get; set; } = "1";

    /// <summary>
    /// SameAs compares these by count plus set difference, so reordering alone is not a change;
    /// Parse sends null instead of an empty list.
    /// </summary>
    public List<long> CategoryIds { get; set; } = [];

    /// <summary>The opening fee is per ACCOUNT, added on top of every session — entering
    /// it where the operator meant the base charge silently inflates every bill.</summary>
    public const string OpeningFeeWarning =
        "Açılış ücreti her hesaba EK biner — taban ücreti mi kastettiniz?";

    /// <summary>
    /// Starts hourly, active, rounding up with step 1; every empty field parses as zero, so only
    /// the name must be filled before Parse succeeds.
    /// </summary>
    public static TariffFormDraft NewDefault() => new();

    public static TariffFormDraft From(TariffManageView tariff)
    {
        // The single Rate box takes HourlyRate whatever the type. A null duration or increment
        // price becomes empty text, a blank rounding type becomes up, and a step below 1 is raised
        // to 1 so the loaded form passes Parse's step check unchanged. CategoryIds is copied, so
        // editing the form leaves the view's list alone.
        var draft = new TariffFormDraft
        {
            Name = tariff.Name,
            Type = tariff.Type,
            IsActive = tariff.IsActive,
            Rate = MoneyField(tariff.HourlyRate),
            OpeningFee = MoneyField(tariff.OpeningFee),
            MinimumMinutes = CountField(tariff.MinimumMinutes),
            DurationMinutes = tariff.DurationMinutes is { } duration ? CountField(duration) : string.Empty,
            IncrementMinutes = CountField(tariff.IncrementMinutes),
            IncrementPrice = tariff.IncrementPrice is { } incrementPrice ? MoneyField(incrementPrice) : string.Empty,
            MinCharge = MoneyField(tariff.MinCharge),
            RoundingType = string.IsNullOrWhiteSpace(tariff.RoundingType)
                ? "up"
                : tariff.RoundingType,
            RoundingStep = CountField(tariff.RoundingStep < 1 ? 1 : tariff.RoundingStep),
            CategoryIds = [.. tariff.CategoryIds],
        };
        return draft;
    }

    /// <summary>Change detection for the unsaved-work guard — the whole form, so a
    /// category edit counts as much as a price edit.</summary>
    public bool SameAs(TariffFormDraft other) =>
        string.Equals(Name, other.Name, StringComparison.Ordinal) &&
        string.Equals(Type, other.Type, StringComparison.Ordinal) &&
        IsActive == other.IsActive &&
        string.Equals(Rate, other.Rate, StringComparison.Ordinal) &&
        string.Equals(OpeningFee, other.OpeningFee, StringComparison.Ordinal) &&
        string.Equals(MinimumMinutes, other.MinimumMinutes, StringComparison.Ordinal) &&
        string.Equals(DurationMinutes, other.DurationMinutes, StringComparison.Ordinal) &&
        string.Equals(IncrementMinutes, other.IncrementMinutes, StringComparison.Ordinal) &&
        string.Equals(IncrementPrice, other.IncrementPrice, StringComparison.Ordinal) &&
        string.Equals(MinCharge, other.MinCharge, StringComparison.Ordinal) &&
        string.Equals(RoundingType, other.RoundingType, StringComparison.Ordinal) &&
        string.Equals(RoundingStep, other.RoundingStep, StringComparison.Ordinal) &&
        CategoryIds.Count == other.CategoryIds.Count &&
        !CategoryIds.Except(other.CategoryIds).Any();

    /// <summary>Which fields <paramref name="type"/>'s form shows, plus its rate label.</summary>
    public static TariffFieldVisibility VisibleFieldsFor(string type) =>
        type switch
        {
            "package" => new TariffFieldVisibility(
                RateLabel: "PAKET FİYATI (₺)", ShowDuration: true, ShowIncrement: false, ShowSchedulePlan: true),
            "daily" => new TariffFieldVisibility(
                RateLabel: "GÜNLÜK FİYAT (₺)", ShowDuration: true, ShowIncrement: false, ShowSchedulePlan: true),
            _ => new TariffFieldVisibility(
                RateLabel: "SAATLİK ÜCRET (₺)", ShowDuration: false, ShowIncrement: true, ShowSchedulePlan: true),
        };

    /// <summary>
    /// Coercion lists for Parse: any value not listed is replaced by hourly or up.
    /// </summary>
    private static readonly string[] ValidTypes = ["hourly", "package", "daily"];
    private static readonly string[] ValidRoundingTypes =
        ["up", "down", "nearest", "none"];

    /// <summary>
    /// Runs every check instead of stopping at the first failure, so the form can mark all bad
    /// fields at once; a draft is built only when the error list stays empty.
    /// </summary>
    public TariffFormResult Parse()
    {
        var errors = new List<TariffFieldError>();
        // Taken from the raw Type, so an unknown type is validated with the hourly fields, which
        // matches the hourly type it is saved as.
        var visibility = VisibleFieldsFor(Type);
        var name = Name?.Trim() ?? string.Empty;
        if (name.Length == 0)
            errors.Add(new TariffFieldError(FieldName, "Tarife adı gerekli."));
        else if (name.Length > TariffLimits.MaxNameLength)
            errors.Add(new TariffFieldError(FieldName, TariffLimits.NameTooLong));

        var type = ValidTypes.Contains(Type) ? Type : "hourly";
        // Strips the currency suffix for use in messages: SAATLİK ÜCRET (₺) loses its trailing ),
        // ₺, ( and space and becomes SAATLİK ÜCRET.
        var rateLabel = visibility.RateLabel.TrimEnd(' ', '(', '₺', ')');
        // An empty Rate reads as 0, so a rate is never required here.
        var rate = Number(Rate, FieldRate, rateLabel, errors);
        if (rate is { } r && r < 0)
            errors.Add(new TariffFieldError(
                FieldRate, type == "hourly" ? "Saatlik ücret negatif olamaz." : "Paket fiyatı negatif olamaz."));
        var openingFee = Number(OpeningFee, FieldOpeningFee, "Açılış ücreti", errors);
        if (openingFee is { } o && o < 0)
            errors.Add(new TariffFieldError(FieldOpeningFee, "Açılış ücreti negatif olamaz."));
        var minCharge = Number(MinCharge, FieldMinCharge, "Taban ücret", errors);
        if (minCharge is { } m && m < 0)
            errors.Add(new TariffFieldError(FieldMinCharge, "Taban ücret negatif olamaz."));

        // A null rate from a failed parse compares false here, so that field carries only its
        // parse error.
        if (rate > TariffLimits.MaxMoney)
            errors.Add(new TariffFieldError(FieldRate, TariffLimits.MoneyTooLarge(type == "hourly" ? "Saatlik ücret" : "Paket fiyatı")));
        if (openingFee > TariffLimits.MaxMoney)
            errors.Add(new TariffFieldError(FieldOpeningFee, TariffLimits.MoneyTooLarge("Açılış ücreti")));
        if (minCharge > TariffLimits.MaxMoney)
            errors.Add(new TariffFieldError(FieldMinCharge, TariffLimits.MoneyTooLarge("Taban ücret")));

        var minimumMinutes = Count(MinimumMinutes, FieldMinimumMinutes, "Asgari süre", errors);
        if (minimumMinutes is { } min && min < 0)
            errors.Add(new TariffFieldError(FieldMinimumMinutes, "Minimum süre negatif olamaz."));

        // Stays null for hourly tariffs. For package and daily, an empty field reads as 0 and is
        // reported as required, while unreadable text gets both the parse message and the required
        // message.
        int? durationMinutes = null;
        if (visibility.ShowDuration)
        {
            durationMinutes = Count(DurationMinutes, FieldDurationMinutes, "Paket süresi", errors);
            if (durationMinutes is null or < 1)
                errors.Add(new TariffFieldError(FieldDurationMinutes, "Paket/günlük tarifede süre (dakika) zorunlu."));
        }

        var incrementMinutes = 0;
        decimal? incrementPrice = null;
        if (visibility.ShowIncrement)
        {
            // For unreadable text the parse error is already recorded, and 0 lets the later checks
            // go on.
            incrementMinutes = Count(IncrementMinutes, FieldIncrementMinutes, "Ek dilim süresi", errors) ?? 0;
            if (incrementMinutes < 0)
                errors.Add(new TariffFieldError(FieldIncrementMinutes, "Ek dilim süresi negatif olamaz."));
            var price = Number(IncrementPrice, FieldIncrementPrice, "Ek dilim ücreti", errors);
            if (price is { } p && p < 0)
                errors.Add(new TariffFieldError(FieldIncrementPrice, "Ek dilim ücreti negatif olamaz."));
            else if (price > TariffLimits.MaxMoney)
                errors.Add(new TariffFieldError(FieldIncrementPrice, TariffLimits.MoneyTooLarge("Ek dilim ücreti")));
            // A price of 0 counts as none and becomes null, so no increment minutes are demanded.
            // For example, a price of 5 with the minutes left empty (read as 0) adds the
            // minutes-required error.
            incrementPrice = price is > 0 ? price : null;
            if (incrementPrice is not null && incrementMinutes < 1)
                errors.Add(new TariffFieldError(FieldIncrementMinutes, "Ek dilim ücreti verildiyse ek dilim süresi de gerekli."));
        }

        var roundingType = ValidRoundingTypes.Contains(RoundingType) ? RoundingType : "up";
        // Unlike the rounding type, the step must be a readable count of at least 1, so an empty
        // step, read as 0, is rejected.
        var roundingStep = Count(RoundingStep, FieldRoundingStep, "Yuvarlama adımı", errors);
        if (roundingStep is null or < 1)
            errors.Add(new TariffFieldError(FieldRoundingStep, "Yuvarlama adımı en az 1 olmalı."));

        if (errors.Count > 0)
            return new TariffFormResult(null, errors);

        // Every error path has returned above, so the ?? defaults only satisfy the nullable types.
        // The money value is stored as HourlyRate for every type, and Schedules is always null
        // from this form.
        return new TariffFormResult(new TariffDraft(
                Name: name,
                Type: type,
                HourlyRate: rate ?? 0m,
                OpeningFee: openingFee ?? 0m,
                MinimumMinutes: minimumMinutes ?? 0,
                IncrementMinutes: incrementMinutes,
                IncrementPrice: incrementPrice,
                MinCharge: minCharge ?? 0m,
                RoundingStep: roundingStep ?? 1,
                RoundingType: roundingType,
                IsActive: IsActive,
                DurationMinutes: durationMinutes,
                CategoryIds: CategoryIds.Count > 0 ? [.. CategoryIds] : null,
                Schedules: null),
            []);
    }

    /// <summary>True when <paramref name="saving"/> carries an opening fee the operator
    /// entered DIFFERENTLY than the form held. Re-entering the same value on an edit
    /// is not a new charge.</summary>
    public bool NeedsOpeningFeeConfirmation(TariffDraft saving) =>
        saving.OpeningFee > 0 && !(TryMoney(OpeningFee, out var saved) && saved == saving.OpeningFee);

    /// <summary>
    /// Wraps TryMoney for Parse: on failure it records a message built from the label and returns
    /// null, which the caller's range checks then skip.
    /// </summary>
    private static decimal? Number(string text, string field, string label, List<TariffFieldError> errors)
    {
        if (TryMoney(text, out var value))
            return value;
        errors.Add(new TariffFieldError(field, $"{label} için geçerli bir tutar girin."));
        return null;
    }

    /// <summary>
    /// Same as Number, but for whole counts through TryCount.
    /// </summary>
    private static int? Count(string text, string field, string label, List<TariffFieldError> errors)
    {
        if (TryCount(text, out var value))
            return value;
        errors.Add(new TariffFieldError(field, $"{label} için geçerli bir sayı girin."));
        return null;
    }

    /// <summary>Lenient money reader shared with the form: Turkish decimal comma
    /// (<c>1.234,56</c> → 1234.56) or a plain decimal dot with one or two digits after it
    /// (<c>1234.56</c>); <c>₺</c>/spaces are display noise and an empty field reads as zero.
    /// A mixed form like <c>1,234.56</c> fails.</summary>
    public static bool TryMoney(string? text, out decimal value)
    {
        value = 0m;
        // The ₺ sign and spaces are removed wherever they appear, so 1 234,5 ₺ becomes 1234,5
        // before parsing.
        var cleaned = (text ?? string.Empty).Replace("₺", string.Empty).Replace(" ", string.Empty).Trim();
        // Blank input succeeds with zero, which is why Parse never requires a money field to be
        // filled.
        if (cleaned.Length == 0)
            return true;
        // Only text with dots and no comma, whose single dot has a one- or two-digit tail, is read
        // with the invariant culture: 1234.56 goes here, while 1.234 has a three-digit tail and
        // goes to the Turkish format. NumberStyles.Number allows a leading sign, so negative
        // values parse and Parse rejects them later.
        if (!cleaned.Contains(',') && DecimalDot(cleaned))
            return decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        return decimal.TryParse(cleaned, NumberStyles.Number, TariffFormats.Tr, out value);
    }

    /// <summary>One dot with a 1-2 digit tail — a decimal dot, never grouping
    /// (which repeats every three).</summary>
    private static bool DecimalDot(string cleaned)
    {
        // 5. (empty tail), 1.2.3 (two dots) and any text with no dot all fail.
        var dot = cleaned.IndexOf('.');
        return dot >= 0 &&
               cleaned.IndexOf('.', dot + 1) < 0 &&
               (cleaned.Length - dot - 1) is >= 1 and <= 2;
    }

    /// <summary>
    /// Tries the Turkish format first, then the invariant one; blank text succeeds with 0.
    /// NumberStyles.Integer accepts a sign but no decimal or grouping separators, so 1.5 fails.
    /// </summary>
    public static bool TryCount(string? text, out int value)
    {
        value = 0;
        var cleaned = (text ?? string.Empty).Replace(" ", string.Empty).Trim();
        // The second TryParse runs only when the first failed, and each call overwrites value, so
        // a final failure leaves it at 0.
        return cleaned.Length == 0 ||
               int.TryParse(cleaned, NumberStyles.Integer, TariffFormats.Tr, out value) ||
               int.TryParse(cleaned, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>Money rendered for a text field, with the decimal comma.</summary>
    public static string MoneyField(decimal value) => value.ToString("0.##", TariffFormats.Tr);

    /// <summary>A count rendered for a text field (ASCII digits).</summary>
    public static string CountField(int value) =>
        value.ToString(CultureInfo.InvariantCulture);
}
