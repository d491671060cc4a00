/*
 * Shows a dismissible strip when a station receipt fails to print, and prints pre-bills for open
 * tables. A polled failure id is checked against _lastNotifiedStationFailureId. When the id is
 * newer, the failure list is fetched and the matching entry fills the strip, and
 * _activeStationFailureId records which failure the Retry button reprints. The strip, its
 * 20-second auto-hide DispatcherTimer and the active id are cleared together in HidePrinterNotice,
 * which Retry success, Setup, Close and the timer all call. The Setup button opens the printer
 * settings tab and loads its cards.
 */
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Threading;
using RalteTor.Edge.Shared;
using Wpf.Ui.Controls;
using WpfApplication = System.Windows.Application;

namespace RalteTor.Edge.UI;

public partial class MainWindow
{
    // Bir istasyon fişi basılamadığında Feed'de sessizce kalmasın diye pencereye dikkat çeken şerit.
    private async Task CheckStationPrintFailureAsync(long latestFailureId)
    {
        // Ids are treated as increasing: an id equal to or below the last notified one counts as
        // already shown, so polls that repeat the same latest id make no request.
        if (latestFailureId <= _lastNotifiedStationFailureId) return;
        try
        {
            // If this request throws, the assignment below is skipped, so the same id passes the
            // guard again on the next poll.
            var failures = await Http.GetFromJsonAsync<List<StationPrintFailureView>>("/api/local/printer/station-failures", Json);
            // Uses the entry whose Id matches the polled id, and falls back to the first entry
            // when that id is absent. A null or empty list gives null, and no strip is shown.
            var failure = failures?.FirstOrDefault(f => f.Id == latestFailureId) ?? failures?.FirstOrDefault();
            _lastNotifiedStationFailureId = latestFailureId; // aynı şeridi yoklama aralığı boyunca bir daha gösterme
            if (failure is not null) NotifyStationPrintFailure(failure);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Servis geçici olarak ulaşılamıyorsa bir sonraki yoklamada tekrar denenir.
        }
    }

    private void NotifyStationPrintFailure(StationPrintFailureView failure)
    {
        // Kept so Retry knows which failure to reprint; HidePrinterNotice clears it, which makes a
        // late Retry click a no-op.
        _activeStationFailureId = failure.Id;
        PrinterNoticeTitle.Text = $"{failure.StationLabel} fişi yazdırılamadı ({failure.Subject})";
        PrinterNoticeDetail.Text =
            $"{failure.Error} Sipariş kaydedildi; yazıcıyı kontrol edip yeniden yazdırabilirsiniz.";
        PrinterNoticeSetupBtn.Visibility = Visibility.Visible;
        if (PrinterNoticeRetryBtn is not null)
        {
            PrinterNoticeRetryBtn.Visibility = Visibility.Visible;
            PrinterNoticeRetryBtn.IsEnabled = true;
        }
        PrinterNotice.Visibility = Visibility.Visible;
        // The timer is created once and reused. Stop then Start restarts the 20-second period, so
        // a second failure shown while the strip is open gets a full display time instead of what
        // was left of the first.
        _printerNoticeTimer ??= CreatePrinterNoticeTimer();
        _printerNoticeTimer.Stop();
        _printerNoticeTimer.Start();
    }

    private async void OnPrinterNoticeRetry(object sender, RoutedEventArgs e)
    {
        // With no active failure (the strip was already hidden), the click does nothing.
        if (_activeStationFailureId is not { } failureId) return;
        // Disabled while the request runs so repeated clicks cannot post the same reprint twice;
        // the finally block re-enables it even if the post throws.
        if (PrinterNoticeRetryBtn is not null) PrinterNoticeRetryBtn.IsEnabled = false;
        try
        {
            var result = await PostReceiptAsync($"/api/local/printer/station-failures/{failureId}/reprint");
            if (result.Printed)
            {
                HidePrinterNotice();
                Status("İstasyon fişi yeniden yazdırıldı.");
            }
            else
            {
                // Başarısız denemede şerit açık kalır ve nedeni gösterilir.
                PrinterNoticeDetail.Text = result.Detail;
            }
        }
        finally
        {
            if (PrinterNoticeRetryBtn is not null) PrinterNoticeRetryBtn.IsEnabled = true;
        }
    }

    private DispatcherTimer CreatePrinterNoticeTimer()
    {
        // A DispatcherTimer ticks on the dispatcher thread, so the Tick handler can change
        // controls directly.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        timer.Tick += (_, _) => HidePrinterNotice();
        return timer;
    }

    // Kilit, otomatik gizleme zamanlayıcısı ve şerit birlikte indirilir: zamanlayıcı taze bir kilidi
    // tesadüfen gizlemesin, kapatılmış şerit arkasına görünmez bir üst kilit bırakmasın diye.
    private void HidePrinterNotice()
    {
        _printerNoticeTimer?.Stop();
        _activeStationFailureId = null;
        if (PrinterNoticeRetryBtn is not null) PrinterNoticeRetryBtn.Visibility = Visibility.Collapsed;
        if (PrinterNotice is not null) PrinterNotice.Visibility = Visibility.Collapsed;
    }

    private void OnPrinterNoticeSetup(object sender, RoutedEventArgs e)
    {
        HidePrinterNotice();
        OpenPrinterSettings();
    }

    private void OnPrinterNoticeClose(object sender, RoutedEventArgs e) => HidePrinterNotice();

    private void OpenPrinterSettings()
    {
        NavSettingsPage.IsChecked = true;
        // Setting IsChecked to a value it already has raises no change, so an already selected
        // printer tab would never reload; in that case the cards are loaded here instead.
        if (SettingsTabPrinter.IsChecked == true)
        {
            _ = LoadPrinterCardAsync();
            return;
        }
        SettingsTabPrinter.IsChecked = true; // sekme geçişi yaşam döngüsünü tetikler
    }

    private async Task LoadPrinterCardAsync()
    {
        // Each Http is set only while unset. The receipt card's Saved handler is attached inside
        // the same null check, so it is subscribed only once however often the tab is loaded.
        SettingsPrinterCard.Http ??= Http;
        SettingsKitchenPrinterCard.Http ??= Http;
        SettingsBarPrinterCard.Http ??= Http;
        if (SettingsReceiptCard.Http is null)
        {
            SettingsReceiptCard.Http = Http;
            // Fiş kartı kaydolunca işletme ayarları yeniden yüklenir.
            SettingsReceiptCard.Saved += () => _ = LoadBusinessSettingsAsync();
        }
        SettingsReceiptCard.Render(_settings, Can("settings.manage"));
        var canManage = Can("settings.manage");
        // The three printer cards load at the same time. The task finishes when all three have
        // finished, and a fault in any one surfaces through WhenAll.
        await Task.WhenAll(SettingsPrinterCard.LoadAsync(canManage), SettingsKitchenPrinterCard.LoadAsync(canManage), SettingsBarPrinterCard.LoadAsync(canManage));
    }

    private async void OnPrintPreBill(object sender, RoutedEventArgs e)
    {
        if (_selectedTableId is not { } tableId) return;
        var table = _tables.FirstOrDefault(t => t.Id == tableId);
        // A selected id with no matching table also lands here, because null does not match the
        // pattern.
        if (table is not { Occupied: true, SessionId: { } sessionId })
        {
            StatusError("Adisyon yalnız açık masa için yazdırılır.");
            return;
        }
        await PrintPreBillAsync(table.Name, sessionId);
    }

    // Ödenmez geçici fiş; oturumu kapatmaz, masa Açık kalır.
    private async Task<bool> PrintPreBillAsync(string tableName, long sessionId)
    {
        var result = await PrintOnRequestAsync($"/api/local/sessions/{sessionId}/prebill", $"{tableName} adisyonu");
        if (result.Printed)
        {
            Status($"{tableName}: adisyon yazdırıldı.");
            Feed($"{tableName}: adisyon (ön hesap) yazdırıldı", "order", "order.receipt");
        }
        else if (result.Kind == ReceiptOutcomeKind.PrintFailed) StatusError($"{tableName}: {result.Detail}");
        return result.Printed;
    }

}
