using System.Collections.Generic;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Catalog entry for a game; Id is the only required key besides Name, and prices default to 0m, so
/// an unset BuyPrice or SellPrice reads as zero rather than missing.
/// </summary>
public sealed record GameDto(
    long Id,
    string Name,
    string? Platform = null,
    decimal BuyPrice = 0m,
    decimal SellPrice = 0m,
    string? Barcode = null,
    bool IsActive = true,
    string? ImageUrl = null);

/// <summary>
/// Console monitoring and wake-up policy; the timing defaults are 60s between probes, 3s per probe
/// and 3 minutes of freshness. Wake and automation stay off unless set, and WakeConfirmSeconds
/// defaults to 45.
/// </summary>
public sealed record ConsolePolicyDto(
    bool Enabled,
    int IntervalSeconds = 60,
    int ProbeTimeoutSeconds = 3,
    int FreshnessMinutes = 3,
    bool AutomationEnabled = false,
    bool WakeEnabled = false,
    int WakeConfirmSeconds = 45);

/// <summary>
/// Per-tenant payment method visibility in POS checkout screen.
/// Default = all visible.
///
/// Cash / Card are POS-toolbar buttons; Mixed / Discount / Coupon /
/// Points / CustomerBalance / BonusMinutes appear in the payment method
/// popup.
/// </summary>
public sealed record CheckoutVisibilityDto(
    bool ShowCash = true,
    bool ShowCard = true,
    bool ShowMixed = true,
    bool ShowDiscount = true,
    bool ShowCoupon = true,
    bool ShowPoints = true,
    bool ShowCustomerBalance = true,
    bool ShowBonusMinutes = true,
    bool ShowQr = true,
    bool ShowCredit = true)
{
    /// <summary>All visible — backward-compat default.</summary>
    public static CheckoutVisibilityDto AllVisible { get; } = new(
        ShowCash: true, ShowCard: true, ShowMixed: true,
        ShowDiscount: true, ShowCoupon: true, ShowPoints: true,
        ShowCustomerBalance: true, ShowBonusMinutes: true,
        ShowQr: true, ShowCredit: true);

    /// <summary>
    /// Convenience flag — at least one Cash, Card or CustomerBalance
    /// toolbar button is visible.
    /// </summary>
    public bool HasAnyPaymentMethod =>
        ShowCash || ShowCard || ShowCustomerBalance;
}

/// <summary>
/// Visit-count discount program. Tenant operators configure
/// "visit-count → discount%" tiers in <see cref="Tiers"/>;
/// <see cref="Revision"/> identifies the saved version of the program.
/// </summary>
public sealed record VisitDiscountProgramDto(
    bool IsActive,
    bool HoldLastTier,
    IReadOnlyList<VisitDiscountTierDto> Tiers,
    int Revision = 0);
