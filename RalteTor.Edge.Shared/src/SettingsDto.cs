using System.Text.Json;

namespace RalteTor.Edge.Shared;

// DTO compartido del pull de settings (RalteTor.Web.API → Edge).
public sealed record SettingsDto(
    int Revision,
    decimal? LowStockThreshold = null,
    int? SessionStartToleranceMinutes = null,
    int? SessionExpiryToleranceMinutes = null,
    bool? AutoCloseExpiredSessions = null,
    string? ReceiptFooterMessage = null,
    bool? AutoPrintReceipt = null,
    bool? KitchenEnabled = null,
    bool? BarEnabled = null,
    int? BusinessDayStartHour = null,
    string? Timezone = null,
    bool? KitchenRouteCashierOrders = null,
    bool? HighestMinCharge = null,
    bool? MinChargePerTariffPeriod = null,
    bool? LoyaltyVerificationRequired = null,
    int? VisitMinMinutes = null,
    decimal? VisitMinAmount = null,
    int? LoyaltyPolicyVersion = null,
    string? QrTableOpenMode = null,
    bool? QrWaiterCallEnabled = null,
    string? QrWaiterCallLabel = null,
    bool? QrCheckRequestEnabled = null,
    bool? CustomerAppShowHistory = null,
    bool? CustomerSignupRequiresApproval = null,
    bool? WhiteLabel = null,
    string? QrLinkRoot = null,
    string? TenantName = null,
    string? BusinessName = null,
    string? BusinessAddress = null,
    string? BusinessPhone = null,
    string? ReceiptLogo = null,
    bool? ReceiptLogoOmitted = null,
    JsonElement? Modules = null);
