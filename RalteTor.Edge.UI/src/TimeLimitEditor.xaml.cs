using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI
{
    /// <summary>Süre teklifi sonucu: teklif ya da hata mesajı.</summary>
    /// <param name="MinimumAmount">Varsa bildirilen alt sınır tutarı.</param>
    public sealed record TimeLimitQuoteResult(TimeLimitQuote? Quote, string? Error = null, decimal? MinimumAmount = null);

    /// <summary>
    /// Süre sınırı düzenleyicisi: süre (dakika), tutar ya da süresiz seçilir; seçim QuoteProvider
    /// ile fiyatlanır. Ödenmiş süreyi kısaltan seçim yönetici onayı (gerekçe + PIN) ister.
    /// </summary>
    public partial class TimeLimitEditor : UserControl
    {
        private int _quoteVersion;
        private bool _preparing;

        public TimeLimitEditor()
        {
            InitializeComponent();
            foreach (var minutes in TimeLimitRules.MinuteChips)
                MinuteChips.Children.Add(Chip($"{minutes} dk", () => MinutesBox.Text = minutes.ToString(CultureInfo.InvariantCulture)));
            DurationMode.IsChecked = true;
        }

        /// <summary>Prices the current choice; without it no quote is shown.</summary>
        public TimeLimitQuoteProvider? QuoteProvider { get; set; }

        /// <summary>Raised whenever the choice, the quote or the approval fields change.</summary>
        public event EventHandler? StateChanged;

        /// <summary>The last quote (null before one arrives or after a failed one).</summary>
        public TimeLimitQuote? State { get; private set; }

        public TimeLimitMode Mode =>
            UnlimitedMode.IsChecked == true ? TimeLimitMode.Unlimited
            : AmountMode.IsChecked == true ? TimeLimitMode.Amount
            : TimeLimitMode.Duration;

        /// <summary>Typed minutes; in amount mode the minutes the quote gives; null when unlimited.</summary>
        public int? TotalMinutes => Mode switch
        {
            TimeLimitMode.Duration => TimeLimitRules.ParseMinutes(MinutesBox.Text),
            TimeLimitMode.Amount => State is { Minutes: > 0 } quote && TimeLimitRules.ParsePositive(AmountBox.Text) is not null ? quote.Minutes : null,
            _ => null,
        };

        /// <summary>The typed amount in amount mode, otherwise null.</summary>
        public decimal? TotalAmount => Mode == TimeLimitMode.Amount ? TimeLimitRules.ParsePositive(AmountBox.Text) : null;

        public bool PrepaidTaken => PrepaidCheck.IsChecked == true;
        public decimal PrepaidAmount => TimeLimitRules.ParsePositive(PrepaidBox.Text) ?? 0m;
        public string? PrepaidMethod => PrepaidTaken ? (PrepaidMethodBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "cash" : null;

        public string Reason => ReasonBox.Text?.Trim() ?? "";
        public string ManagerPin => PinBox.Password;

        /// <summary>When set, an approval-requiring choice also needs the reason and the manager PIN.</summary>
        public bool ApproverPinNeeded
        {
            get => _approverPinNeeded;
            set { _approverPinNeeded = value; RefreshApproval(); }
        }
        private bool _approverPinNeeded;

        /// <summary>The new limit cuts into time already prepaid.</summary>
        public bool ApprovalRequired =>
            State is { } quote && Mode != TimeLimitMode.Unlimited && TotalMinutes is { } total
            && TimeLimitRules.RequiresManagerApproval(total, quote.CurrentTotalMinutes,
                TotalAmount ?? quote.ChargeForMinutes, quote.TimePrepaid);

        public bool IsValid =>
            (Mode == TimeLimitMode.Unlimited || TotalMinutes is not null)
            && (!PrepaidTaken || PrepaidAmount > 0m)
            && (!ApprovalRequired || !ApproverPinNeeded || (Reason.Length > 0 && ManagerPin.Length > 0));

        /// <summary>
        /// Resets the editor to the given mode and values and fetches the first quote. When opening
        /// a new table there is no current limit to show.
        /// </summary>
        public async Task PrepareAsync(bool opening, TimeLimitMode mode, int? minutes, decimal? amount)
        {
            _preparing = true;
            StateText.Visibility = opening ? Visibility.Collapsed : Visibility.Visible;
            (mode == TimeLimitMode.Unlimited ? UnlimitedMode : mode == TimeLimitMode.Amount ? AmountMode : DurationMode).IsChecked = true;
            MinutesBox.Text = minutes?.ToString(CultureInfo.InvariantCulture) ?? "";
            AmountBox.Text = amount?.ToString("0.##", CultureInfo.InvariantCulture) ?? "";
            PrepaidCheck.IsChecked = false;
            PrepaidBox.Text = "";
            _preparing = false;
            await QuoteAsync();
        }

        /// <summary>Fetches a fresh quote for the current choice (for example after the tariff changed).</summary>
        public void Requote() => _ = QuoteAsync();

        /// <summary>Opens the reason and PIN fields with the given message.</summary>
        public void ShowApproval(string message)
        {
            ApprovalText.Text = message;
            ApprovalPanel.Visibility = Visibility.Visible;
            RaiseStateChanged();
        }

        private async Task QuoteAsync()
        {
            var version = ++_quoteVersion;
            State = null;
            var mode = Mode;
            int? minutes = mode == TimeLimitMode.Duration ? TimeLimitRules.ParseMinutes(MinutesBox.Text) : null;
            decimal? amount = mode == TimeLimitMode.Amount ? TimeLimitRules.ParsePositive(AmountBox.Text) : null;
            QuoteText.Text = mode == TimeLimitMode.Duration && minutes is null && !string.IsNullOrWhiteSpace(MinutesBox.Text)
                ? TimeLimitRules.TypedMinutesError : "";
            RaiseStateChanged();
            if (QuoteProvider is null || mode == TimeLimitMode.Unlimited) return;

            TimeLimitQuoteResult result;
            try { result = await QuoteProvider(mode, minutes, amount); }
            catch (Exception ex) { result = new TimeLimitQuoteResult(null, "Kasaya ulaşılamadı: " + ex.Message); }
            // A newer choice was made while this quote was on its way.
            if (version != _quoteVersion) return;

            State = result.Quote;
            if (result.Quote is { } quote)
            {
                StateText.Text = TimeLimitRules.StateLine(quote.ConsumedMinutes, quote.CurrentTotalMinutes);
                QuoteText.Text = (minutes is null && amount is null) ? TimeLimitRules.RateText(quote.HourlyRate)
                    : TimeLimitRules.PreviewLine(mode, quote, quote.EndsAt.LocalDateTime);
                if (!quote.AmountSupported && mode == TimeLimitMode.Amount) QuoteText.Text = quote.AmountUnsupportedReason;
                RefreshAmountChips(quote);
            }
            else
            {
                QuoteText.Text = result.Error ?? "";
            }
            RefreshApproval();
        }

        private void RefreshAmountChips(TimeLimitQuote quote)
        {
            AmountChips.Children.Clear();
            foreach (var chip in TimeLimitRules.AmountChips(quote.HourlyRate, quote.MinCharge))
                AmountChips.Children.Add(Chip(TimeLimitRules.Money(chip), () => AmountBox.Text = chip.ToString("0.##", CultureInfo.InvariantCulture)));
        }

        private void RefreshApproval()
        {
            if (ApprovalRequired && ApproverPinNeeded) ApprovalPanel.Visibility = Visibility.Visible;
            RaiseStateChanged();
        }

        private void RaiseStateChanged() => StateChanged?.Invoke(this, EventArgs.Empty);

        private Wpf.Ui.Controls.Button Chip(string text, Action pick)
        {
            var button = new Wpf.Ui.Controls.Button { Content = text, Margin = new Thickness(0, 0, 6, 6) };
            button.Click += (_, _) => pick();
            return button;
        }

        private void OnModeChecked(object sender, RoutedEventArgs e)
        {
            if (MinutesPanel is null || AmountPanel is null) return;
            MinutesPanel.Visibility = Mode == TimeLimitMode.Duration ? Visibility.Visible : Visibility.Collapsed;
            AmountPanel.Visibility = Mode == TimeLimitMode.Amount ? Visibility.Visible : Visibility.Collapsed;
            if (!_preparing) Requote();
        }

        private void OnInputChanged(object sender, RoutedEventArgs e)
        {
            if (_preparing || QuoteText is null) return;
            if (ReferenceEquals(sender, MinutesBox) || ReferenceEquals(sender, AmountBox)) Requote();
            else RaiseStateChanged();
        }

        private void OnPinChanged(object sender, RoutedEventArgs e) => RaiseStateChanged();
    }
}
