/*
 * Keeps the window's minimum size inside the current monitor's work area, lays out the session
 * fact rows, polls support notifications, and drives the automatic update window. Window and
 * display events call FitMinimumToMonitor, which clamps the design minimum to the monitor. Each
 * update timer tick refreshes the cached status snapshot when it is stale. If a restart is
 * possible it asks once per target version; otherwise it passes the snapshot, idle time and dialog
 * state to UpdateWindowPolicy, whose Countdown or Install state shows the strip or starts the
 * install handoff. _updateTickBusy, _updateHandoffBusy and _closeIntent gate every tick, and
 * StartUpdateWindow and StopUpdateWindow pair the timer, tray icon and session-ending
 * subscription.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows;
using System.Windows.Media;
using Grid = System.Windows.Controls.Grid;
using RalteTor.Edge.Shared;
using Wpf.Ui.Controls;
using DrawingPoint = System.Drawing.Point;
using Forms = System.Windows.Forms;
using Separator = System.Windows.Controls.Separator;
using WpfApplication = System.Windows.Application;

namespace RalteTor.Edge.UI;

public partial class MainWindow : FluentWindow
{
    // Pencerenin asgari boyutu, bulunduğu ekranın çalışma alanına sığacak şekilde kısılır.
    private void InitScreenFit()
    {
        // The fit is redone when the handle appears, when the DPI changes and when the window
        // moves, since each can change the monitor or scale being measured.
        SourceInitialized += (_, _) => FitMinimumToMonitor();
        DpiChanged += (_, _) => FitMinimumToMonitor();
        LocationChanged += (_, _) => FitMinimumToMonitor();
        // SystemEvents is static and outlives the window, so the handler is removed on Closed.
        // Otherwise the static event would keep holding the closed window.
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        Closed += (_, _) => Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
    }

    /// <summary>
    /// This event is not guaranteed to arrive on the UI thread, so the refit is sent through the
    /// Dispatcher before it touches MinWidth and MinHeight.
    /// </summary>
    private void OnDisplaySettingsChanged(object? sender, EventArgs e) =>
        Dispatcher.BeginInvoke(new Action(FitMinimumToMonitor));

    private void FitMinimumToMonitor()
    {
        // Before SourceInitialized there is no window handle and so no monitor to measure, so the
        // call is skipped.
        if (new WindowInteropHelper(this).Handle == IntPtr.Zero) return;
        ApplyMinimumForWorkArea(MonitorWorkArea.GetForWindow(this));
    }

    internal void ApplyMinimumForWorkArea(Rect workArea)
    {
        var (width, height) = WindowSizing.ClampMinimum(
            workArea.Width, workArea.Height, DesignMinWidth, DesignMinHeight);
        // The 0.5-pixel tolerance skips changes at rounding level: a current MinWidth of 1024.3
        // against a clamped 1024 is left as it is, so layout is not invalidated for nothing.
        if (Math.Abs(MinWidth - width) > 0.5) MinWidth = width;
        if (Math.Abs(MinHeight - height) > 0.5) MinHeight = height;
    }

    // --- Oturum künye satırları ---

    private void InitSessionFacts()
    {
        SelTariffRow.Configure("Tarife", "Tarife", "değiştirmek için dokunun");
        SelStartRow.Configure("Başlangıç saati", "Başlangıç", "düzeltmek için dokunun");
        SelTariffRow.ActionButton.Click += OnChangeTariff;
        SelStartRow.ActionButton.Click += OnEditStartTime;
    }

    // Sunucudan gelen canlı tarife/başlangıç bilgisi yalnız masada hâlâ aynı oturum varsa uygulanır;
    // geç dönen yanıt başka bir oturuma sızmaz.
    private void SetLiveSessionFacts(TableItem it, long sessionId, string tariffName, DateTimeOffset startedAt)
    {
        if (it.SessionId != sessionId) return;
        _factsSessionId = sessionId;
        _factsLiveTariff = tariffName;
        _factsLiveStart = startedAt;
        ApplySessionFacts(it);
    }

    /// <summary>
    /// The facts layout is passed only while the facts block is visible; otherwise default is used,
    /// so a hidden block does not affect whether the quick edits row shows.
    /// </summary>
    private void ApplyQuickEditsRowVisibility() =>
        SelQuickEdits.Visibility = SessionFactRows.QuickEditsRowVisible(
            BtnQuickOrder.Visibility == Visibility.Visible, BtnEditCustomer.Visibility == Visibility.Visible,
            BtnPanelAdisyon.Visibility == Visibility.Visible,
            SelSessionFacts.Visibility == Visibility.Visible ? _factsLayout : default)
                ? Visibility.Visible : Visibility.Collapsed;

    // Künye satırlarının düzeni, siparişler için ölçülen alana göre seçilir.
    private void FitSessionFacts(double measuredOrdersRoom)
    {
        // Returns when the facts are hidden or the measurement is NaN or infinite, so a layout is
        // never chosen from an area that was not measured.
        if (SelSessionFacts.Visibility != Visibility.Visible
            || !double.IsFinite(measuredOrdersRoom)) return;
        // The quick edits height is refreshed only while the row is visible and laid out. While it
        // is collapsed, the last measured height keeps being used in the stacked estimate.
        if (SelQuickEdits.Visibility == Visibility.Visible && SelQuickEdits.ActualHeight > 0)
            _quickEditsBlockHeight = SelQuickEdits.ActualHeight + SelQuickEdits.Margin.Top;
        ApplySessionFactsLayout(SessionFactRows.Decide(SessionFactRows.StackedEquivalent(
            measuredOrdersRoom, _factsLayout, _quickEditsBlockHeight)));
    }

    // Öğe ve görsel ağaçtaki tüm ataları görünürse true döner.
    private static bool IsShownInTree(FrameworkElement element)
    {
        // Walks parent by parent until GetParent returns null, and returns false at the first
        // UIElement that is Hidden or Collapsed. An element not yet in a visual tree is judged by
        // its own Visibility alone.
        for (DependencyObject? at = element; at is not null; at = VisualTreeHelper.GetParent(at))
            if (at is UIElement shown && shown.Visibility != Visibility.Visible) return false;
        return true;
    }


    private void ApplySessionFactsLayout(SessionFactsLayout layout)
    {
        // Returning early when the layout is unchanged stops repeated measurements from
        // reassigning every grid size and margin.
        if (layout == _factsLayout) return;
        _factsLayout = layout;
        // Both two-column layouts put the start row next to the tariff row in column 2, with a
        // 4-pixel gap column. The single-column layouts remove the second column and stack the
        // start row in grid row 2, below a 4-pixel gap row.
        var twoColumns = layout != SessionFactsLayout.SingleColumn;
        SelFactsGapColumn.Width = new(twoColumns ? 4 : 0);
        SelFactsSecondColumn.Width = twoColumns ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        SelFactsGapRow.Height = new(twoColumns ? 0 : 4);
        Grid.SetRow(SelStartRow, twoColumns ? 0 : 2);
        Grid.SetColumn(SelStartRow, twoColumns ? 2 : 0);
        SelTariffRow.Compact = twoColumns;
        SelStartRow.Compact = twoColumns;
        var compact = layout == SessionFactsLayout.SingleColumnCompact;
        // Kompakt düzende üst boşluklar daraltılır.
        SelSessionFacts.Margin = new(0, compact ? 2 : 6, 0, 0);
        SelSummaryBox.Margin = new(0, compact ? 2 : 6, 0, 0);
        // Runs after _factsLayout is updated, because the quick edits visibility reads the current
        // layout.
        ApplyQuickEditsRowVisibility();
        DetailTabs.Margin = new(0, compact ? 4 : 10, 0, 0);
        TabBodyOrders.Margin = new(0, compact ? 2 : 6, 0, 0);
    }

    // --- Destek bildirimleri ---

    private async Task RefreshSupportNotificationsAsync(bool force = false)
    {
        var now = DateTimeOffset.UtcNow;
        // Unless forced, this polls at most once per SupportNotificationInterval. The timestamp is
        // stored before the request, so a failed request also waits a full interval before the
        // next try.
        if (!force && now - _supportNotificationsCheckedAt < SupportNotificationInterval) return;
        _supportNotificationsCheckedAt = now;

        SupportNotificationsView? view;
        try
        {
            view = await Http.GetFromJsonAsync<SupportNotificationsView>(
                "/api/local/support/notifications", Json);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // Yerel servis geçici olarak ulaşılamıyorsa bir sonraki yoklamada tekrar denenir.
            return;
        }
        if (view is null) return;

        ShowSupportBadge(view.UnreadCount);
        // The badge count is always updated; only the feed entries, sound, flash and balloon
        // require the cloud to be available.
        if (!view.CloudAvailable) return;

        // Add returns false for ids already in the set, so each message id is announced at most
        // once. Ids are added before the first-load time filter, so old messages dropped on the
        // first poll are never announced later.
        var seen = _seenSupportMessageIds;
        var first = !_supportNotificationsPrimed;
        // On the first poll only, items older than SupportNotificationFirstLoadWindow are dropped,
        // while items without CreatedAt are kept. Items are sorted oldest first, with undated ones
        // ahead of dated ones, so items[^1] is the newest.
        var items = view.Items
            .Where(item => seen.Add(item.MessageId))
            .Where(item => !first || item.CreatedAt is not { } createdAt
                                  || now - createdAt <= SupportNotificationFirstLoadWindow)
            .OrderBy(item => item.CreatedAt)
            .ToList();
        // Set even when nothing passes the filters, so the first-load window applies only to the
        // first poll that reaches this point.
        _supportNotificationsPrimed = true;
        if (items.Count == 0) return;

        foreach (var item in items)
            Feed(SupportNotificationSentence(item), "info", "support.reply");
        var latest = items[^1];
        Status(SupportNotificationSentence(latest));
        System.Media.SystemSounds.Asterisk.Play();
        TaskbarFlash.Flash(this);
        ShowSupportBalloon(latest, items.Count);
    }

    private void ShowSupportBadge(int unreadCount)
    {
        if (SupportBadge is null || SupportBadgeText is null) return;
        // Counts above 99 are capped, so 150 shows "99+". Zero or a negative count hides the
        // badge.
        SupportBadgeText.Text = unreadCount > 99
            ? "99+"
            : unreadCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        SupportBadge.Visibility = unreadCount > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowSupportBalloon(SupportCloudNotification latest, int count)
    {
        if (_tray is null) return;
        // One item uses its own title and several items show a count, but the detail text always
        // comes from the newest item.
        var title = count == 1
            ? SupportNotificationTitle(latest)
            : $"{count} yeni destek mesajı";
        var detail = string.IsNullOrWhiteSpace(latest.Excerpt)
            ? latest.Subject
            : $"{latest.Subject}: {latest.Excerpt}";
        // Balloon errors are logged instead of thrown, so a tray problem cannot break the poll
        // that called this.
        try
        {
            _tray.ShowBalloonTip(8000, title, detail, Forms.ToolTipIcon.Info);
        }
        catch (Exception ex)
        {
            UiLog.Error("TraySupportNotification", ex);
        }
    }

    private static string SupportNotificationTitle(SupportCloudNotification item) =>
        item.Kind == "closed" ? "Destek talebiniz kapatıldı" : $"{item.AuthorLabel} yanıtladı";

    private static string SupportNotificationSentence(SupportCloudNotification item) =>
        item.Kind == "closed"
            ? $"Destek: \"{item.Subject}\" talebiniz kapatıldı"
            : $"Destek: \"{item.Subject}\" talebinize {item.AuthorLabel} yanıt verdi";

    /// <summary>
    /// The port of the LocalApi address, used as the fallback when the status has no usable
    /// healthPort.
    /// </summary>
    private static int DefaultHealthPort => new Uri(LocalApi).Port;

    private void StartUpdateWindow()
    {
        // The tray is set up before the timer starts, because tick handling uses _tray for
        // balloons.
        EnsureTray();
        WpfApplication.Current.SessionEnding += OnWindowsSessionEnding;
        _updateWindowTimer.Tick += OnUpdateWindowTick;
        _updateWindowTimer.Start();
    }

    private void StopUpdateWindow()
    {
        _updateWindowTimer.Stop();
        if (WpfApplication.Current is { } application)
            application.SessionEnding -= OnWindowsSessionEnding;
        // The field is cleared after Dispose, so later null checks on _tray skip tray work instead
        // of using a disposed icon.
        if (_tray is not null)
        {
            _tray.Visible = false;
            _tray.Dispose();
            _tray = null;
        }
    }

    /// <summary>
    /// Once the intent is SessionEnd, every later update tick returns early, because ticks only run
    /// while the intent is Ask.
    /// </summary>
    private void OnWindowsSessionEnding(object? sender, SessionEndingCancelEventArgs e) =>
        _closeIntent = WindowCloseIntent.SessionEnd;

    // --- Güncelleme penceresi (bkz. RalteTor.Edge.Shared.UpdateWindowPolicy) ---

    // updates/status gövdesinden yalnız pencere kararının ihtiyaçlarını ayıkla. Gövde bir nesne değilse
    // null döner: eldeki kanıttan fazlasına hükmedilmez.
    private static UpdateStatusSnapshot? ParseUpdateStatus(System.Text.Json.JsonElement status)
    {
        // Returns the fallback unless the element is an object whose property is a number that
        // fits in an int. For example, 3.5 or "3" both give the fallback.
        static int Number(System.Text.Json.JsonElement element, string name, int fallback) =>
            element.ValueKind == System.Text.Json.JsonValueKind.Object
            && element.TryGetProperty(name, out var value)
            && value.ValueKind == System.Text.Json.JsonValueKind.Number
            && value.TryGetInt32(out var number) ? number : fallback;
        // True only for a literal JSON true; false, a string "true" or a missing property all give
        // false.
        static bool Flag(System.Text.Json.JsonElement element, string name) =>
            element.ValueKind == System.Text.Json.JsonValueKind.Object
            && element.TryGetProperty(name, out var value)
            && value.ValueKind == System.Text.Json.JsonValueKind.True;

        if (status.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
        // A missing or non-object staged or installNow leaves a default JsonElement whose
        // ValueKind is Undefined. The helpers then return their fallbacks without throwing.
        var staged = status.TryGetProperty("staged", out var stagedElement) && stagedElement.ValueKind == System.Text.Json.JsonValueKind.Object
            ? stagedElement : default;
        var installNow = status.TryGetProperty("installNow", out var installNowElement) && installNowElement.ValueKind == System.Text.Json.JsonValueKind.Object
            ? installNowElement : default;
        var isStaged = staged.ValueKind == System.Text.Json.JsonValueKind.Object;
        return new UpdateStatusSnapshot(
            Staged: isStaged,
            TargetVersion: isStaged
                ? NonEmpty(staged, "targetVersion") ?? NonEmpty(staged, "version")
                : null,
            RunningVersion: FullRunningVersion(status),
            Mandatory: isStaged && Flag(staged, "mandatory"),
            OpenSessions: Number(status, "openSessions", 0),
            OpenOrders: Number(status, "openOrders", 0),
            PendingOutbox: Number(status, "pendingOutbox", 0),
            ElevationAvailable: Flag(installNow, "available"),
            RefusalCode: NonEmpty(installNow, "code"),
            RefusalReason: NonEmpty(installNow, "reason"),
            RefusalLogPath: NonEmpty(installNow, "logPath"),
            HealthPort: Number(installNow, "healthPort", DefaultHealthPort));
    }

    // Son durumu kaydet; tepsideki "Güncellemeyi kur" maddesi yalnız hazır kurulumu varsa görünsün.
    private void RememberUpdateSnapshot(UpdateStatusSnapshot? snapshot)
    {
        // _updateSnapshotAt is the time that the tick compares against UpdateSnapshotMaxAge.
        _updateSnapshot = snapshot;
        _updateSnapshotAt = DateTimeOffset.Now;
        if (_trayInstallItem is null) return;
        _trayInstallItem.Visible = snapshot is { Staged: true };
        // With a target version X, the item reads "Güncellemeyi kur (vX)"; without one, the plain
        // text is used.
        _trayInstallItem.Text = string.IsNullOrEmpty(snapshot?.TargetVersion)
            ? "Güncellemeyi kur"
            : $"Güncellemeyi kur (v{snapshot.TargetVersion})";
    }

    private async void OnUpdateWindowTick(object? sender, EventArgs e)
    {
        // DispatcherTimer keeps ticking while this async body awaits, so this guard makes a tick
        // that arrives mid-run return instead of starting a second refresh or prompt.
        if (_updateTickBusy || _updateHandoffBusy || _closeIntent != WindowCloseIntent.Ask) return;
        _updateTickBusy = true;
        try
        {
            var now = DateTimeOffset.Now;
            if (now - _updateSnapshotAt > UpdateSnapshotMaxAge())
                await RefreshUpdateChipAsync();
            var banner = RefreshUpdateReadyBanner(now);
            // Prompts only when the window is visible and not minimized, no dialog, handoff or
            // countdown is active, and this target version has not been asked about yet.
            if (banner.CanRestart && IsVisible && WindowState != WindowState.Minimized
                && _updateSnapshot is { Staged: true } asked && !IsAnyDialogOpen() && !_updateHandoffBusy
                && _updateCountdownStartedAt is null && !IsUpdateVersionAlreadyAsked(asked.TargetVersion))
            {
                // The version key is stored before the prompt is awaited, so ticks during and
                // after the prompt treat this version as already asked and never prompt for it
                // twice.
                _updateAskedVersion = UpdateAskVersionKey(asked.TargetVersion);
                await AskAndInstallAsync(banner, asked);
                return;
            }
            // With no staged update, or while the backoff period runs, any running countdown is
            // cancelled and the strip is hidden.
            if (_updateSnapshot is not { Staged: true } snapshot || now < _updateWindowBackoffUntil)
            {
                ResetUpdateCountdown();
                return;
            }
            var decision = UpdateWindowPolicy.Evaluate(BuildUpdateWindowInputs(snapshot, now));
            switch (decision.State)
            {
                case UpdateWindowState.Countdown:
                    // The start time is recorded only on the first Countdown tick. Later ticks
                    // keep it, so the policy can measure elapsed countdown time and the tray
                    // balloon fires once per countdown.
                    if (_updateCountdownStartedAt is null)
                    {
                        _updateCountdownStartedAt = now;
                        NotifyCountdownFromTray(snapshot);
                    }
                    ShowUpdateStrip(decision, snapshot);
                    break;
                case UpdateWindowState.Install:
                    await InstallFromElapsedCountdownAsync();
                    break;
                default:
                    ResetUpdateCountdown();
                    break;
            }
        }
        catch (Exception ex)
        {
            // An exception escaping an async void handler would be rethrown on the dispatcher, so
            // it is logged here; the finally block always frees the busy flag.
            UiLog.Error("UpdateWindowTick", ex);
        }
        finally
        {
            _updateTickBusy = false;
        }
    }

    // Geri sayım dolunca durum tazelenir; kurulum yalnız karar hâlâ kurulum yönündeyse başlar.
    private async Task InstallFromElapsedCountdownAsync()
    {
        await RefreshUpdateChipAsync();
        // Evaluated with a fresh DateTimeOffset.Now after the awaited refresh, so an open session
        // or dialog that appeared during the countdown cancels the install.
        if (_updateSnapshot is not { Staged: true } snapshot
            || UpdateWindowPolicy.Evaluate(BuildUpdateWindowInputs(snapshot, DateTimeOffset.Now)).State != UpdateWindowState.Install)
        {
            ResetUpdateCountdown();
            return;
        }
        await BeginInstallHandoffAsync(UpdateInstallConsent.Automatic, false);
    }

    private TimeSpan UpdateSnapshotMaxAge()
    {
        // Status is refreshed most often during a countdown (every 3 s), then every 5 s while the
        // ready banner is Ready, and every 15 s otherwise.
        if (_updateCountdownStartedAt.HasValue) return TimeSpan.FromSeconds(3);
        return _updateReadyBannerState == UpdateReadyBannerState.Ready
            ? TimeSpan.FromSeconds(5)
            : TimeSpan.FromSeconds(15);
    }

    private UpdateWindowInputs BuildUpdateWindowInputs(UpdateStatusSnapshot snapshot, DateTimeOffset now) =>
        new(snapshot.Staged, snapshot.Mandatory, snapshot.ElevationAvailable, snapshot.OpenSessions, snapshot.OpenOrders,
            snapshot.PendingOutbox, NativeInput.IdleFor(), IsAnyDialogOpen(), FindRelaunchScript() is not null,
            UiPreferences.MandatoryUpdateDeferrals, _updateCountdownStartedAt, now);

    private bool IsAnyDialogOpen()
    {
        // Counts as a dialog: a modal WPF loop, the close prompt, a disabled main window (as
        // native modal dialogs leave their owner), or any other visible window of the application.
        if (ComponentDispatcher.IsThreadModal || _closePromptOpen) return true;
        if (NativeInput.IsDisabled(new WindowInteropHelper(this).Handle)) return true;
        return WpfApplication.Current.Windows.OfType<Window>()
            .Any(window => window != this && window.IsVisible);
    }

    private void ShowUpdateStrip(UpdateWindowDecision decision, UpdateStatusSnapshot snapshot)
    {
        var version = string.IsNullOrWhiteSpace(snapshot.TargetVersion) ? "" : $"v{snapshot.TargetVersion} — ";
        UpdateWindowTitle.Text = snapshot.Mandatory ? "ZORUNLU GÜNCELLEME" : "GÜNCELLEME";
        UpdateWindowText.Text = version + decision.Message;
        UpdateWindowDeferBtn.IsEnabled = decision.CanDefer;
        // A null DeferralsLeft shows the plain label; for example, 2 gives "Ertele (2 hak)".
        UpdateWindowDeferBtn.Content = decision.DeferralsLeft is { } left ? $"Ertele ({left} hak)" : "Ertele";
        UpdateWindowDeferBtn.ToolTip = decision.CanDefer
            ? "Bu pencereyi kapat; kasa yeniden boşta kalınca tekrar sorulur"
            : $"Zorunlu güncelleme {UpdateWindowPolicy.DeferralWindow.TotalHours:0} saatte en çok 3 kez ertelenebilir; hak doldu. Açık masa varsa kurulum yine beklenir.";
        UpdateWindowStrip.Visibility = Visibility.Visible;
        RefreshUpdateReadyBanner(DateTimeOffset.Now);
    }

    private void ResetUpdateCountdown()
    {
        // Clearing the start time means the next Countdown decision starts a new countdown, which
        // can show the tray balloon again.
        _updateCountdownStartedAt = null;
        UpdateWindowStrip.Visibility = Visibility.Collapsed;
    }

    // Pencere gizliyken geri sayım başlarsa tepsiden haber verilir.
    private void NotifyCountdownFromTray(UpdateStatusSnapshot snapshot)
    {
        // The balloon is skipped while the window is visible, since the strip already shows the
        // countdown there.
        if (IsVisible || _tray is null) return;
        var version = string.IsNullOrWhiteSpace(snapshot.TargetVersion) ? "Güncelleme" : $"v{snapshot.TargetVersion}";
        _tray.ShowBalloonTip(10000, $"{BrandContext.Current.ProductName} güncellemesi",
            $"Kasa boş: {version} {UpdateWindowPolicy.CountdownLength.TotalSeconds:0} sn sonra kurulacak. Ertelemek için kasa ekranını açın.",
            Forms.ToolTipIcon.Info);
    }
}
