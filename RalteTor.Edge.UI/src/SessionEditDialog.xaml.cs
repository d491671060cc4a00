/*
 * One dialog serves two edits of a table session, picked by mode: changing the tariff or
 * correcting the start time. The constructor reveals only that mode's section. OnConfirm validates
 * it, fills SelectedTariffId or SelectedTime, and closes with DialogResult true. Callers read
 * those properties and ApplyFromArrival afterward. A failed check writes to Err and keeps the
 * dialog open.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace RalteTor.Edge.UI;

public partial class SessionEditDialog : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Kept so OnConfirm validates the same section the constructor showed.
    /// </summary>
    private readonly SessionEditMode _mode;

    public long? SelectedTariffId { get; private set; }
    public TimeSpan? SelectedTime { get; private set; }
    /// <summary>
    /// Only a checked box counts; unchecked and indeterminate both give false. It only matters in
    /// tariff mode, where EffectiveSection is visible.
    /// </summary>
    public bool ApplyFromArrival => FromArrival.IsChecked == true;

    public SessionEditDialog(SessionEditMode mode, string tableName, IEnumerable<TariffOption>? tariffs = null, long? currentTariffId = null, string? currentTime = null)
    {
        InitializeComponent();
        _mode = mode;

        switch (mode)
        {
            case SessionEditMode.Tariff:
                HeadSub.Text = tableName + " · Tarife Değiştir";
                HintText.Text = "Yeni tarifeyi ve hangi sürede uygulanacağını seçin. Bundan sonrası seçilirse buraya kadarki ücret eski tarifede kesinleşir.";
                EffectiveSection.Visibility = Visibility.Visible;
                TariffSection.Visibility = Visibility.Visible;
                // A null tariffs list gives an empty combo, and OnConfirm will then keep asking
                // for a selection.
                var opts = (tariffs ?? Array.Empty<TariffOption>()).ToList();
                TariffCombo.ItemsSource = opts;
                TariffCombo.SelectedIndex = RalteTor.Edge.Shared.CheckoutMath.PreselectIndex(opts.Select(t => t.Id).ToList(), currentTariffId);
                break;
            case SessionEditMode.StartTime:
                HeadSub.Text = tableName + " · Başlangıç Saatini Düzelt";
                HintText.Text = "Süre ve tutar yeni başlangıç saatine göre yeniden hesaplanır.";
                TimeSection.Visibility = Visibility.Visible;
                TimeBox.Text = currentTime ?? "";
                // When the helper returns null, CurrentStartBox stays hidden.
                var currentLine = RalteTor.Edge.Shared.SessionChangeText.CurrentStartLine(currentTime);
                if (currentLine is not null)
                {
                    CurrentStartText.Text = currentLine;
                    CurrentStartBox.Visibility = Visibility.Visible;
                }
                break;
        }
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        Err.Text = "";

        switch (_mode)
        {
            case SessionEditMode.Tariff:
                // With nothing selected the dialog stays open, and SelectedTariffId stays null.
                if (TariffCombo.SelectedItem is not TariffOption selected)
                {
                    Err.Text = "Tarife seçin.";
                    return;
                }
                SelectedTariffId = selected.Id;
                break;
            case SessionEditMode.StartTime:
                // Two exact formats are tried in turn, so "14:30" and "9:05" are accepted. "1430",
                // "14.30" and hours beyond 23 fail. The text is trimmed first, so surrounding
                // spaces are ignored.
                if (!TimeSpan.TryParseExact(TimeBox.Text?.Trim(), @"hh\:mm", CultureInfo.InvariantCulture, out var t)
                    && !TimeSpan.TryParseExact(TimeBox.Text?.Trim(), @"h\:mm", CultureInfo.InvariantCulture, out t))
                {
                    Err.Text = "Saati SS:dd biçiminde girin (örn. 14:30).";
                    return;
                }
                // This carries only hours and minutes; placing it on a date is left to the caller.
                SelectedTime = t;
                break;
        }

        // Reached only after the mode's check passes; setting DialogResult closes the modal
        // window.
        DialogResult = true;
    }

    private void OnTimeBoxTextChanged(object sender, TextChangedEventArgs e)
    {
        // Any edit clears a stale error message. The check avoids rewriting an already empty text.
        if (!string.IsNullOrEmpty(Err.Text))
        {
            Err.Text = "";
        }
    }

    public static string FormatTimeInput(string input, string? previous = null)
        => RalteTor.Edge.Shared.CheckoutMath.FormatTimeInput(input, previous);

    /// <summary>
    /// On cancel, SelectedTariffId and SelectedTime keep their null defaults.
    /// </summary>
    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
