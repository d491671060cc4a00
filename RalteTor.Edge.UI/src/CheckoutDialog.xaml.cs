using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using RalteTor.Edge.Shared;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

/// <summary>
/// Hesap Al: shows what the session owes and collects the cashier's choices (customer, payment
/// method, discount, coupon, points, offer, free close). The close itself is posted by the caller
/// from <see cref="Result"/>; the dialog only runs the checks it is handed (coupon, points, offers,
/// line removal, bill print).
/// </summary>
public partial class CheckoutDialog : FluentWindow
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    private readonly decimal _total;
    private readonly decimal _paidSoFar;
    private readonly Func<string, decimal, Task<(bool Valid, decimal Discount, string Message)>>? _couponValidator;
    private readonly Func<int, Task<decimal>>? _redeemValue;
    private readonly Func<long, long, Task<bool>>? _removeLine;
    private readonly Func<long?, decimal, Task<CheckoutOffer?>>? _fetchOffers;
    private readonly ObservableCollection<CheckoutLine> _lines;
    private string? _couponCode;
    private decimal _couponDiscount;
    private int? _points;
    private decimal _pointsValue;
    private CheckoutOffer? _offer;
    private bool _loyaltyActive;
    private int _minPointsToRedeem;

    /// <param name="allowPartialCollect">Offers "Ara tahsilat", which closes the dialog asking for the split-bill flow.</param>
    public CheckoutDialog(
        string tableName,
        decimal total,
        IEnumerable<CustomerOption> customers,
        Func<string, decimal, Task<(bool Valid, decimal Discount, string Message)>>? couponValidator,
        Func<int, Task<decimal>>? redeemValue,
        IReadOnlyList<CheckoutLine> lines,
        Func<long, long, Task<bool>>? removeLine,
        Func<long?, decimal, Task<CheckoutOffer?>>? fetchOffers,
        bool allowPartialCollect,
        decimal paidSoFar,
        SessionBillBreakdown? breakdown)
    {
        InitializeComponent();
        _total = total;
        _paidSoFar = paidSoFar;
        _couponValidator = couponValidator;
        _redeemValue = redeemValue;
        _removeLine = removeLine;
        _fetchOffers = fetchOffers;
        _lines = new ObservableCollection<CheckoutLine>(lines);

        HeadTitle.Text = tableName + " · Hesap Al";
        BreakdownText.Text = breakdown is null
            ? $"Toplam {Money(total)}" + (paidSoFar > 0 ? $" · ödenen {Money(paidSoFar)}" : "")
            : $"Süre {Money(breakdown.TimeSubtotal)} · sipariş {Money(breakdown.OwnOrdersSubtotal)}"
              + (breakdown.TransferredSubtotal > 0 ? $" · devralınan {Money(breakdown.TransferredSubtotal)}" : "")
              + $" · toplam {Money(breakdown.GrossTotal)}"
              + (breakdown.PaidSoFar > 0 ? $" · ödenen {Money(breakdown.PaidSoFar)}" : "");
        LinesList.ItemsSource = _lines;
        // Id 0 marks the no-customer entry. CustomerId treats any Id not above zero as no
        // customer.
        CustomerCombo.ItemsSource = new[] { new CustomerOption(0, "Müşterisiz", 0m) }.Concat(customers).ToList();
        CustomerCombo.SelectedIndex = 0;
        CouponPanel.Visibility = couponValidator is null ? Visibility.Collapsed : Visibility.Visible;
        PartialButton.Visibility = allowPartialCollect ? Visibility.Visible : Visibility.Collapsed;
        // BillPrinter and PreselectCustomerId are init properties, set only after the constructor
        // returns, so they are read here on Loaded.
        Loaded += (_, _) =>
        {
            PrintButton.Visibility = BillPrinter is null ? Visibility.Collapsed : Visibility.Visible;
            if (PreselectCustomerId is { } preselect)
                CustomerCombo.SelectedItem = ((IEnumerable<CustomerOption>)CustomerCombo.ItemsSource).FirstOrDefault(c => c.Id == preselect) ?? CustomerCombo.SelectedItem;
            Recalc();
        };
    }

    /// <summary>Free close asks for the manager PIN.</summary>
    public bool FreeClosePinNeeded { get; init; }
    public string? StationToken { get; init; }
    public long? PreselectCustomerId { get; init; }
    public long SessionId { get; init; }

    /// <summary>The customer already bound to the session; points are checked against it.</summary>
    public long? BoundCustomerId { get; init; }

    /// <summary>Checks a points redemption for the session: null when allowed, else the refusal.</summary>
    public Func<int, long?, Task<string?>>? SessionLoyaltyValidator { get; init; }

    /// <summary>Prints the bill (adisyon) without closing.</summary>
    public Func<Task>? BillPrinter { get; init; }

    public CheckoutResult? Result { get; private set; }

    /// <summary>The cashier chose "Ara tahsilat": the caller starts the split-bill flow.</summary>
    public bool RequestPartialCollect { get; private set; }

    /// <summary>Hides the payment options and discounts the till's checkout settings switch off.</summary>
    public void ApplyVisibility(CheckoutVisibilityDto? visibility)
    {
        var v = visibility ?? CheckoutVisibilityDto.AllVisible;
        PayCash.Visibility = v.ShowCash ? Visibility.Visible : Visibility.Collapsed;
        PayCard.Visibility = v.ShowCard ? Visibility.Visible : Visibility.Collapsed;
        PayMixed.Visibility = v.ShowMixed ? Visibility.Visible : Visibility.Collapsed;
        PayBalance.Visibility = v.ShowCustomerBalance ? Visibility.Visible : Visibility.Collapsed;
        PayCredit.Visibility = v.ShowCredit ? Visibility.Visible : Visibility.Collapsed;
        DiscountPanel.Visibility = v.ShowDiscount ? Visibility.Visible : Visibility.Collapsed;
        if (!v.ShowCoupon) CouponPanel.Visibility = Visibility.Collapsed;
        BonusCheck.Visibility = v.ShowBonusMinutes ? Visibility.Visible : Visibility.Collapsed;
        _pointsShown = v.ShowPoints;
        RefreshPoints();
        // The first visible method is chosen when the checked one was hidden.
        var methods = new[] { PayCash, PayCard, PayBalance, PayMixed, PayCredit };
        // Nothing changes when no method is checked. When every method is hidden, PayCash is
        // checked even though it is hidden.
        if (methods.FirstOrDefault(m => m.IsChecked == true) is { Visibility: not Visibility.Visible })
            (methods.FirstOrDefault(m => m.Visibility == Visibility.Visible) ?? PayCash).IsChecked = true;
    }
    private bool _pointsShown = true;

    public void ConfigureLoyalty(bool isActive, decimal pointValue, int minPointsToRedeem)
    {
        // Points need loyalty on, a positive point value and a redeem callback. ApplyVisibility
        // can still hide them through _pointsShown.
        _loyaltyActive = isActive && pointValue > 0 && _redeemValue != null;
        _minPointsToRedeem = minPointsToRedeem;
        RefreshPoints();
    }

    private void RefreshPoints() =>
        PointsPanel.Visibility = _loyaltyActive && _pointsShown ? Visibility.Visible : Visibility.Collapsed;

    private long? CustomerId => CustomerCombo.SelectedItem is CustomerOption { Id: > 0 } c ? c.Id : null;

    private string PaymentMethod =>
        PayCard.IsChecked == true ? "card"
        : PayBalance.IsChecked == true ? "balance"
        : PayMixed.IsChecked == true ? "mixed"
        : PayCredit.IsChecked == true ? "credit"
        : "cash";

    /// <summary>
    /// The fixed amount and the percent add together. The percent is taken of the unpaid gross,
    /// rounded half away from zero to 2 places. For example, 10% of 125,25 is 12,53.
    /// </summary>
    private decimal ManualDiscount(decimal gross) =>
        (TimeLimitRules.ParsePositive(DiscountAmountBox.Text) ?? 0m)
        + Math.Round(gross * (TimeLimitRules.ParsePositive(DiscountPercentBox.Text) ?? 0m) / 100m, 2, MidpointRounding.AwayFromZero);

    private decimal OfferDiscount => OfferCheck.IsChecked == true && _offer is { IsActive: true } offer ? offer.DiscountAmount : 0m;

    /// <summary>What is left to pay with the chosen discounts (never below zero).</summary>
    private decimal Payable
    {
        get
        {
            // A free close makes the payable zero whatever discounts are entered.
            if (FreeCheck.IsChecked == true) return 0m;
            // Discounts apply only to what is still unpaid. Amounts already collected are taken
            // off first.
            var gross = _total - _paidSoFar;
            // Clamped at zero. For example, 100 due with an 80 coupon and 30 points gives 0, not
            // -10.
            return Math.Max(0m, gross - ManualDiscount(gross) - _couponDiscount - _pointsValue - OfferDiscount);
        }
    }

    private void Recalc()
    {
        // Input handlers can fire while InitializeComponent is still building the tree, before
        // these fields are set, so those passes are skipped.
        if (PayableText is null || FreePinBox is null) return;
        MixedPanel.Visibility = PayMixed.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        FreePanel.Visibility = FreeCheck.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        FreePinBox.Visibility = FreeClosePinNeeded ? Visibility.Visible : Visibility.Collapsed;
        PayableText.Text = "Ödenecek: " + Money(Payable);
        // Any input change clears the previous confirm error.
        ErrorText.Text = "";
    }

    private void OnInputChanged(object sender, RoutedEventArgs e) => Recalc();

    private async void OnCustomerChanged(object sender, SelectionChangedEventArgs e)
    {
        // The previous customer's offer is dropped at once, so it can never be applied to a newly
        // chosen customer.
        _offer = null;
        OfferCheck.IsChecked = false;
        OfferCheck.Visibility = Visibility.Collapsed;
        Recalc();
        if (_fetchOffers is null || CustomerId is not { } customerId) return;
        try
        {
            var offer = await _fetchOffers(customerId, _total - _paidSoFar);
            // If the selection changed while the fetch was awaited, the late offer is ignored.
            if (CustomerId != customerId || offer is not { IsActive: true }) return;
            _offer = offer;
            OfferCheck.Content = (string.IsNullOrWhiteSpace(offer.CampaignName) ? $"{offer.VisitNumber}. ziyaret indirimi" : offer.CampaignName)
                + $" (−{Money(offer.DiscountAmount)})";
            OfferCheck.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            UiLog.Error("CheckoutDialog.Offers", ex);
        }
    }

    private async void OnApplyCoupon(object sender, RoutedEventArgs e)
    {
        var code = CouponBox.Text?.Trim() ?? "";
        if (_couponValidator is null || code.Length == 0) return;
        try
        {
            var (valid, discount, message) = await _couponValidator(code, _total - _paidSoFar);
            // An invalid code also drops an earlier valid coupon and its discount.
            _couponCode = valid ? code : null;
            _couponDiscount = valid ? discount : 0m;
            CouponText.Text = message;
        }
        catch (Exception ex)
        {
            UiLog.Error("CheckoutDialog.Coupon", ex);
            CouponText.Text = "Kupon doğrulanamadı.";
        }
        Recalc();
    }

    private async void OnApplyPoints(object sender, RoutedEventArgs e)
    {
        // Any earlier redemption is cleared first, so a refused, invalid or failed attempt leaves
        // no points applied.
        _points = null;
        _pointsValue = 0m;
        if (_redeemValue is null || !int.TryParse(PointsBox.Text?.Trim(), out var points) || points <= 0)
        {
            PointsText.Text = "Geçerli bir puan yazın.";
            Recalc();
            return;
        }
        if (points < _minPointsToRedeem)
        {
            PointsText.Text = $"En az {_minPointsToRedeem} puan kullanılabilir.";
            Recalc();
            return;
        }
        try
        {
            // The check uses the selected customer, or else the customer already bound to the
            // session.
            if (SessionLoyaltyValidator is not null && await SessionLoyaltyValidator(points, CustomerId ?? BoundCustomerId) is { } refusal)
            {
                PointsText.Text = refusal;
                Recalc();
                return;
            }
            _pointsValue = await _redeemValue(points);
            // _points is set only after the value was read, so a throwing redeem call leaves both
            // cleared.
            _points = points;
            PointsText.Text = $"{points} puan = {Money(_pointsValue)}";
        }
        catch (Exception ex)
        {
            UiLog.Error("CheckoutDialog.Points", ex);
            PointsText.Text = "Puan değeri alınamadı.";
        }
        Recalc();
    }

    private async void OnRemoveLine(object sender, RoutedEventArgs e)
    {
        if (_removeLine is null || (sender as FrameworkElement)?.Tag is not CheckoutLine line) return;
        try
        {
            // The line leaves the list only when the callback reports success. A false result
            // shows no error.
            if (await _removeLine(line.OrderId, line.ItemId)) _lines.Remove(line);
        }
        catch (Exception ex)
        {
            UiLog.Error("CheckoutDialog.RemoveLine", ex);
            ErrorText.Text = "Kalem silinemedi.";
        }
    }

    private async void OnPrintBill(object sender, RoutedEventArgs e)
    {
        if (BillPrinter is null) return;
        try { await BillPrinter(); }
        catch (Exception ex) { UiLog.Error("CheckoutDialog.PrintBill", ex); ErrorText.Text = "Adisyon yazdırılamadı."; }
    }

    private void OnPartialCollect(object sender, RoutedEventArgs e)
    {
        RequestPartialCollect = true;
        // The dialog closes with no Result. RequestPartialCollect is how the caller tells this
        // apart from a cancel.
        DialogResult = false;
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        var free = FreeCheck.IsChecked == true;
        if (free && string.IsNullOrWhiteSpace(FreeReasonBox.Text)) { ErrorText.Text = "İkram için gerekçe yazın."; return; }
        if (free && FreeClosePinNeeded && FreePinBox.Password.Length == 0) { ErrorText.Text = "İkram için yönetici PIN'i gerekli."; return; }
        if (PaymentMethod is "balance" or "credit" && CustomerId is null) { ErrorText.Text = "Bu ödeme için müşteri seçin."; return; }

        var payable = Payable;
        decimal? cash = null, card = null;
        if (PaymentMethod == "mixed")
        {
            cash = TimeLimitRules.ParsePositive(CashBox.Text) ?? 0m;
            card = TimeLimitRules.ParsePositive(CardBox.Text) ?? 0m;
            // A mixed split must equal the payable exactly. Either box left empty counts as zero.
            if (cash + card != payable) { ErrorText.Text = $"Nakit + kart toplamı {Money(payable)} olmalı."; return; }
        }

        var gross = _total - _paidSoFar;
        var amount = TimeLimitRules.ParsePositive(DiscountAmountBox.Text);
        var percent = TimeLimitRules.ParsePositive(DiscountPercentBox.Text);
        var breakdown = new List<CheckoutDiscountLine>();
        // The manual line carries the amount and the percent combined into one figure.
        if (amount is > 0 || percent is > 0) breakdown.Add(new CheckoutDiscountLine("manual", ManualDiscount(gross), "Kasiyer indirimi"));
        if (_couponCode != null) breakdown.Add(new CheckoutDiscountLine("coupon", _couponDiscount, "Kupon " + _couponCode));
        if (_points != null) breakdown.Add(new CheckoutDiscountLine("points", _pointsValue, $"{_points} puan"));
        // An offer with a campaign name is sent as "campaign", otherwise as "visit". The label is
        // the checkbox text.
        if (OfferDiscount > 0) breakdown.Add(new CheckoutDiscountLine(_offer!.CampaignName.Length > 0 ? "campaign" : "visit", OfferDiscount, OfferCheck.Content as string ?? ""));

        var pin = ManagerPinBox.Password;
        Result = new CheckoutResult(
            PaymentMethod,
            amount,
            percent,
            pin.Length > 0 ? pin : null,
            CustomerId,
            CouponCode: _couponCode,
            PointsToRedeem: _points,
            UseBonus: BonusCheck.IsChecked == true,
            FinalPayment: PaymentMethod == "credit" ? 0m : null,
            DiscountReason: string.IsNullOrWhiteSpace(DiscountReasonBox.Text) ? null : DiscountReasonBox.Text.Trim(),
            FreeClose: free,
            FreeReason: free ? FreeReasonBox.Text.Trim() : null,
            FreeManagerPin: free && FreePinBox.Password.Length > 0 ? FreePinBox.Password : null,
            DiscountBreakdown: breakdown.Count > 0 ? breakdown : null,
            CashAmount: cash,
            CardAmount: card,
            ApplyVisitDiscount: OfferDiscount > 0 && _offer!.VisitNumber > 0,
            ApplyCampaign: OfferDiscount > 0 && _offer!.CampaignName.Length > 0);
        DialogResult = true;
    }

    private static string Money(decimal amount) => "₺" + amount.ToString("N2", Tr);
}
