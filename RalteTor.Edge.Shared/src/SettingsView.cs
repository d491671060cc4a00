/*
 * Holds one immutable snapshot of edge settings as a positional record, with revision and sync
 * flags beside checkout, stock, session, receipt, QR, loyalty, business and module options.
 * Because it is a record, two views are equal when every member is equal.
 */
using System.Collections.Generic;

namespace RalteTor.Edge.Shared;

/// <summary>
/// The first sixteen parameters are required. Every later one has a default, so calls that omit
/// them still compile, but inserting a parameter before any of them shifts every positional
/// argument that follows. Modules is compared by its own Equals, which is reference equality unless
/// the dictionary type overrides it.
/// </summary>
public sealed record SettingsView(
    int Revision,
    bool PendingSync,
    bool CloudDelivered,
    CheckoutVisibilityDto Checkout,
    decimal MaxDiscountPercent,
    bool AllowNegativeStock,
    decimal? LowStockThreshold,
    int? SessionStartToleranceMinutes,
    bool? AutoCloseExpiredSessions,
    string? ReceiptFooterMessage,
    bool? AutoPrintReceipt,
    bool? KitchenEnabled,
    bool? BarEnabled,
    int ConsolesIntervalSeconds,
    int ConsolesProbeTimeoutSeconds,
    int ConsolesFreshnessMinutes,
    bool? KitchenRouteCashierOrders = null,
    int? SessionExpiryToleranceMinutes = null,
    bool? HighestMinCharge = null,
    bool? MinChargePerTariffPeriod = null,
    bool? LoyaltyVerificationRequired = null,
    int? VisitMinMinutes = null,
    decimal? VisitMinAmount = null,
    int? LoyaltyPolicyVersion = null,
    string QrTableOpenMode = "off",
    bool QrWaiterCallEnabled = true,
    bool QrCheckRequestEnabled = true,
    string QrWaiterCallLabel = "waiter",
    bool CustomerAppShowHistory = true,
    bool CustomerSignupRequiresApproval = false,
    string? BusinessName = null,
    string? BusinessAddress = null,
    string? BusinessPhone = null,
    string? ReceiptLogo = null,
    bool ReceiptLogoOmitted = false,
    IReadOnlyDictionary<string, bool>? Modules = null)
{
    /// <summary>Whether the primary action opens an online-capable device straight away; off unless sent.</summary>
    public bool AutoOpenSession { get; init; }
}
