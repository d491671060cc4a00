/*
 * Handles three features of the cash-register window, all through the local HTTP service behind
 * Http: session-expiry alerts, a business-wide data reset, and installing a staged update. For
 * expiry, TickExpiredSessions advances table clocks and toasts on each call and may repeat the
 * alarm, while SyncExpiredToasts rebuilds the expired-toast list and then refreshes the strip and
 * tray balloons. Both alarm paths share _lastExpiryAlarmAt and _expiryAlarmMuted, and
 * _expiredStripDismissed and _manualToastDismissed record per-session user choices between syncs.
 * For updates, a fresh status snapshot decides between an elevated script and
 * BeginInstallHandoffAsync. The service's /health version is then checked, and the expected
 * version is kept in UiPreferences so a restarted window can still report the result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using RalteTor.Edge.Shared;
using WinApp = System.Windows.Application;
using WinForms = System.Windows.Forms;

namespace RalteTor.Edge.UI;

public partial class MainWindow
{
    /// <summary>
    /// Three gates must all pass in order: the warning confirmation, the owner credential dialog
    /// and the manager PIN dialog. Cancelling any of them returns before a request is sent.
    /// </summary>
    private async void OnDataReset(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(
                "İşletmenin BÜTÜN işlem geçmişi silinecek: hesaplar, adisyonlar, tahsilatlar, vardiyalar, kasa ve stok hareketleri, raporlar.\n\n"
                + "Silme yalnız bu kasada değil, BULUTTA ve işletmenin BÜTÜN kasalarında yapılır. Menü, tarife, masa, müşteri ve personel kayıtları silinmez.\n\n"
                + "Bu işlem GERİ ALINAMAZ. Devam edilsin mi?",
                "Verileri Sıfırla", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        var cred = new DataResetDialog { Owner = this };
        if (!cred.ShowDialog().GetValueOrDefault()) return;

        var pin = new PinDialog("Veri sıfırlaması için yönetici PIN'i girin") { Owner = this };
        if (!pin.ShowDialog().GetValueOrDefault()) return;

        try
        {
            // Credentials, PIN and the wallet flag travel in one request, and each attempt carries
            // a new confirmationId in Guid "N" form, which is 32 hex digits without hyphens.
            var response = await Http.PostAsJsonAsync(
                "/api/local/data-reset",
                new
                {
                    ownerEmail = cred.Email, ownerPassword = cred.Password, managerPin = pin.Pin,
                    resetCustomerWallets = cred.ResetCustomerWallets,
                    confirmationId = Guid.NewGuid().ToString("N"),
                });
            // A 403 is handled before the body is read, so a forbidden reply is shown the same way
            // whatever its content.
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                ShowDataResetFailure(DataResetFailureFormatter.FromResult("forbidden", null));
                return;
            }

            var result = await response.Content.ReadFromJsonAsync<JsonElement>();
            // A reply with no "ok" property, or with ok false, counts as a failure, and the whole
            // JSON body is handed to the formatter to build the notice.
            if (!(result.TryGetProperty("ok", out var okEl) && okEl.GetBoolean()))
            {
                ShowDataResetFailure(DataResetFailureFormatter.FromJson(result));
                return;
            }
            // alreadyRunning still counts as success; it only changes the status text, because the
            // server has a reset in progress.
            var alreadyRunning = result.TryGetProperty("alreadyRunning", out var ar) && ar.GetBoolean();
            Status(alreadyRunning
                ? "Bu sıfırlama zaten çalışıyor — kasalar sırayla temizlenecek."
                : "Sıfırlama başlatıldı. Bulut temizlendi; kasalar ilk senkron turunda kendini temizleyecek.");
        }
        catch (Exception ex)
        { ShowDataResetFailure(DataResetFailureFormatter.FromResult("offline", ex.Message)); }
    }

    /// <summary>
    /// The short title goes to the status bar, then a modal dialog shows the full notice and blocks
    /// until it is closed.
    /// </summary>
    private void ShowDataResetFailure(DataResetFailureNotice notice)
    {
        StatusError(notice.Title);
        var dialog = new DataResetFailureDialog(notice) { Owner = this };
        dialog.ShowDialog();
    }

    // ---- Overdue chip ----------------------------------------------------------

    private void UpdateOverdueChip(int count)
    {
        // The overdue chip and the mute chip appear and disappear together, both driven by whether
        // count is above zero.
        OverdueChip.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        OverdueText.Text = count == 1 ? "1 masa süresi doldu" : $"{count} masa süresi doldu";
        MuteChip.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // An alarm is considered only when the count rises. For example, 2 to 3 may ring, but 3 to
        // 3 or 3 to 2 never does. Storing the count right after the comparison keeps the next call
        // comparing against this one.
        var arrived = count > _lastOverdueCount;
        _lastOverdueCount = count;
        // Reaching zero clears the mute, so the next table that expires is heard again without the
        // user unmuting by hand.
        if (count == 0)
        {
            _expiryAlarmMuted = false;
            UpdateMuteChip();
            return;
        }
        if (!arrived || _expiryAlarmMuted) return;
        var now = DateTimeOffset.Now;
        // A rise that comes within ExpiryAlarmCooldown of the last alarm stays silent.
        if (now - _lastExpiryAlarmAt < ExpiryAlarmCooldown) return;
        // The timestamp moves only when PlayAlarm reports that it played, so a skipped play does
        // not start a cooldown.
        if (PlayAlarm(AlarmTrigger.NewlyExpired)) _lastExpiryAlarmAt = now;
    }

    /// <summary>
    /// Switches to the tables view and selects the first table in list order that is either
    /// auto-paused after expiry or simply expired.
    /// </summary>
    private async void OnOverdueClick(object sender, MouseButtonEventArgs e)
    {
        NavMasalar.IsChecked = true;
        var expired = _tables.FirstOrDefault(t => t.IsExpiredAutoPaused || t.IsExpired);
        if (expired != null) await SelectAsync(expired);
    }

    // ---- Expired-session toast stack -------------------------------------------

    private void TickExpiredSessions()
    {
        // Clocks and toasts advance on every call. The repeat alarm is considered only when at
        // least one toast asks for it.
        if (!TickLiveCounters(DateTimeOffset.UtcNow)) return;
        var now = DateTimeOffset.Now;
        // This shares _lastExpiryAlarmAt with UpdateOverdueChip, so an alarm from either path
        // delays the next repeat by ExpiryAlarmRepeatInterval.
        if (now - _lastExpiryAlarmAt < ExpiryAlarmRepeatInterval) return;
        if (PlayAlarm(AlarmTrigger.PendingOverdue)) _lastExpiryAlarmAt = now;
    }

    // Advances every table clock, the selected table's panel time and the
    // toasts. Returns whether any toast wants the repeat alarm.
    private bool TickLiveCounters(DateTimeOffset now)
    {
        // An auto-paused table counts down its pause window instead of its session clock, so the
        // two timers never advance together.
        foreach (var table in _tables)
        {
            if (table.IsExpiredAutoPaused)
                table.TickAutoPause(now);
            else
                table.TickClock(now);
        }
        // Only the selected table's ring text is refreshed, and only while it is occupied either
        // locally or remotely.
        if (_selectedTableId is { } selectedId)
        {
            var selected = _tables.FirstOrDefault(t => t.Id == selectedId);
            if (selected is { Occupied: true } || selected is { RemoteOccupied: true })
                BigRingTime.Text = selected.PanelTimeText;
        }
        // Every toast is ticked even after one already wants the alarm, because |= only combines
        // the flags and does not stop the loop.
        var due = false;
        foreach (var toast in _expiredToasts)
        {
            toast.Tick(now);
            due |= toast.WantsAlarm;
        }
        return due;
    }

    // Rebuilds the toast collection from the current expired set, ordered by
    // overrun, moving items in place so unchanged toasts stay untouched.
    private void SyncExpiredToasts()
    {
        // Drops a dismissal once its session is no longer expired and running. If that session
        // later expires again, its toast can reappear.
        _expiredStripDismissed.RemoveWhere(sessionId =>
            !_tables.Any(t => t.SessionId == sessionId && t.IsExpired && !t.IsExpiredAutoPaused));

        // An auto-paused table is always eligible, even if dismissed. A plain expired table needs
        // to be unpaused and not dismissed. Both need an occupied table with a session id.
        bool Eligible(TableItem t) => t.Occupied
            && t.SessionId is { } userSessionId
            && (t.IsExpiredAutoPaused
                || (t.IsExpired && !t.Paused && !_expiredStripDismissed.Contains(userSessionId)));

        // Walks backwards so RemoveAt does not shift entries that have not been visited yet. A
        // toast survives only if its table is still eligible with the same session, so a new
        // session on the same table replaces the old toast.
        for (var i = _expiredToasts.Count - 1; i >= 0; i--)
        {
            var toast = _expiredToasts[i];
            var table = _tables.FirstOrDefault(t => t.Id == toast.TableId);
            if (table != null && Eligible(table) && table.SessionId == toast.SessionId) continue;
            _expiredToasts.RemoveAt(i);
            // Removing the entry both answers whether the user's own action removed this toast and
            // clears the flag, so it applies only once.
            var wasManualDismissed = _manualToastDismissed.Remove(toast.SessionId);
            // Unexpectedly removed (auto-resume) but the session still runs:
            // say so — otherwise the toast vanishes with no explanation.
            if (toast.IsAutoPaused && !wasManualDismissed
                && table != null && table.Occupied && !table.Paused
                && table.SessionId == toast.SessionId)
                Feed($"{toast.TableName} devam ediyor", "warn", "session.resumed");
        }

        // The tolerance comes from the slider, then the settings, then 1, and is clamped to 1..10
        // minutes. For example, 15 becomes 10 and 0 becomes 1.
        var toleranceMinutes = Math.Clamp((int)(SetExpiryTolerance?.Value ?? _settings?.SessionExpiryToleranceMinutes ?? 1), 1, 10);
        foreach (var table in _tables.Where(Eligible))
        {
            var sessionId = table.SessionId!.Value;
            // Toasts are matched by table id, so Sync also takes in a changed session id, name and
            // timers for an existing toast.
            var existing = _expiredToasts.FirstOrDefault(t => t.TableId == table.Id);
            if (existing != null)
                existing.Sync(sessionId, table.Name, table.AutoPauseEndsAt,
                    table.AutoPauseRemainingSeconds ?? 0, table.IsExpiredAutoPaused,
                    table.ClockAnchor, table.RemainingSeconds);
            else
            {
                // An auto-paused table shows its remaining settlement window
                // in whole minutes; otherwise the tolerance setting applies.
                var remaining = table.AutoPauseRemainingSeconds ?? toleranceMinutes * 60;
                // Example: an auto-paused table with 150 s left shows ceil(2.5) = 3 minutes, and
                // 20 s shows the floor of 1. A table that is not auto-paused and has no pause
                // seconds, with a tolerance of 3, gets remaining 180 and shows 3 minutes.
                var visibleMinutes = table.IsExpiredAutoPaused
                    ? Math.Max(1, (int)Math.Ceiling(remaining / 60.0))
                    : toleranceMinutes;
                _expiredToasts.Add(new ExpiredToastVm(
                    table.Id,
                    sessionId,
                    table.Name,
                    table.AutoPauseEndsAt,
                    remaining,
                    visibleMinutes,
                    table.IsExpiredAutoPaused,
                    clock: table.ClockAnchor,
                    sessionRemainingSeconds: table.RemainingSeconds));
            }
        }
        // Sorts by overrun, largest first, using Move so existing items keep their identity and
        // bindings. Example: [A 30 s, B 90 s] gives the order [B, A]; at i = 0, B is found at
        // index 1 and moved to 0, and A is then already at 1.
        var ordered = _expiredToasts.OrderByDescending(t => t.OverrunSeconds).ToList();
        for (var i = 0; i < ordered.Count; i++)
        {
            var from = _expiredToasts.IndexOf(ordered[i]);
            if (from != i) _expiredToasts.Move(from, i);
        }
        // The strip and tray alerts are refreshed after the reorder so they read the final list.
        RefreshExpiredStrip();
        NotifyTrayTimeAlerts();
    }

    // Tray balloon for tables that just expired or have 5 minutes left; a
    // warning without any expiry plays the expiring-soon alarm.
    private void NotifyTrayTimeAlerts()
    {
        // Collects table names for two groups, so that one balloon can report every new expiry and
        // five-minute warning from this pass.
        var expired = new List<string>();
        var warning = new List<string>();
        foreach (var t in _tables)
        {
            // Tables without an occupied session or a known remaining time cannot produce a time
            // alert.
            if (!t.Occupied || t.SessionId is not { } sessionId || t.RemainingSeconds is not { } remaining) continue;
            if (TimeAlertPolicy.Due(remaining, t.ActiveSeconds) is not { } kind) continue;
            // HashSet.Add returns false for a key already sent, so each key from
            // TimeAlertPolicy.Key alerts at most once.
            if (!_trayAlertsSent.Add(TimeAlertPolicy.Key(sessionId, remaining, t.ActiveSeconds, kind))) continue;
            if (kind == TimeAlertKind.Expired)
            {
                // The matching FiveMinutesLeft key is recorded as well, so these same inputs
                // cannot also raise a separate warning.
                _trayAlertsSent.Add(TimeAlertPolicy.Key(sessionId, remaining, t.ActiveSeconds, TimeAlertKind.FiveMinutesLeft));
                expired.Add(t.Name);
            }
            else
            {
                warning.Add(t.Name);
            }
        }
        // The expiring-soon sound plays even when there is no tray icon, and only when no table
        // expired in this pass.
        if (expired.Count == 0 && warning.Count > 0) PlayAlarm(AlarmTrigger.ExpiringSoon);
        if (_tray == null || (expired.Count == 0 && warning.Count == 0)) return;
        // Example: expired [A, B] and warning [C] give the title "2 masanın süresi doldu" and the
        // body "A, B · 5 dk kaldı: C".
        var title = expired.Count > 0
            ? (expired.Count == 1 ? "Süre doldu: " + expired[0] : $"{expired.Count} masanın süresi doldu")
            : (warning.Count == 1 ? "5 dk kaldı: " + warning[0] : $"{warning.Count} masada 5 dk kaldı");
        var body = expired.Count > 0
            ? (expired.Count == 1 ? "Süre sınırını yazın, duraklatın ya da hesabı alın." : string.Join(", ", expired))
                + (warning.Count > 0 ? " · 5 dk kaldı: " + string.Join(", ", warning) : "")
            : string.Join(", ", warning);
        // The balloon asks for an 8000 ms timeout and uses a warning icon when anything expired; a
        // failure is logged and not rethrown.
        try { _tray.ShowBalloonTip(8000, title, body, expired.Count > 0 ? WinForms.ToolTipIcon.Warning : WinForms.ToolTipIcon.Info); }
        catch (Exception ex) { UiLog.Error("TrayTimeAlert", ex); }
    }

    private void RefreshExpiredStrip()
    {
        var any = _expiredToasts.Count > 0;
        ExpiredStrip.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        // The hidden-to-visible change is detected before the visibility is set, so
        // OnExpiredBarShownForActionMenu runs once each time the bar appears.
        var barOnNewExpiry = any && ExpiredBar.Visibility != Visibility.Visible;
        ExpiredBar.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        if (barOnNewExpiry) OnExpiredBarShownForActionMenu();
        if (!any) ExpiredPopup.IsOpen = false;
        ExpiredStripCount.Text = $"{_expiredToasts.Count} masanın süresi doldu";
        // At most four names are joined, with an ellipsis added once there are more than four. The
        // pager appears from four toasts upward.
        var joined = string.Join(" · ", _expiredToasts.Take(4).Select(t => t.TableName));
        ExpiredBarText.Text = _expiredToasts.Count > 4
            ? $"{_expiredToasts.Count} masanın süresi doldu: {joined} …"
            : $"{_expiredToasts.Count} masanın süresi doldu: {joined}";
        ExpiredStripPager.Visibility = _expiredToasts.Count > 3 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnExpiredBarClick(object sender, MouseButtonEventArgs e)
    {
        ExpiredPopup.IsOpen = !ExpiredPopup.IsOpen;
    }

    private async void OnExpiredToastAddTime(object sender, RoutedEventArgs e)
    {
        // Each toast button carries its view model in Tag; any other sender is ignored.
        if (sender is not FrameworkElement { Tag: ExpiredToastVm toast }) return;
        var table = _tables.FirstOrDefault(x => x.Id == toast.TableId);
        if (table == null) return;
        // Marking the session before selecting means the later removal of this toast does not post
        // an unexplained "devam ediyor" feed line.
        _manualToastDismissed.Add(toast.SessionId);
        await SelectAsync(table);
        // The time-limit handler runs only after the selection finishes, so it acts on this
        // toast's table.
        OnTimeLimit(this, new RoutedEventArgs());
    }

    private async void OnExpiredToastClose(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: ExpiredToastVm toast }) return;
        var table = _tables.FirstOrDefault(x => x.Id == toast.TableId);
        if (table == null) return;
        _manualToastDismissed.Add(toast.SessionId);
        await SelectAsync(table);
        // The primary action is invoked on the table just selected, as if its own button had been
        // pressed.
        OnPrimaryAction(this, new RoutedEventArgs());
    }

    private async void OnExpiredToastPause(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: ExpiredToastVm toast }) return;
        // The mark is set before the request, so it stays in place until this toast is removed by
        // a later sync.
        _manualToastDismissed.Add(toast.SessionId);
        try
        {
            // Any exception from the request is treated as a lost connection.
            var response = await Http!.PostAsJsonAsync($"/api/local/sessions/{toast.SessionId}/pause", new { });
            if (!response.IsSuccessStatusCode)
            {
                StatusError(toast.TableName + ": duraklatılamadı — "
                    + await ServerErrorAsync(response, "oturum uygun değil"));
                return;
            }
            // On success the toast is removed at once instead of waiting for the next sync, and
            // the tables are then reloaded.
            _expiredToasts.Remove(toast);
            RefreshExpiredStrip();
            Status($"{toast.TableName}: duraklatıldı.");
            Feed($"{toast.TableName} duraklatıldı — aşım işlemiyor", "warn", "session.paused");
            await RefreshTablesSafeAsync();
        }
        catch { SetConn(false); }
    }

    private async void OnExpiredToastResume(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: ExpiredToastVm toast }) return;
        _manualToastDismissed.Add(toast.SessionId);
        // The toast is removed before any request, so it disappears right away whatever the
        // outcome.
        _expiredToasts.Remove(toast);
        RefreshExpiredStrip();
        // For a table that expired but is still running, no request is made. The session is only
        // dismissed from the strip until it stops being expired.
        if (!toast.IsAutoPaused)
        {
            _expiredStripDismissed.Add(toast.SessionId);
            return;
        }
        try
        {
            var response = await Http!.PostAsJsonAsync($"/api/local/sessions/{toast.SessionId}/resume", new { });
            if (!response.IsSuccessStatusCode)
            {
                StatusError(toast.TableName + ": devam ettirilemedi — "
                    + await ServerErrorAsync(response, "oturum uygun değil"));
                // After a failed resume the tables are reloaded, so the toast comes back on the
                // next sync if the table is still eligible.
                await RefreshTablesSafeAsync();
                return;
            }
            Status($"{toast.TableName}: devam ediyor.");
            Feed($"{toast.TableName} devam ediyor", "warn", "session.resumed");
            await RefreshSelectionAsync();
        }
        catch { SetConn(false); }
    }

    private void OnMuteExpiryAlarm(object sender, MouseButtonEventArgs e)
    {
        // Both mute controls toggle the same flag, and UpdateMuteChip keeps both labels matched to
        // it.
        _expiryAlarmMuted = !_expiryAlarmMuted;
        UpdateMuteChip();
        Status(_expiryAlarmMuted ? "Süre alarmı susturuldu." : "Süre alarmı açıldı.");
    }

    private void UpdateMuteChip()
    {
        MuteText.Text = _expiryAlarmMuted ? "Sesi aç" : "Sustur";
        StripMuteButton.Content = _expiryAlarmMuted ? "Sesi aç" : "Sesi kapat";
    }

    private void OnStripMuteExpiryAlarm(object sender, RoutedEventArgs e)
    {
        _expiryAlarmMuted = !_expiryAlarmMuted;
        UpdateMuteChip();
        Status(_expiryAlarmMuted ? "Süre alarmı susturuldu." : "Süre alarmı açıldı.");
    }

    private void OnExpiredStripPrev(object sender, RoutedEventArgs e)
    {
        // Scrolls back one viewport width, clamped at 0.
        ExpiredStripScroll.ScrollToHorizontalOffset(Math.Max(0, ExpiredStripScroll.HorizontalOffset - ExpiredStripScroll.ViewportWidth));
    }

    private void OnExpiredStripNext(object sender, RoutedEventArgs e)
    {
        ExpiredStripScroll.ScrollToHorizontalOffset(ExpiredStripScroll.HorizontalOffset + ExpiredStripScroll.ViewportWidth);
    }

    // ---- Update chip + banner (click to install) -------------------------------

    private async Task<UpdateStatusSnapshot?> RefreshUpdateChipAsync()
    {
        // Every path updates the remembered snapshot, chip and banner, including failure, and
        // returns the snapshot for OnUpdateClick to decide on.
        try
        {
            var root = await Http!.GetFromJsonAsync<JsonElement>("/api/local/update/status");
            var snapshot = ParseUpdateStatus(root);
            RememberUpdateSnapshot(snapshot);
            if (snapshot == null || !snapshot.Staged)
            {
                UpdateChip.Visibility = Visibility.Collapsed;
                RefreshUpdateReadyBanner(DateTimeOffset.Now);
                return snapshot;
            }
            // Example: TargetVersion "1.2" gives "v1.2 hazır — Kur", and a mandatory update is
            // prefixed with "ZORUNLU: ".
            var target = string.IsNullOrWhiteSpace(snapshot.TargetVersion) ? "Güncelleme hazır" : $"v{snapshot.TargetVersion} hazır — Kur";
            UpdateText.Text = snapshot.Mandatory ? $"ZORUNLU: {target}" : target;
            // The update window decision only adds its message to the tooltip; it does not hide
            // the chip.
            var windowDecision = UpdateWindowPolicy.Evaluate(BuildUpdateWindowInputs(snapshot, DateTimeOffset.Now));
            UpdateChip.ToolTip = snapshot.Mandatory
                ? $"Zorunlu güncelleme indirildi ve doğrulandı. Açık masalar korunur; kurulum ~1-2 dk sürer.\n{windowDecision.Message}"
                : $"İndirilen güncellemeyi kur.\n{windowDecision.Message}";
            UpdateChip.Visibility = Visibility.Visible;
            RefreshUpdateReadyBanner(DateTimeOffset.Now);
            return snapshot;
        }
        catch
        {
            // Any failure, such as network or JSON, clears the remembered snapshot, hides the chip
            // and returns null.
            RememberUpdateSnapshot(null);
            UpdateChip.Visibility = Visibility.Collapsed;
            RefreshUpdateReadyBanner(DateTimeOffset.Now);
            return null;
        }
    }

    private async void OnUpdateClick(object sender, MouseButtonEventArgs e)
    {
        // The status is fetched again on click, so the decisions below use fresh values rather
        // than whatever the chip last showed.
        var snapshot = await RefreshUpdateChipAsync();
        if (snapshot == null || !snapshot.Staged)
        {
            Status("Kurulacak hazır bir güncelleme yok.");
            return;
        }
        var label = string.IsNullOrWhiteSpace(snapshot.TargetVersion) ? "hazır güncelleme" : $"v{snapshot.TargetVersion}";

        // A service that is not running elevated cannot replace itself:
        // install through a UAC prompt instead.
        if (snapshot.RefusalCode == ServiceNotElevatedCode || (!snapshot.ElevationAvailable && snapshot.RefusalCode == null))
        {
            // The elevation path is taken when the refusal code names a non-elevated service, or
            // when elevation is unavailable and no refusal code is given.
            await InstallWithElevationAsync();
            return;
        }
        // This is reached only with some other refusal code, so the server's own reason is shown
        // and nothing is installed.
        if (!snapshot.ElevationAvailable)
        {
            MessageBox.Show($"{label} şu an kurulamıyor:\n{snapshot.RefusalReason}",
                "Güncellemeyi kur", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // A refusal that open-session consent can overcome goes on to the confirmation below; any
        // other refusal is shown and stops.
        var decision = UpdateWindowPolicy.EvaluateInstallRequest(
            UpdateInstallConsent.UserRequested, true, snapshot.Mandatory,
            snapshot.OpenSessions, snapshot.OpenOrders, snapshot.PendingOutbox, false);
        // consented becomes true only after the user accepts the open-table warning, and it is
        // passed to the handoff.
        var consented = false;
        if (!decision.Allowed && !decision.NeedsOpenSessionConsent)
        {
            MessageBox.Show($"{label} şu an kurulmuyor:\n{decision.Message}",
                "Güncellemeyi kur", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (decision.NeedsOpenSessionConsent)
        {
            var subject = snapshot.Mandatory
                ? $"ZORUNLU güncelleme {label}."
                : $"Güncelleme {label}.";
            var headline = snapshot.Mandatory ? "Zorunlu güncelleme — açık masa var" : "Güncelleme — açık masa var";
            if (MessageBox.Show(
                    $"{subject}\n\n{decision.Message}\n\nAçık masaların süreleri ve adisyonları korunur; kasa yaklaşık 1 dakika hesap kapatamaz ve kurulum bitince kendiliğinden açılır.\n\nŞimdi kurulsun mu?",
                    headline,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
            consented = true;
        }
        else if (MessageBox.Show(
                     $"İndirilen güncelleme ({label}) kurulacak.\n\nServis durdurulacak, veritabanı ve mevcut sürüm yedeklenecek; yeni sürüm açılamazsa otomatik geri dönülecek. Kasa ekranı kurulum sırasında kapanır ve bitince kendiliğinden yeniden açılır (~1-2 dk).\n\nDevam edilsin mi?",
                     "Güncellemeyi kur", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // Called only after one of the two confirmations has returned Yes.
        await BeginInstallHandoffAsync(UpdateInstallConsent.UserRequested, consented);
    }

    private async Task InstallWithElevationAsync()
    {
        // Three candidate locations for the script are checked in order.
        var baseDir = AppContext.BaseDirectory;
        var candidates = new[]
        {
            System.IO.Path.Combine(baseDir, "apply-staged-update.ps1"),
            System.IO.Path.Combine(baseDir, "..", "core", "apply-staged-update.ps1"),
            System.IO.Path.Combine(baseDir, "..", "apply-staged-update.ps1"),
        };
        // If none exists, the first candidate is used, so the confirmation and the missing-script
        // error still show a concrete path.
        var script = candidates.FirstOrDefault(System.IO.File.Exists) ?? candidates[0];

        // The versions are read before launch so the result can later be compared with the
        // starting version.
        var (currentVersion, targetVersion) = await ReadUpdateVersionsAsync();
        var label = string.IsNullOrWhiteSpace(targetVersion) ? "hazır güncelleme" : $"v{targetVersion}";
        var confirm = MessageBox.Show(
            $"İndirilen güncelleme ({label}) kurulacak.\n\nKasa servisi yönetici yetkisiyle çalışmadığı için Windows yönetici onayı isteyecek. Servis durdurulacak, mevcut sürüm yedeklenecek ve yeni sürüm açılamazsa otomatik geri dönülecek.\n\nDevam edilsin mi?\n\n{script}",
            "Güncellemeyi kur",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;
        if (!System.IO.File.Exists(script))
        {
            StatusError($"Kurulum betiği bulunamadı: {script}");
            return;
        }
        try
        {
            // Saved before launch so that a window started after the install can report the
            // outcome through ReportPendingUpdateOutcomeAsync.
            UiPreferences.PendingUpdateVersion = targetVersion;
            // The "runas" verb with shell execute raises the Windows elevation prompt. Declining
            // it throws, which lands in the catch and clears the pending version.
            Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-ExecutionPolicy Bypass -NoProfile -File \"{script}\" -HealthPort {DefaultHealthPort}",
                UseShellExecute = true,
                Verb = "runas",
            });
            UpdateChip.Visibility = Visibility.Collapsed;
            Status($"{label} kuruluyor — servis yeniden başlatılıyor, lütfen bekleyin…");
            // Waiting stays inside the try, so an exception while waiting also resets the pending
            // version and the chip.
            await WaitForInstallOutcomeAsync(currentVersion, targetVersion, label);
        }
        catch (Exception ex)
        {
            UiPreferences.PendingUpdateVersion = null;
            await RefreshUpdateChipAsync();
            StatusError("Kurulum başlatılamadı: " + ex.Message);
        }
    }

    // After elevation, verify the restart actually produced the target version
    // instead of trusting the script (it may have rolled back).
    private async Task WaitForInstallOutcomeAsync(string? startingVersion, string? targetVersion, string targetLabel)
    {
        // Polls every 3 s until InstallVerifyWindow runs out, with the first probe after one
        // delay. A null health reply during the restart just continues the loop.
        var deadline = DateTimeOffset.UtcNow + InstallVerifyWindow;
        while (DateTimeOffset.UtcNow < deadline)
        {
            await Task.Delay(System.TimeSpan.FromSeconds(3));
            var running = await ReadHealthVersionAsync();
            if (running != null && InstalledVersionSatisfies(running, targetVersion, startingVersion))
            {
                UiPreferences.PendingUpdateVersion = null;
                Status($"{targetLabel} kuruldu — uygulama yeniden başlatılıyor.");
                Feed($"Güncelleme kuruldu: {targetLabel}", "money", "system.update");
                return;
            }
        }

        // On timeout the pending version is cleared and the service's install error is shown if it
        // gives one, otherwise a default reason.
        UiPreferences.PendingUpdateVersion = null;
        var error = await ReadInstallErrorAsync();
        StatusError("Kurulum tamamlanamadı: " + (error ?? "sürüm değişmedi (kurulum geri alınmış olabilir)"));
        await RefreshUpdateChipAsync();
    }

    // Without a known target, any version different from the starting one
    // counts as installed; otherwise the running version must match the target.
    private static bool InstalledVersionSatisfies(string running, string? target, string? startingVersion)
    {
        // Example: with no target, starting "1.4" and running "1.5" counts as installed. With no
        // starting version the result is always false, so the wait runs to its deadline.
        if (string.IsNullOrWhiteSpace(target))
        {
            return !string.IsNullOrWhiteSpace(startingVersion)
                && !UpdateVersionMatch.Same(startingVersion, running);
        }
        return UpdateVersionMatch.Same(target, running);
    }

    /// <summary>Reports the outcome of an update that was started before the
    /// window restarted: the confirmed version or the install error.</summary>
    private async Task ReportPendingUpdateOutcomeAsync()
    {
        // The saved version is cleared before probing, so the outcome is reported only once even
        // if the probe fails.
        var expected = UiPreferences.PendingUpdateVersion;
        if (string.IsNullOrWhiteSpace(expected)) return;
        UiPreferences.PendingUpdateVersion = null;
        var running = await ReadHealthVersionAsync();
        if (running != null && UpdateVersionMatch.Same(expected, running))
        {
            Status($"v{expected} kuruldu.");
            Feed($"Güncelleme kuruldu: v{expected}", "money", "system.update");
            return;
        }
        var error = await ReadInstallErrorAsync();
        // A null running version is shown as "v?".
        StatusError("Kurulum tamamlanamadı: " + (error ?? $"v{expected} kurulmadı, çalışan sürüm v{running ?? "?"}"));
    }

    private async Task<string?> ReadHealthVersionAsync()
    {
        // Any failure returns null, and callers treat that as the version not being confirmed yet.
        try
        {
            var health = await Http!.GetFromJsonAsync<JsonElement>("/health");
            return FullRunningVersion(health);
        }
        catch { return null; }
    }
}
