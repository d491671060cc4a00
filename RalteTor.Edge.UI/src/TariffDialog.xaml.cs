/*
 * Gathers what is needed to open a table: a tariff, a time or amount limit with optional
 * prepayment from the time editor, and an optional customer. The editor requests quotes through a
 * delegate that passes the selected tariff to OpeningQuote. The open button follows the editor's
 * validity. Confirming fills Result and closes the dialog with true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Wpf.Ui.Controls;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>
/// Masayı açma dialogu: tarife + süre veya tutar sınırı + ön ödeme + isteğe bağlı müşteri.
/// </summary>
public partial class TariffDialog : FluentWindow
{
    /// <summary>
    /// Stays null until a customer is accepted in the picker, and is passed unchanged into Result.
    /// </summary>
    private long? _customerId;

    public OpenResult? Result { get; private set; }

    public string StationToken { get; init; }

    public OpeningQuoteProvider? OpeningQuote { get; init; }

    public TimeLimitMode InitialMode { get; init; } = TimeLimitMode.Hourly;

    public TariffDialog(string tableName, IEnumerable<TariffOption> tariffs, long? defaultTariffId = null)
    {
        InitializeComponent();
        HeadSub.Text = $"{tableName} · masayı aç";

        // The tariffs are materialized once, so the same items feed both the combo and the
        // preselection.
        var list = tariffs.ToList();
        TariffCombo.ItemsSource = list;
        TariffCombo.SelectedIndex = CheckoutMath.PreselectTariffIndex(
            list, t => t.Id, t => t.Name, defaultTariffId);
        // A different tariff can change the price, so the editor must fetch a fresh quote.
        TariffCombo.SelectionChanged += (_, _) => TimeEditor.Requote();

        TimeEditor.QuoteProvider = (mode, minutes, amount) =>
        {
            var tariff = TariffCombo.SelectedItem as TariffOption;
            // Without a selected tariff or a quote provider, no call is made. Only the by-amount
            // mode gets a message explaining why the preview is missing.
            return tariff is null || OpeningQuote is null
                ? Task.FromResult(new TimeLimitQuoteResult(
                    null,
                    mode == TimeLimitMode.ByAmount
                        ? "Tutar önizlemesi için kasaya ulaşılamadı."
                        : null))
                : OpeningQuote(tariff.Id, mode, minutes, amount);
        };
        TimeEditor.StateChanged += (_, _) => OpenButton.IsEnabled = TimeEditor.IsValid;
        // Editor preparation is deferred until the window has loaded.
        Loaded += async (_, _) => await PrepareAsync();
    }

    public Task PrepareAsync() =>
        TimeEditor.PrepareAsync(true, InitialMode, 60, null);

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        if (TariffCombo.SelectedItem is not TariffOption tariff)
        {
            // Tarifesiz masa açılmaz.
            DialogResult = false;
            return;
        }
        // An invalid limit leaves the dialog open and Result unset.
        if (!TimeEditor.IsValid)
        {
            return;
        }

        // Prepayment counts only when it was taken. For example, an entered 50 that was not taken
        // is sent as 0.
        var prepaid = TimeEditor.PrepaidTaken ? TimeEditor.PrepaidAmount : 0m;
        Result = new OpenResult(
            tariff.Id,
            TimeEditor.TotalMinutes,
            prepaid,
            _customerId,
            TimeEditor.PrepaidMethod,
            TimeEditor.TotalAmount);
        DialogResult = true;
    }

    private void OnPickCustomer(object sender, RoutedEventArgs e)
    {
        var picker = new CustomerPickDialog { Owner = this, StationToken = StationToken };
        if (picker.ShowDialog() != true)
        {
            return;
        }
        _customerId = picker.SelectedCustomerId;
        CustomerBtn.Content = _customerId is null ? "Müşteri (isteğe bağlı)" : picker.SelectedCustomerName;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
