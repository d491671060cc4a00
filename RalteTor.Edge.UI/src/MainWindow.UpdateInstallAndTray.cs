/*
 * Drives the staged-update flow, the system tray icon and the close and exit prompts for the main
 * cash-register window. Update prompts, deferrals and the ready banner all read `_updateSnapshot`
 * and re-evaluate it through `EvaluateUpdateReadyBanner` before acting. An accepted install starts
 * a PowerShell relauncher and posts to the local `/api/local/update/install-now` endpoint. On HTTP
 * 202 it marks the close intent as `InstallHandoff` and shuts the application down. `_closeIntent`
 * is shared by the install handoff, the tray exit and `OnMainWindowClosing`, and it decides
 * whether a close is cancelled and turned into a prompt.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using Wpf.Ui.Controls;
using RalteTor.Edge.Shared;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace RalteTor.Edge.UI;

public partial class MainWindow : FluentWindow
{
    // ---------------- updates -----------------------------------------

    private async void OnUpdateWindowInstallNow(object sender, RoutedEventArgs e)
    {
        // The update window's install button always passes Cashier consent with no open-session
        // confirmation; whether the install really starts is decided inside the handoff.
        await BeginInstallHandoffAsync(UpdateInstallConsent.Cashier, false);
    }

    /// <summary>
    /// With no snapshot, or nothing staged, only the countdown is reset. Optional updates are
    /// deferred without being counted. Mandatory ones are counted in
    /// `UiPreferences.MandatoryUpdateDeferrals`, but only after the policy allows another deferral.
    /// </summary>
    private void OnUpdateWindowDefer(object sender, RoutedEventArgs e)
    {
        var snapshot = _updateSnapshot;
        if (snapshot is null || !snapshot.Staged)
        {
            ResetUpdateCountdown();
            return;
        }

        var now = DateTimeOffset.Now;
        if (snapshot.Mandatory)
        {
            // Pencere içinde izin verilen erteleme sayısı dolduysa reddet.
            var inputs = BuildUpdateWindowInputs(snapshot, now);
            // When `CanDefer` is false the method returns before `ResetUpdateCountdown`, so the
            // running countdown is left untouched and no deferral is recorded.
            var evaluation = UpdateWindowPolicy.Evaluate(inputs);
            if (!evaluation.CanDefer)
            {
                // The hours come from `DeferralWindow.TotalHours` formatted without decimals, so a
                // 24-hour window prints as 24.
                Status($"Zorunlu güncelleme {UpdateWindowPolicy.DeferralWindow.TotalHours:0} saatte {3} kez ertelendi; artık ertelenemez.");
                return;
            }

            var retained = UiPreferences.MandatoryUpdateDeferrals;
            // Builds a new sequence of the retained timestamps plus now and assigns it back, so
            // the preference setter receives the full list instead of an in-place change.
            UiPreferences.MandatoryUpdateDeferrals = [.. retained, now];
        }

        ResetUpdateCountdown();
        // A blank version falls back to a generic word; otherwise it is prefixed with "v", so
        // "2.4.1" becomes "v2.4.1".
        var label = string.IsNullOrWhiteSpace(snapshot.TargetVersion) ? "güncelleme" : $"v{snapshot.TargetVersion}";
        Feed("Güncelleme ertelendi: " + label, "warn", "system.update");
        Status($"{label} ertelendi; kasa yeniden boşta kalınca tekrar sorulacak.");
    }

    /// <summary>
    /// Evaluates the current snapshot, applies the result to the UI and returns the decision so
    /// callers can inspect it.
    /// </summary>
    private UpdateReadyBannerDecision RefreshUpdateReadyBanner(DateTimeOffset now)
    {
        var decision = EvaluateUpdateReadyBanner(_updateSnapshot, now);
        ApplyUpdateReadyBanner(decision);
        return decision;
    }

    private void ApplyUpdateReadyBanner(UpdateReadyBannerDecision decision)
    {
        // The state is stored before the visibility check, so a hidden decision is recorded too.
        _updateReadyBannerState = decision.State;

        if (!decision.Visible)
        {
            UpdateReadyBanner.Visibility = Visibility.Collapsed;
            // When the banner is hidden, the chip is forced visible only for a staged update;
            // otherwise its visibility is left as it was.
            if (_updateSnapshot?.Staged == true)
            {
                // Şerit kapandıysa çip eksik kalmasın.
                UpdateChip.Visibility = Visibility.Visible;
            }
            return;
        }

        UpdateReadyTitle.Text = decision.Title;
        UpdateReadyText.Text = decision.Message;
        UpdateReadyRestartBtn.Content = decision.ButtonText;
        // Both conditions are required, so the button stays disabled while a handoff is already
        // running, even if a restart would otherwise be allowed.
        UpdateReadyRestartBtn.IsEnabled = decision.CanRestart && !_updateHandoffBusy;
        // Appearance and icon follow `CanRestart`: a primary button with a restart icon when
        // installing is possible, a secondary one with a hidden-eye icon when not.
        UpdateReadyRestartBtn.Appearance = decision.CanRestart
            ? ControlAppearance.Primary
            : ControlAppearance.Secondary;
        UpdateReadyRestartBtn.Icon = decision.CanRestart
            ? new SymbolIcon { Symbol = SymbolRegular.ArrowClockwise24 }
            : new SymbolIcon { Symbol = SymbolRegular.EyeOff24 };
        UpdateReadyBanner.Visibility = Visibility.Visible;
        // Şerit aynı bilgiyi taşıyor; çipi çiftlememek için gizle.
        UpdateChip.Visibility = Visibility.Collapsed;
    }

    private async void OnUpdateReadyRestart(object sender, RoutedEventArgs e)
    {
        if (_updateHandoffBusy)
        {
            return;
        }

        // Disabled before the first await so a second click cannot start another check while this
        // one is pending.
        UpdateReadyRestartBtn.IsEnabled = false;

        try
        {
            // Durumu yeniden doğrula: şerit eskimiş olabilir; yalnız gerçekten
            // kurulabilir bir güncelleme varsa devam et.
            var latestSnapshot = await RefreshUpdateChipAsync();
            var latest = EvaluateUpdateReadyBanner(latestSnapshot, DateTimeOffset.Now);
            ApplyUpdateReadyBanner(latest);

            // Continues only when the fresh decision allows a restart and a snapshot exists;
            // otherwise the status shows the banner's button text, or a no-update message if the
            // banner is hidden.
            if (!latest.CanRestart || latestSnapshot is null)
            {
                Status(latest.Visible
                    ? latest.ButtonText
                    : "Kurulacak hazır bir güncelleme yok.");
                return;
            }

            await AskAndInstallAsync(latest, latestSnapshot);
        }
        catch (Exception ex)
        {
            // Exceptions not handled inside the handoff end up here and are logged and shown in
            // the status line.
            UiLog.Error("UpdateReadyRestart", ex);
            StatusError("Kurulum başlatılamadı: " + ex.Message);
        }
        finally
        {
            // Kurulum gerçekten başladıysa pencere zaten kapanıyor; başlamadıysa
            // (iptal, onay vazgeçilmesi, hata) güncel duruma göre yeniden değerlendir.
            if (_closeIntent == WindowCloseIntent.Ask)
            {
                RefreshUpdateReadyBanner(DateTimeOffset.Now);
            }
        }
    }

    /// <summary>
    /// The elevated path skips the question entirely. Otherwise the user is asked Yes/No; Yes
    /// re-validates the update before handing off, and No dismisses the banner for this version.
    /// </summary>
    private async Task AskAndInstallAsync(UpdateReadyBannerDecision decision, UpdateStatusSnapshot snapshot)
    {
        if (decision.UseElevatedInstall)
        {
            await InstallWithElevationAsync();
            return;
        }

        // "?" is shown in place of a missing version.
        var target = string.IsNullOrWhiteSpace(snapshot.TargetVersion) ? "?" : snapshot.TargetVersion;
        var activity = UpdateWindowPolicy.OpenActivityNotice(snapshot.OpenSessions, snapshot.OpenOrders);
        // The open-session wording is used only when the decision requires that consent and the
        // activity notice is non-empty; otherwise the generic backup-and-rollback text is shown.
        var text = decision.NeedsOpenSessionConsent && activity.Length > 0
            ? $"Yeni güncelleme geldi: v{target}.\n\n{activity} Masaların süreleri ve adisyonları korunur; kurulum sırasında (yaklaşık 1-2 dakika) hesap kapatılamaz.\n\nŞimdi kurulsun mu?"
            : $"Yeni güncelleme geldi: v{target}.\n\nŞimdi kurulsun mu? Kasa ekranı kurulum sırasında kapanır ve bitince kendiliğinden açılır (yaklaşık 1-2 dakika). Veritabanı ve mevcut sürüm önce yedeklenir; yeni sürüm açılamazsa otomatik geri dönülür.";
        // Mandatory updates get a different title and a warning icon instead of a question icon.
        var title = snapshot.Mandatory ? "Zorunlu güncelleme geldi" : "Güncelleme geldi";
        var icon = snapshot.Mandatory ? MessageBoxImage.Warning : MessageBoxImage.Question;
        var answer = System.Windows.MessageBox.Show(
            this,
            text,
            title,
            MessageBoxButton.YesNo,
            icon);
        if (answer == MessageBoxResult.Yes)
        {
            // The dialog is modal and the user may answer much later, so the snapshot is fetched
            // and evaluated again before anything is installed.
            var latestSnapshot = await RefreshUpdateChipAsync();
            var latest = EvaluateUpdateReadyBanner(latestSnapshot, DateTimeOffset.Now);
            ApplyUpdateReadyBanner(latest);
            if (!latest.CanRestart || latestSnapshot is null)
            {
                Status(latest.Visible
                    ? latest.ButtonText
                    : "Kurulacak hazır bir güncelleme yok.");
                return;
            }

            var confirmOpenSessions = latest.NeedsOpenSessionConsent;
            // Onaydan sonra açık oturum onayı gerekli hale geldiyse, o bilgiyle
            // yeniden sor.
            if (latest.NeedsOpenSessionConsent && !decision.NeedsOpenSessionConsent)
            {
                // Re-asks with the latest decision. The recursion is at most one level deep: on
                // the second pass `decision.NeedsOpenSessionConsent` is already true, so this
                // branch cannot be taken again.
                await AskAndInstallAsync(latest, latestSnapshot);
                return;
            }

            // Passes the latest consent flag, so the server sees the open-session confirmation
            // that matches the text the user answered.
            await BeginInstallHandoffAsync(UpdateInstallConsent.Cashier, confirmOpenSessions);
        }
        else
        {
            // Answering No hides the banner for the policy's dismissal length, keyed by this
            // snapshot's version.
            DismissUpdateReadyBanner(snapshot.TargetVersion);
        }
    }

    /// <summary>Sürüm bilinmiyorsa sabit bir anahtar kullanılır.</summary>
    private static string UpdateAskVersionKey(string? targetVersion)
    {
        // Blank versions share the fixed key "staged", so null and "  " both map to the same
        // entry.
        if (!string.IsNullOrWhiteSpace(targetVersion))
        {
            return targetVersion;
        }

        return "staged";
    }

    /// <summary>
    /// Returns false when nothing has been asked yet. Otherwise it matches either through
    /// `UpdateVersionMatch.Same` or a case-insensitive key comparison, so an ask stored as "staged"
    /// also matches any later blank version.
    /// </summary>
    private bool IsUpdateVersionAlreadyAsked(string? targetVersion)
    {
        if (_updateAskedVersion is null)
        {
            return false;
        }

        return UpdateVersionMatch.Same(_updateAskedVersion, targetVersion)
            || string.Equals(_updateAskedVersion, UpdateAskVersionKey(targetVersion), StringComparison.OrdinalIgnoreCase);
    }
    private void OnUpdateReadyLater(object sender, RoutedEventArgs e)
    {
        // The Later button dismisses using the current snapshot's version, or null when there is
        // no snapshot.
        DismissUpdateReadyBanner(_updateSnapshot?.TargetVersion);
    }

    private void DismissUpdateReadyBanner(string? targetVersion)
    {
        var now = DateTimeOffset.Now;
        // Stores the version together with the time until which the banner stays hidden; the same
        // now is passed to the refresh so both use one clock reading.
        UiPreferences.UpdateBannerDismissal = (targetVersion, UpdateReadyBannerPolicy.DismissUntil(now));
        RefreshUpdateReadyBanner(now);
        // The dismissal length is shown in whole hours.
        Status($"Güncelleme uyarısı {UpdateReadyBannerPolicy.DismissLength.TotalHours:0} saat gizlendi; üst şeritteki çipten yine kurulabilir.");
    }

    /// <summary>
    /// A single handoff runs at a time. Idle-window consent without a relauncher is abandoned with
    /// a backoff. HTTP 202 closes the app for the install, and any other status stops the
    /// relauncher, sets the backoff and reports the error.
    /// </summary>
    private async Task BeginInstallHandoffAsync(UpdateInstallConsent consent, bool confirmOpenSessions)
    {
        if (_updateHandoffBusy)
        {
            return;
        }

        // Set before any await, so a re-entrant call from another button returns at the guard
        // above.
        _updateHandoffBusy = true;
        // Geri sayımı durdur; kurulum başlıyor.
        ResetUpdateCountdown();

        // Devir başlamadan yeniden açıcı süreç ayağa kalkmalı; yoksa
        // kurulumdan sonra kasa ekranı kendiliğinden geri gelmez.
        Process? relauncher = null;

        try
        {
            var snapshot = _updateSnapshot;
            relauncher = StartRelauncher(snapshot);

            // Only idle consent is abandoned when there is no script; the finally block still
            // clears the busy flag and refreshes the chip.
            if (relauncher is null && consent == UpdateInstallConsent.Idle)
            {
                // Betik yoksa kurulum bitince kasayı açacak bir süreç de yoktur;
                // otomatik devir yapılmaz, yalnız elle başlatılan kurulum devam eder.
                _updateWindowBackoffUntil = DateTimeOffset.Now + UpdateWindowBackoff;
                return;
            }

            // The body carries the initiator ("idle-window" or "cashier") and the consent flag;
            // the `using` disposes the response when the method exits.
            using var response = await Http.PostAsJsonAsync(
                "/api/local/update/install-now",
                new
                {
                    initiator = consent == UpdateInstallConsent.Idle ? "idle-window" : "cashier",
                    confirmOpenSessions,
                });
            // An unreadable body yields a default element whose `ValueKind` is `Undefined`, so
            // every Object check below fails and the fallbacks are used.
            var json = await ReadJsonOrDefaultAsync(response);

            // Only 202 Accepted counts as a started install; any other status, including 200,
            // takes the failure path.
            if (response.StatusCode == System.Net.HttpStatusCode.Accepted)
            {
                // A present `targetVersion` that is not a string or null makes `GetString` throw
                // `InvalidOperationException`, which the filtered catch below handles by stopping
                // the relauncher.
                var targetVersion = json.ValueKind == JsonValueKind.Object
                    && json.TryGetProperty("targetVersion", out var tv)
                    ? tv.GetString()
                    : null;
                // Without a version in the response, the snapshot's version is used.
                targetVersion ??= snapshot?.TargetVersion;
                UiPreferences.PendingUpdateVersion = targetVersion;
                Feed("Güncelleme kuruluyor: v" + targetVersion, "money", "system.update");

                // This case can only be reached with Cashier consent, because idle consent without
                // a relauncher returned earlier.
                if (relauncher is null)
                {
                    System.Windows.MessageBox.Show(
                        "Kurulum başladı. Kasa ekranını otomatik açacak betik bulunamadı; kurulum bitince (~1-2 dk) kasa ekranını elle açın.",
                        "Güncelleme",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }

                // Sets the `InstallHandoff` intent, so the finally block below neither clears the
                // busy flag nor refreshes the chip.
                CloseForUpdateInstall();
                return;
            }

            // Setting the local to null afterwards keeps the catch block from stopping the same
            // process a second time.
            StopRelauncher(relauncher);
            relauncher = null;

            // The server's error text is used only when "error" is a string; otherwise the status
            // code is shown, so a 409 reads "HTTP 409".
            var error = json.ValueKind == JsonValueKind.Object
                && json.TryGetProperty("error", out var errorEl)
                && errorEl.ValueKind == JsonValueKind.String
                ? errorEl.GetString()
                : null;
            var message = string.IsNullOrWhiteSpace(error)
                ? $"HTTP {(int)response.StatusCode}"
                : error;
            _updateWindowBackoffUntil = DateTimeOffset.Now + UpdateWindowBackoff;

            // Idle attempts report only to the feed, without a dialog; cashier-started attempts
            // get both a status error and a message box.
            if (consent == UpdateInstallConsent.Idle)
            {
                Feed("Otomatik güncelleme başlamadı: " + message, "warn", "system.update");
            }
            else
            {
                StatusError("Kurulum başlatılamadı: " + message);
                System.Windows.MessageBox.Show(
                    "Kurulum başlatılamadı:\n" + message,
                    "Güncelleme",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or IOException or
            System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // The filter covers network, timeout, file copy and process-start failures; any other
            // exception type propagates to the caller, such as the catch in
            // `OnUpdateReadyRestart`.
            StopRelauncher(relauncher);
            _updateWindowBackoffUntil = DateTimeOffset.Now + UpdateWindowBackoff;
            UiLog.Error("BeginInstallHandoff", ex);
            StatusError("Kurulum başlatılamadı: " + ex.Message);
        }
        finally
        {
            // Devir başarılıysa pencere zaten kapanıyor; hatada yeniden
            // denenebilsin diye burada serbest bırakılıyor.
            if (_closeIntent != WindowCloseIntent.InstallHandoff)
            {
                _updateHandoffBusy = false;
                // After the flag is released, the chip is refreshed so it shows whether the update
                // is still pending.
                await RefreshUpdateChipAsync();
            }
        }
    }

    /// <summary>Devirde cevap yalnız log ve arayüz içindir; cevap okunamamak ana akışı bozmamalı.</summary>
    private static async Task<JsonElement> ReadJsonOrDefaultAsync(HttpResponseMessage response)
    {
        try
        {
            // Only malformed JSON and unsupported content types are turned into the default
            // element; other exceptions still propagate.
            return await response.Content.ReadFromJsonAsync<JsonElement>();
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return default;
        }
    }

    private static string? FindRelaunchScript()
    {
        // The script is looked up only in the application's base directory.
        var path = Path.Combine(AppContext.BaseDirectory, RelaunchScriptName);
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Returns null when there is no script. Otherwise PowerShell runs a copy of the script saved
    /// under a GUID name in the temp folder, so the process never executes the file in the
    /// application directory.
    /// </summary>
    private static Process? StartRelauncher(UpdateStatusSnapshot? snapshot)
    {
        var script = FindRelaunchScript();
        if (script is null)
        {
            return null;
        }

        var temp = Path.Combine(Path.GetTempPath(), $"raltetor-relaunch-{Guid.NewGuid():N}.ps1");
        File.Copy(script, temp, overwrite: true);

        // Falls back to the UI executable in the base directory when the process path is unknown.
        var ui = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "RalteTor.Edge.UI.exe");
        var startInfo = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // Everything after `-File` and the script path is passed to the script as its own
        // parameters.
        foreach (var arg in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden", "-File", temp })
        {
            startInfo.ArgumentList.Add(arg);
        }
        // `AddArgument` skips blank values, so a null `TargetVersion` omits both the name and the
        // value. `HealthPort` is always sent because it falls back to `DefaultHealthPort`, and
        // numbers are formatted with the invariant culture.
        AddArgument("-HealthPort", (snapshot?.HealthPort ?? DefaultHealthPort).ToString(System.Globalization.CultureInfo.InvariantCulture));
        AddArgument("-UiExe", ui);
        AddArgument("-TargetVersion", snapshot?.TargetVersion);
        AddArgument("-PreviousVersion", snapshot?.RunningVersion);
        AddArgument("-InstallLog", snapshot?.RefusalLogPath);
        // Passes this process's id to the script as `-WaitForPid`.
        AddArgument("-WaitForPid", Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));

        return Process.Start(startInfo);

        void AddArgument(string name, string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            startInfo.ArgumentList.Add(name);
            startInfo.ArgumentList.Add(value);
        }
    }

    /// <summary>
    /// Null is a no-op. A live process is killed, kill failures are only logged, and the `Process`
    /// object is disposed in every case.
    /// </summary>
    private static void StopRelauncher(Process? relauncher)
    {
        if (relauncher is null)
        {
            return;
        }

        try
        {
            if (!relauncher.HasExited)
            {
                relauncher.Kill();
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            UiLog.Error("StopRelauncher", ex);
        }
        finally
        {
            relauncher.Dispose();
        }
    }

    private void CloseForUpdateInstall()
    {
        // Set first, so `OnMainWindowClosing` lets the close through instead of cancelling it.
        _closeIntent = WindowCloseIntent.InstallHandoff;
        CloseManagementPanel();
        UiLog.Info("UpdateHandoff", "Kurulum Core'a devredildi; kasa ekranı kapanıyor, yeniden açıcı bekliyor.");
        Close();
        // Pencere kapansa da uygulama açık kalmasın; kurulum için süreç tamamen kapanır.
        Application.Current.Shutdown();
    }

    // ---------------- tray --------------------------------------------
    // Pencere tepsiye küçültülebilir; tepsi menüsünden uygulama tamamen kapatılabilir.

    private void EnsureTray()
    {
        // Creates the tray only once; later calls return while the icon exists.
        if (_tray is not null)
        {
            return;
        }

        try
        {
            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add("Aç", null, (_, _) => ShowFromTray());
            // The install entry starts hidden until the update state is applied at the end of this
            // setup.
            _trayInstallItem = new System.Windows.Forms.ToolStripMenuItem("Güncellemeyi kur", null, (_, _) => InstallFromTray())
            {
                Visible = false,
            };
            menu.Items.Add(_trayInstallItem);
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            menu.Items.Add("Çıkış", null, (_, _) => ExitFromTray());

            _tray = new System.Windows.Forms.NotifyIcon
            {
                Icon = LoadTrayIcon(),
                Text = TrayText(),
                ContextMenuStrip = menu,
                Visible = true,
            };
            // Mağaza adı gelince tepsi etiketi de değişsin.
            BrandContext.Changed += () =>
            {
                // Checks the field each time because it can be null when the brand changes.
                if (_tray is not null)
                {
                    _tray.Text = TrayText();
                }
            };
            _tray.DoubleClick += (_, _) => ShowFromTray();
            _tray.BalloonTipClicked += (_, _) => ShowFromTray();

            // Tepsi menüsü mevcut güncelleme durumunu hemen yansıtsın.
            RememberUpdateSnapshot(_updateSnapshot);
        }
        catch (Exception ex)
        {
            // Tepsi kasanın vazgeçilmezi değil; kurulamasa da kasa çalışmalı.
            UiLog.Error("TrayInit", ex);
            // With `_tray` null, `HideToTray` falls back to minimizing and a later `EnsureTray`
            // call tries again.
            _tray = null;
        }
    }

    private static string TrayText()
    {
        var text = $"{BrandContext.Current.ProductName} — kasa";
        // The text is cut to at most 63 characters, so a 70-character label keeps only its first
        // 63.
        return text.Length <= 63 ? text : text[..63];
    }

    private static System.Drawing.Icon LoadTrayIcon()
    {
        var stream = System.Windows.Application.GetResourceStream(
            new Uri("pack://application:,,,/RalteTor.Edge.UI;component/raltetor.ico"));
        // Falls back to the system application icon when the packed resource is not found.
        return stream is not null
            ? new System.Drawing.Icon(stream.Stream)
            : System.Drawing.SystemIcons.Application;
    }

    /// <summary>
    /// İkinci açılış isteğinde çalışan pencereyi öne getirir.
    /// Tepsideysek de zaten açıksak da aynı şey: önüne getir.
    /// </summary>
    internal void BringToFrontFromSecondLaunch()
    {
        ShowFromTray();
        // A momentary Topmost cycle forces the window to the foreground.
        Topmost = true;
        Topmost = false;
    }

    private void ShowFromTray()
    {
        Show();
        // A minimized window is restored to maximized, not to normal size.
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Maximized;
        }

        Activate();
    }

    private void HideToTray()
    {
        // Without a tray the window is only minimized, because hiding it would leave no way to
        // reopen it.
        if (_tray is null)
        {
            // Tepsi kurulamadıysa yine de saklanabilelim; aksi halde kasa hiç kapanmıyor.
            WindowState = WindowState.Minimized;
            return;
        }

        Hide();

        // The balloon is shown once per `_trayHintShown` lifetime; later hides skip it.
        if (_trayHintShown)
        {
            return;
        }

        _trayHintShown = true;
        // 5000 is the balloon timeout in milliseconds.
        _tray.ShowBalloonTip(
            5000,
            BrandContext.Current.ProductName,
            "Kasa arka planda çalışıyor; masalar sürüyor. Açmak için simgeye çift tıklayın.",
            System.Windows.Forms.ToolTipIcon.Info);
    }

    private void InstallFromTray()
    {
        // Shows the window first, then calls the chip's click handler with null event arguments.
        ShowFromTray();
        // Güncelleme çipiyle aynı giriş kullanılır.
        OnUpdateClick(this, null);
    }

    private void ExitFromTray()
    {
        // Brings the window forward so the question appears over a visible window.
        ShowFromTray();
        if (MessageBox.Show(
                ExitPromptText("Kasa uygulaması kapatılsın mı? Masalar arka planda sürer."),
                "Çıkış",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            ExitApplication();
        }
    }

    /// <summary>
    /// Soruya açık masa, adisyon ve bekleyen güncelleme bilgisini ekler.
    /// </summary>
    private string ExitPromptText(string question)
    {
        // Tables come from the local occupied flags; orders come from the snapshot, with 0 when
        // there is none.
        var tables = _tables.Count(t => t.Occupied);
        var orders = _updateSnapshot?.OpenOrders ?? 0;
        var staged = _updateSnapshot?.Staged == true;

        return UpdateWindowPolicy.FormatExitPrompt(
            question, tables, orders, staged, _updateSnapshot?.TargetVersion);
    }

    /// <summary>
    /// Asıl çıkış yolu: kapatma niyetini işaretleyip pencereyi kapatır. [X] ile
    /// verilen kapatma kararı ve tepsi menüsündeki <see cref="ExitFromTray"/> buraya gelir.
    /// </summary>
    private void ExitApplication()
    {
        // Sets the intent before `Close`, so the closing handler does not cancel this close.
        _closeIntent = WindowCloseIntent.Exit;
        Close();
    }

    private void OnMainWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Any intent other than `Ask` lets the close proceed. `Ask` cancels every close and queues
        // `AskCloseChoice` on the dispatcher instead of running it inside the event.
        if (_closeIntent != WindowCloseIntent.Ask)
        {
            return;
        }

        e.Cancel = true;

        // `_closePromptOpen` keeps repeated close attempts from stacking several prompts.
        if (!_closePromptOpen)
        {
            Dispatcher.BeginInvoke(new Action(AskCloseChoice));
        }
    }

    /// <summary>
    /// Ön planda açık oturum olabilir; sessizce tepsiye göndermeyip soruyoruz.
    /// Başarısızlıkta da kasayı kapanmaz halde bırakma; soruyu kendi içinde yut.
    /// </summary>
    private async void AskCloseChoice()
    {
        // Set before the dialog is awaited, so closes arriving while it is open are cancelled
        // without queuing another prompt.
        _closePromptOpen = true;

        try
        {
            var dialog = new Wpf.Ui.Controls.MessageBox
            {
                Title = "Kasa ekranı",
                Content = ExitPromptText("Kasa ekranı kapatılsın mı? Masalar arka planda sürer.\n\n\"Tepsiye küçült\" ekranı gizler; saat yanındaki simgeden yeniden açılır."),
                PrimaryButtonText = "Tepsiye küçült",
                SecondaryButtonText = "Kapat",
                CloseButtonText = "Vazgeç",
                Owner = this,
            };

            var result = await dialog.ShowDialogAsync();
            // Primary hides to the tray, Secondary exits, and Vazgeç or any other result leaves
            // the window open.
            switch (result)
            {
                case Wpf.Ui.Controls.MessageBoxResult.Primary:
                    HideToTray();
                    break;
                case Wpf.Ui.Controls.MessageBoxResult.Secondary:
                    ExitApplication();
                    break;
                default:
                    break;
            }
        }
        catch (Exception ex)
        {
            // The close was already cancelled, so after a failure the window simply stays open.
            UiLog.Error("ClosePrompt", ex);
        }
        finally
        {
            _closePromptOpen = false;
        }
    }

    private bool _feedOpen
    {
        // Any positive `_feedState` counts as open; zero or a negative value counts as closed.
        get { return _feedState > 0; }
    }

    /// <summary>
    /// Delegates the check to `_perms.Can`.
    /// </summary>
    private bool Can(string permission)
        => _perms.Can(permission);

    /// <summary>
    /// Without mirroring this is always true; in mirrored mode it requires the "session.operate"
    /// permission.
    /// </summary>
    private bool CanOperateTables()
        => !_perms.Mirrored || Can("session.operate");
}
