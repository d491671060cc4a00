namespace RalteTor.Edge.UI;

    /// <summary>
    /// Ödeme diyaloğundan dönen sonuç.
    /// </summary>
    /// <param name="CashAmount">
    /// Hibrit ödemede nakit tutarı.
    /// </param>
    /// <param name="CardAmount">
    /// Hibrit ödemede kart tutarı.
    /// </param>
    /// <param name="ApplyVisitDiscount">
    /// Ziyaret indirimi onayı. Default false.
    /// </param>
    /// <param name="ApplyCampaign">
    /// Kampanya indirimi onayı. Default false.
    /// </param>
    public sealed record CheckoutResult(
        string PaymentMethod,
        decimal? DiscountAmount,
        decimal? DiscountPercent,
        string? ManagerPin,
        long? CustomerId,
        string? CouponCode = null,
        int? PointsToRedeem = null,
        bool UseBonus = false,
        decimal? FinalPayment = null,
        string? DiscountReason = null,
        bool FreeClose = false,
        string? FreeReason = null,
        string? FreeManagerPin = null,
        System.Collections.Generic.IReadOnlyList<CheckoutDiscountLine>? DiscountBreakdown = null,
        decimal? CashAmount = null,
        decimal? CardAmount = null,
        bool ApplyVisitDiscount = false,
        bool ApplyCampaign = false);
