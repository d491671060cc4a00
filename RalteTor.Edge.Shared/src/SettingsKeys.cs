/*
 * Defines the keys under which settings are stored locally (meta keys) and the snake_case keys
 * exchanged with the cloud. SettingsField descriptors link the two and are grouped into checkout,
 * policy and receipt-header lists. Those lists are joined into All and indexed by cloud key, so
 * Find and IsAllowed recognise only the listed fields. Several fields can share one meta key and
 * differ only by a JSON property name, which makes that key hold a JSON object rather than a
 * single value. Static initializers run in textual order, so each collection must stay declared
 * after everything it reads.
 */
namespace RalteTor.Edge.Shared;

/// <summary>
/// All members are static and built once when the type initializes. A repeated cloud key across the
/// field lists makes that initialization throw, and every later access to the class then fails with
/// TypeInitializationException.
/// </summary>
public static class SettingsKeys
{
    /// <summary>
    /// The revision key has no SettingsField and no cloud key; in this class it appears only in
    /// FrozenMetaKeysWhileEditPending.
    /// </summary>
    public const string RevisionMetaKey = "settings.revision";

    /// <summary>
    /// CheckoutMetaKey backs the ten checkout flags and ConsolesMetaKey backs the three console
    /// timings. Each of those fields names its own JSON property, so each of these two keys stores
    /// one object rather than a scalar.
    /// </summary>
    public const string CheckoutMetaKey = "policy.checkout";
    public const string ConsolesMetaKey = "policy.consoles";
    public const string MaxDiscountPercentMetaKey = "policy.maxDiscountPercent";
    public const string AllowNegativeStockMetaKey = "policy.allowNegativeStock";
    public const string LowStockThresholdMetaKey = "settings.lowStockThreshold";
    public const string SessionStartToleranceMetaKey = "settings.sessionStartToleranceMinutes";
    public const string AutoCloseExpiredSessionsMetaKey = "settings.autoCloseExpiredSessions";
    public const string SessionExpiryToleranceMetaKey = "settings.sessionExpiryToleranceMinutes";
    public const string ReceiptFooterMessageMetaKey = "settings.receiptFooterMessage";
    public const string AutoPrintReceiptMetaKey = "settings.autoPrintReceipt";
    public const string KitchenEnabledMetaKey = "settings.kitchenEnabled";
    public const string BarEnabledMetaKey = "settings.barEnabled";
    public const string KitchenRouteCashierOrdersMetaKey = "settings.kitchenRouteCashierOrders";
    public const string HighestMinChargeMetaKey = "settings.highestMinCharge";
    public const string MinChargePerTariffPeriodMetaKey = "settings.minChargePerTariffPeriod";
    public const string LoyaltyVerificationRequiredMetaKey = "settings.loyaltyVerificationRequired";
    public const string VisitMinMinutesMetaKey = "settings.visitMinMinutes";
    public const string VisitMinAmountMetaKey = "settings.visitMinAmount";
    /// <summary>
    /// Like the revision key, the loyalty policy version has no field entry of its own and is
    /// listed only in the frozen set below.
    /// </summary>
    public const string LoyaltyPolicyVersionMetaKey = "settings.loyaltyPolicyVersion";
    public const string BusinessDayStartHourMetaKey = "settings.businessDayStartHour";
    public const string TimezoneMetaKey = "settings.timezone";

    public const string QrTableOpenModeMetaKey = "settings.qrTableOpenMode";
    public const string QrWaiterCallEnabledMetaKey = "settings.qrWaiterCallEnabled";
    public const string QrWaiterCallLabelMetaKey = "settings.qrWaiterCallLabel";
    public const string QrCheckRequestEnabledMetaKey = "settings.qrCheckRequestEnabled";
    public const string CustomerAppShowHistoryMetaKey = "settings.customerAppShowHistory";
    public const string CustomerSignupRequiresApprovalMetaKey = "settings.customerSignupRequiresApproval";

    /// <summary>
    /// The business name is kept under a "cloud." key rather than the "settings." prefix the other
    /// header keys use. ReceiptHeaderFields maps the business_name cloud key onto it.
    /// </summary>
    public const string BusinessNameMetaKey = "cloud.tenantName";
    public const string BusinessAddressMetaKey = "settings.businessAddress";
    public const string BusinessPhoneMetaKey = "settings.businessPhone";
    public const string ReceiptLogoMetaKey = "settings.receiptLogo";
    /// <summary>
    /// The logo-omitted flag has no field of its own, so Find and IsAllowed never accept it. It is
    /// only frozen alongside the logo key.
    /// </summary>
    public const string ReceiptLogoOmittedMetaKey = "settings.receiptLogoOmitted";

    /// <summary>
    /// Must stay above PolicyFields, which passes it as Choices for qr_table_open_mode. A static
    /// readonly field initialized later in the text would still be null when PolicyFields is built.
    /// </summary>
    public static readonly IReadOnlyList<string> QrTableOpenModes = new[] { "off", "approval", "auto" };

    // The cloud keys (a field's CloudKey below) that the settings screen posts.
    public const string MaxDiscountPct = "discount_max_percent";
    /// <summary>
    /// Each constant repeats the first argument of the matching PolicyFields entry. If only one of
    /// the two strings is changed, passing the constant to Find returns null.
    /// </summary>
    public const string AllowNegativeStock = "allow_negative_stock";
    public const string LowStockThreshold = "low_stock_threshold";
    public const string SessionStartToleranceMinutes = "session_start_tolerance_minutes";
    public const string SessionExpiryToleranceMinutes = "session_expiry_tolerance_minutes";
    public const string AutoCloseExpiredSessions = "auto_close_expired_sessions";
    public const string ReceiptFooterMessage = "receipt_footer_message";
    public const string AutoPrintReceipt = "auto_print_receipt";
    public const string KitchenEnabled = "kitchen_enabled";
    public const string BarEnabled = "bar_enabled";
    public const string KitchenRouteCashierOrders = "kitchen_route_cashier_orders";
    public const string HighestMinCharge = "highest_min_charge";
    public const string MinChargePerTariffPeriod = "min_charge_per_tariff_period";
    public const string ConsolesIntervalSeconds = "consoles_interval_seconds";
    public const string ConsolesProbeTimeoutSeconds = "consoles_probe_timeout_seconds";
    public const string ConsolesFreshnessMinutes = "consoles_freshness_minutes";
    public const string QrTableOpenMode = "qr_table_open_mode";
    public const string QrWaiterCallEnabled = "qr_waiter_call_enabled";
    public const string QrCheckRequestEnabled = "qr_check_request_enabled";
    public const string CustomerAppShowHistory = "customer_app_show_history";
    public const string CustomerSignupRequiresApproval = "customer_signup_requires_approval";

    /// <summary>An empty footer is stored as empty text; the receipt then prints its default line.</summary>
    public const string ReceiptFooterDefaultAny = "";

    /// <summary>
    /// Each printer role uses the same six keys (mode, host, port, queue, width, format), with the
    /// role name as an extra path segment. The main printer has no segment. PrinterKeys chooses
    /// among these three groups.
    /// </summary>
    public const string PrinterModeMetaKey = "device.printer.mode";
    public const string PrinterHostMetaKey = "device.printer.host";
    public const string PrinterPortMetaKey = "device.printer.port";
    public const string PrinterQueueMetaKey = "device.printer.queue";
    public const string PrinterWidthMetaKey = "device.printer.width";
    public const string PrinterFormatMetaKey = "device.printer.format";

    public const string KitchenPrinterModeMetaKey = "device.printer.kitchen.mode";
    public const string KitchenPrinterHostMetaKey = "device.printer.kitchen.host";
    public const string KitchenPrinterPortMetaKey = "device.printer.kitchen.port";
    public const string KitchenPrinterQueueMetaKey = "device.printer.kitchen.queue";
    public const string KitchenPrinterWidthMetaKey = "device.printer.kitchen.width";
    public const string KitchenPrinterFormatMetaKey = "device.printer.kitchen.format";

    public const string BarPrinterModeMetaKey = "device.printer.bar.mode";
    public const string BarPrinterHostMetaKey = "device.printer.bar.host";
    public const string BarPrinterPortMetaKey = "device.printer.bar.port";
    public const string BarPrinterQueueMetaKey = "device.printer.bar.queue";
    public const string BarPrinterWidthMetaKey = "device.printer.bar.width";
    public const string BarPrinterFormatMetaKey = "device.printer.bar.format";

    /// <summary>
    /// The alarm keys and the shift key below are per-device, like the printer keys, and all of
    /// them are listed in DeviceLocalMetaKeys.
    /// </summary>
    public const string AlarmExpirySoundMetaKey = "device.alarm.expirySound";
    public const string AlarmWarningSoundMetaKey = "device.alarm.warningSound";
    public const string AlarmVolumeMetaKey = "device.alarm.volume";
    public const string AlarmRepeatMetaKey = "device.alarm.repeat";
    public const string AlarmCustomerRequestSoundMetaKey = "device.alarm.customerRequestSound";

    public const string ShiftRequiredMetaKey = "device.shift.required";

    /// <summary>
    /// Holds all 24 device.* keys declared above: 18 printer, 5 alarm and 1 shift. Comparison is
    /// ordinal, so a differently cased key is not a member. None of these is a field meta key or
    /// part of FrozenMetaKeysWhileEditPending.
    /// </summary>
    public static readonly IReadOnlySet<string> DeviceLocalMetaKeys = new HashSet<string>(StringComparer.Ordinal) {
        PrinterModeMetaKey, PrinterHostMetaKey, PrinterPortMetaKey, PrinterQueueMetaKey, PrinterWidthMetaKey, PrinterFormatMetaKey,
        KitchenPrinterModeMetaKey, KitchenPrinterHostMetaKey, KitchenPrinterPortMetaKey, KitchenPrinterQueueMetaKey, KitchenPrinterWidthMetaKey, KitchenPrinterFormatMetaKey,
        BarPrinterModeMetaKey, BarPrinterHostMetaKey, BarPrinterPortMetaKey, BarPrinterQueueMetaKey, BarPrinterWidthMetaKey, BarPrinterFormatMetaKey,
        AlarmExpirySoundMetaKey, AlarmWarningSoundMetaKey, AlarmVolumeMetaKey, AlarmRepeatMetaKey, AlarmCustomerRequestSoundMetaKey,
        ShiftRequiredMetaKey,
    };

    /// <summary>
    /// The fourth positional argument is the JSON property inside the object stored at
    /// CheckoutMetaKey, so all ten flags are read from and written to one stored value. Their cloud
    /// keys remain distinct, as ByCloudKey requires.
    /// </summary>
    public static readonly IReadOnlyList<SettingsField> CheckoutFields = new[]
    {
        new SettingsField("checkout_show_cash", SettingsValueKind.Bool, CheckoutMetaKey, "ShowCash"),
        new SettingsField("checkout_show_card", SettingsValueKind.Bool, CheckoutMetaKey, "ShowCard"),
        new SettingsField("checkout_show_mixed", SettingsValueKind.Bool, CheckoutMetaKey, "ShowMixed"),
        new SettingsField("checkout_show_discount", SettingsValueKind.Bool, CheckoutMetaKey, "ShowDiscount"),
        new SettingsField("checkout_show_coupon", SettingsValueKind.Bool, CheckoutMetaKey, "ShowCoupon"),
        new SettingsField("checkout_show_points", SettingsValueKind.Bool, CheckoutMetaKey, "ShowPoints"),
        new SettingsField("checkout_show_customer_balance", SettingsValueKind.Bool, CheckoutMetaKey, "ShowCustomerBalance"),
        new SettingsField("checkout_show_bonus_minutes", SettingsValueKind.Bool, CheckoutMetaKey, "ShowBonusMinutes"),
        new SettingsField("checkout_show_qr", SettingsValueKind.Bool, CheckoutMetaKey, "ShowQr"),
        new SettingsField("checkout_show_credit", SettingsValueKind.Bool, CheckoutMetaKey, "ShowCredit"),
    };

    /// <summary>
    /// Bounds are decimals even for Integer fields; for example, session_expiry_tolerance_minutes
    /// spans 1 to 10 and consoles_interval_seconds 15 to 3600. The three consoles_* fields share
    /// ConsolesMetaKey and differ only by JsonProperty. qr_table_open_mode is Text with a fixed
    /// choice list, while receipt_footer_message is String with a 255-character limit.
    /// </summary>
    public static readonly IReadOnlyList<SettingsField> PolicyFields = new[]
    {
        new SettingsField("discount_max_percent", SettingsValueKind.Decimal, MaxDiscountPercentMetaKey,
            Minimum: 0m, Maximum: 100m),
        new SettingsField("allow_negative_stock", SettingsValueKind.Bool, AllowNegativeStockMetaKey),
        new SettingsField("low_stock_threshold", SettingsValueKind.Integer, LowStockThresholdMetaKey,
            Minimum: 1m, Maximum: 100m),
        new SettingsField("session_start_tolerance_minutes", SettingsValueKind.Integer, SessionStartToleranceMetaKey,
            Minimum: 0m, Maximum: 30m),
        new SettingsField("session_expiry_tolerance_minutes", SettingsValueKind.Integer, SessionExpiryToleranceMetaKey,
            Minimum: 1m, Maximum: 10m),
        new SettingsField("auto_close_expired_sessions", SettingsValueKind.Bool, AutoCloseExpiredSessionsMetaKey),
        new SettingsField("receipt_footer_message", SettingsValueKind.String, ReceiptFooterMessageMetaKey, MaxLength: 255),
        new SettingsField("auto_print_receipt", SettingsValueKind.Bool, AutoPrintReceiptMetaKey),
        new SettingsField("kitchen_enabled", SettingsValueKind.Bool, KitchenEnabledMetaKey),
        new SettingsField("bar_enabled", SettingsValueKind.Bool, BarEnabledMetaKey),
        new SettingsField("kitchen_route_cashier_orders", SettingsValueKind.Bool, KitchenRouteCashierOrdersMetaKey),
        new SettingsField("highest_min_charge", SettingsValueKind.Bool, HighestMinChargeMetaKey),
        new SettingsField("min_charge_per_tariff_period", SettingsValueKind.Bool, MinChargePerTariffPeriodMetaKey),
        new SettingsField("loyalty_verification_required", SettingsValueKind.Bool, LoyaltyVerificationRequiredMetaKey),
        new SettingsField("visit_min_minutes", SettingsValueKind.Integer, VisitMinMinutesMetaKey,
            Minimum: 0m, Maximum: 1440m),
        new SettingsField("visit_min_amount", SettingsValueKind.Decimal, VisitMinAmountMetaKey,
            Minimum: 0m, Maximum: 100000m),
        new SettingsField("consoles_interval_seconds", SettingsValueKind.Integer, ConsolesMetaKey,
            JsonProperty: "IntervalSeconds", Minimum: 15m, Maximum: 3600m),
        new SettingsField("consoles_probe_timeout_seconds", SettingsValueKind.Integer, ConsolesMetaKey,
            JsonProperty: "ProbeTimeoutSeconds", Minimum: 1m, Maximum: 30m),
        new SettingsField("consoles_freshness_minutes", SettingsValueKind.Integer, ConsolesMetaKey,
            JsonProperty: "FreshnessMinutes", Minimum: 1m, Maximum: 60m),
        new SettingsField("qr_table_open_mode", SettingsValueKind.Text, QrTableOpenModeMetaKey,
            Choices: QrTableOpenModes),
        new SettingsField("qr_waiter_call_enabled", SettingsValueKind.Bool, QrWaiterCallEnabledMetaKey),
        new SettingsField("qr_check_request_enabled", SettingsValueKind.Bool, QrCheckRequestEnabledMetaKey),
        new SettingsField("customer_app_show_history", SettingsValueKind.Bool, CustomerAppShowHistoryMetaKey),
        new SettingsField("customer_signup_requires_approval", SettingsValueKind.Bool, CustomerSignupRequiresApprovalMetaKey),
    };

    /// <summary>
    /// Only business_name is Required; the other three are marked Nullable instead. The logo uses
    /// the Data kind and takes its length cap from ReceiptLogoDataUrl.MaxLength rather than a
    /// literal.
    /// </summary>
    public static readonly IReadOnlyList<SettingsField> ReceiptHeaderFields = new[]
    {
        new SettingsField("business_name", SettingsValueKind.String, BusinessNameMetaKey, MaxLength: 255,
            Required: true, Label: "İşletme adı"),
        new SettingsField("address", SettingsValueKind.String, BusinessAddressMetaKey, MaxLength: 500,
            Nullable: true, Label: "Adres"),
        new SettingsField("phone", SettingsValueKind.String, BusinessPhoneMetaKey, MaxLength: 20,
            Nullable: true, Label: "Telefon"),
        new SettingsField("receipt_logo", SettingsValueKind.Data, ReceiptLogoMetaKey, MaxLength: ReceiptLogoDataUrl.MaxLength,
            Nullable: true, Label: "Fiş logosu"),
    };

    /// <summary>
    /// ToArray makes All a fixed snapshot of 38 entries, in checkout, policy, header order (10, 24,
    /// 4). It must stay below the three lists, or Concat would receive null and throw during type
    /// initialization.
    /// </summary>
    public static readonly IReadOnlyList<SettingsField> All =
        CheckoutFields.Concat(PolicyFields).Concat(ReceiptHeaderFields).ToArray();

    /// <summary>
    /// ToDictionary throws ArgumentException on a repeated key, so every CloudKey in All must be
    /// unique. Lookups compare ordinally, so "Bar_Enabled" does not find the bar_enabled field.
    /// </summary>
    private static readonly Dictionary<string, SettingsField> ByCloudKey =
        All.ToDictionary(f => f.CloudKey, StringComparer.Ordinal);

    /// <summary>
    /// Matching is exact and case-sensitive: "kitchen" and "bar" select their own groups. Any other
    /// value, including "Kitchen" or null, falls to the discard arm and yields the main printer
    /// keys. Each call builds a new PrinterRoleMetaKeys.
    /// </summary>
    public static PrinterRoleMetaKeys PrinterKeys(string role) => role switch {
        "kitchen" => new PrinterRoleMetaKeys(KitchenPrinterModeMetaKey, KitchenPrinterHostMetaKey,
            KitchenPrinterPortMetaKey, KitchenPrinterQueueMetaKey, KitchenPrinterWidthMetaKey,
            KitchenPrinterFormatMetaKey),
        "bar" => new PrinterRoleMetaKeys(BarPrinterModeMetaKey, BarPrinterHostMetaKey,
            BarPrinterPortMetaKey, BarPrinterQueueMetaKey, BarPrinterWidthMetaKey,
            BarPrinterFormatMetaKey),
        _ => new PrinterRoleMetaKeys(PrinterModeMetaKey, PrinterHostMetaKey, PrinterPortMetaKey,
            PrinterQueueMetaKey, PrinterWidthMetaKey, PrinterFormatMetaKey),
    };

    /// <summary>
    /// Returns null for any key outside All. For example, "consoles_interval_seconds" yields its
    /// field, while the meta key "device.printer.mode" yields null. A null argument throws from the
    /// dictionary lookup.
    /// </summary>
    public static SettingsField? Find(string cloudKey) => ByCloudKey.GetValueOrDefault(cloudKey);

    /// <summary>
    /// Uses the same lookup as Find but returns only whether the key exists, so it is true exactly
    /// when Find would return a field.
    /// </summary>
    public static bool IsAllowed(string cloudKey) => ByCloudKey.ContainsKey(cloudKey);

    /// <summary>
    /// Uses plain string equality, which is ordinal and case-sensitive. These are the three loyalty
    /// fields in PolicyFields; their meta keys sit beside LoyaltyPolicyVersionMetaKey in the frozen
    /// set.
    /// </summary>
    public static bool IsLoyaltyPolicyKey(string cloudKey) =>
        cloudKey == "loyalty_verification_required"
        || cloudKey == "visit_min_minutes"
        || cloudKey == "visit_min_amount";

    /// <summary>
    /// Lists the meta key of every field in All, plus the revision, loyalty policy version and
    /// logo-omitted keys, 30 in total, and no device-local key. Membership is tested ordinally.
    /// </summary>
    public static readonly IReadOnlySet<string> FrozenMetaKeysWhileEditPending =
        new HashSet<string>(StringComparer.Ordinal) {
            RevisionMetaKey,
            CheckoutMetaKey,
            ConsolesMetaKey,
            MaxDiscountPercentMetaKey,
            AllowNegativeStockMetaKey,
            LowStockThresholdMetaKey,
            SessionStartToleranceMetaKey,
            SessionExpiryToleranceMetaKey,
            AutoCloseExpiredSessionsMetaKey,
            ReceiptFooterMessageMetaKey,
            AutoPrintReceiptMetaKey,
            KitchenEnabledMetaKey,
            BarEnabledMetaKey,
            KitchenRouteCashierOrdersMetaKey,
            HighestMinChargeMetaKey,
            MinChargePerTariffPeriodMetaKey,
            LoyaltyVerificationRequiredMetaKey,
            VisitMinMinutesMetaKey,
            VisitMinAmountMetaKey,
            LoyaltyPolicyVersionMetaKey,
            QrTableOpenModeMetaKey,
            QrWaiterCallEnabledMetaKey,
            QrCheckRequestEnabledMetaKey,
            CustomerAppShowHistoryMetaKey,
            CustomerSignupRequiresApprovalMetaKey,
            BusinessNameMetaKey,
            BusinessAddressMetaKey,
            BusinessPhoneMetaKey,
            ReceiptLogoMetaKey,
            ReceiptLogoOmittedMetaKey,
        };
}
