/*
 * Fills the main window's header strip and the diagnostics page from the local Core HTTP
 * endpoints, and refreshes the device, unpaid rental, reservation, waiting and kitchen lists.
 * LoadHeaderAsync reads /api/local/status to set the brand, the title, the sync chip and the reset
 * banner, then refreshes the kitchen KPI, the overdue count, the inbox chips, the update chip and
 * the shift revenue in separate stages. LoadStatusAsync reads /api/local/diag, keeps its raw JSON
 * for copying, and rebuilds the device detail lines and the error list. The list loaders join each
 * row's key fields into a pipe-separated signature and leave the bound collection untouched when
 * it matches the stored one. Kitchen calls pass through a shared gate that, once latched by a 403,
 * stops them and hides kitchen indicators for the session.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using RalteTor.Edge.Shared;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;
using Microsoft.Web.WebView2.Core;

namespace RalteTor.Edge.UI;

public partial class MainWindow
{

    /// <summary>
    /// Each stage has its own try block, so a failed status call does not stop the kitchen,
    /// session, update and shift stages that follow.
    /// </summary>
    private async Task LoadHeaderAsync()
    {
        try
        {
            var st = await Http.GetFromJsonAsync<JsonElement>("/api/local/status");
            // Pin length and approval prompt settings are taken from the same status payload
            // before the header is touched.
            PinLengthContext.ApplyStatus(st);
            ApprovalPromptsContext.ApplyStatus(st);

            // Modül listesi imzası değişince işletme ayarlarını yeniden oku.
            var sigHeader = st.TryGetProperty("modulesSignature", out var sigEl)
                && sigEl.ValueKind == JsonValueKind.String ? sigEl.GetString() : null;
            // Business settings are reloaded only when _moduleWatch reports a change; a missing or
            // non-string signature is passed in as null.
            if (_moduleWatch.Changed(sigHeader))
                await LoadBusinessSettingsAsync();

            // An empty tenant name becomes null, so the tenant label, the tooltip suffix and the
            // title segment are all dropped.
            var tenant = st.TryGetProperty("tenantName", out var te) && te.GetString() is { Length: > 0 } tn ? tn : null;
            var brand = BrandContext.FromStatus(st);
            BrandContext.Apply(brand);
            MainTitleBar.Title = brand.ProductName; // pencere başlık çubuğu da white-label'a uyar
            // Beyazlabel (OEM): bulut markasını birebir gösterir, TorsaZo logosu vb. hiçbir
            // marka izi gizlenir. Aksi halde standart TorsaZo Edge görünümü.
            HeaderLogoImage.Visibility = brand.WhiteLabel ? Visibility.Collapsed : Visibility.Visible;
            // The monogram and the logo image get opposite visibilities, so exactly one of them is
            // shown.
            HeaderMonogram.Text = brand.Monogram;
            HeaderMonogram.Visibility = brand.WhiteLabel ? Visibility.Visible : Visibility.Collapsed;
            // White-label uses the brand name in the title and hides the badge and tenant line.
            // Otherwise the default name is used and the tenant is inserted when present. For
            // example, tenant "A" gives "… · A · Kasa / Salon Yönetimi".
            if (brand.WhiteLabel)
            {
                Title = $"{brand.Name} · Kasa / Salon Yönetimi";
                BrandName.Text = brand.Name;
                BrandName.ToolTip = brand.Name;
                BrandBadge.Visibility = Visibility.Collapsed;
                BrandName.SetResourceReference(System.Windows.Controls.Control.FontSizeProperty, "WebFont18");
                BrandTenantName.Text = "";
                BrandTenantName.ToolTip = null;
                BrandTenantName.Visibility = Visibility.Collapsed;
            }
            else
            {
                Title = string.IsNullOrWhiteSpace(tenant) ? "TorsaZo Edge · Kasa / Salon Yönetimi" : $"TorsaZo Edge · {tenant} · Kasa / Salon Yönetimi";
                BrandName.Text = "TorsaZo";
                BrandName.ToolTip = string.IsNullOrWhiteSpace(tenant) ? "TorsaZo" : $"TorsaZo · {tenant}";
                BrandBadge.Visibility = Visibility.Visible;
                BrandName.SetResourceReference(System.Windows.Controls.Control.FontSizeProperty, "WebFont16");
                BrandTenantName.Text = tenant ?? "";
                BrandTenantName.ToolTip = tenant;
                BrandTenantName.Visibility = string.IsNullOrWhiteSpace(tenant) ? Visibility.Collapsed : Visibility.Visible;
            }
            // A missing pendingOutbox counts as zero, which also suppresses the error tooltips
            // that need pending > 0.
            var pending = st.TryGetProperty("pendingOutbox", out var po) ? po.GetInt32() : 0;
            // A missing online field is treated as online, not offline.
            var online = !st.TryGetProperty("online", out var onl) || onl.GetBoolean();
            // Bulut oturumu geçersizse üst şeritte sessizce "Çevrimiçi" yazacağına
            // bu durumu net göster.
            var authInvalid = st.TryGetProperty("cloudAuthInvalid", out var ai) && ai.ValueKind == JsonValueKind.True;
            // The server's warning is used only when it is a non-blank string; otherwise a fixed
            // re-pair message is shown.
            var authWarning = st.TryGetProperty("cloudAuthWarning", out var aw)
                && aw.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(aw.GetString())
                ? aw.GetString() : "Bulut oturumu geçersiz — kasayı yeniden eşleştirin.";
            // Settings page access decides whether the chip may open the sync tab and which
            // tooltip the user sees.
            var syncTabAccessible = PageAllowed("settings");

            // An invalid cloud session overrides every sync text with the warning, turns off
            // click-to-open and switches the chip to the danger brushes.
            if (authInvalid)
            {
                SyncText.Text = authWarning;
                StatusSyncText.Text = authWarning;
                StatusSyncText.ToolTip = authWarning;
                SyncChip.ToolTip = authWarning;
                _syncOpensSettings = false;
                SyncChip.Cursor = System.Windows.Input.Cursors.Arrow;
                SyncChip.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "DangerSoft");
                SyncChip.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "DangerLine");
                SyncText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "StExpired");
                SyncDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "StExpired");
            }
            else
            {
                // skippedOutbox is read only when it is numeric; anything else counts as zero.
                var skippedOut = st.TryGetProperty("skippedOutbox", out var soE)
                    && soE.ValueKind == JsonValueKind.Number ? soE.GetInt32() : 0;
                // The composer turns online, pending and skipped counts into the chip text, the
                // status-bar text, a level, and whether clicking should open sync settings.
                var si = SyncIndicatorText.Compose(online, pending, skippedOut);
                SyncText.Text = si.ChipText;
                StatusSyncText.Text = si.StatusText;
                // The hand cursor follows _syncOpensSettings, which needs both the composer's
                // request and access to the settings page.
                _syncOpensSettings = si.OpensSyncSettings && syncTabAccessible;
                SyncChip.Cursor = _syncOpensSettings ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
                var lastErr = st.TryGetProperty("lastSyncError", out var le) && le.ValueKind == JsonValueKind.String
                    ? le.GetString() : null;
                // Tooltip precedence: without settings access, the last error (only while events
                // are pending) or the status text. Then a pointer to the sync tab, then the last
                // error with a retry hint, then a plain refresh hint.
                string indicator;
                if (!syncTabAccessible)
                {
                    // Ayarlar sekmesine erişimi olmayan kasiyere Senkron sekmesini işaret etme.
                    indicator = !string.IsNullOrWhiteSpace(lastErr) && pending > 0
                        ? $"Son senkron hatası:\n{lastErr}"
                        : si.StatusText;
                }
                else if (si.OpensSyncSettings)
                {
                    indicator = "Ayarlar → Senkron sekmesinde olay türü, adet ve nedenleri görürsünüz.";
                }
                else if (!string.IsNullOrWhiteSpace(lastErr) && pending > 0)
                {
                    indicator = $"Son senkron hatası:\n{lastErr}\n\nYeniden denemek için tıklayın.";
                }
                else
                {
                    indicator = "Senkron durumunu yenilemek ve bekleyenleri göndermek için tıklayın.";
                }
                StatusSyncText.ToolTip = indicator;
                SyncChip.ToolTip = indicator;
                SyncChip.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "WarnSoft");
                SyncChip.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "WarnLine");
                SyncText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "StWarn");
                // The chip background stays in warning colours in this branch; only the dot brush
                // varies with online, pending and level.
                SyncDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, SyncIndicatorText.DotBrushKey(online, pending, si.Level));
            }

            // The banner follows resetPending; a missing field hides it.
            var reset = st.TryGetProperty("resetPending", out var rp) ? rp.GetBoolean() : false;
            ResetFenceBanner.Visibility = reset ? Visibility.Visible : Visibility.Collapsed;
            if (reset)
            {
                var reason = st.TryGetProperty("resetBlockReason", out var rr) && rr.ValueKind == JsonValueKind.String
                    ? rr.GetString() : null;
                // since stays null unless resetBlockedSince is a string that parses as a date, and
                // BuildFenceMessage receives it that way.
                DateTimeOffset? since = null;
                if (st.TryGetProperty("resetBlockedSince", out var rs)
                    && rs.ValueKind == JsonValueKind.String
                    && DateTimeOffset.TryParse(rs.GetString(), out var parsedSince))
                {
                    since = parsedSince;
                }
                ResetFenceReason.Text = BuildFenceMessage(reason, pending, since);
            }

            // Core bir istasyon baskı hatası bildirdiyse onu kontrol et.
            if (st.TryGetProperty("stationPrintFailureId", out var spf) && spf.ValueKind == JsonValueKind.Number
                && spf.TryGetInt64(out var failureId) && failureId > 0)
            {
                // Only a positive integer failure id triggers the station print failure check.
                await CheckStationPrintFailureAsync(failureId);
            }
        }
        catch { /* header updates best-effort */ }
        // The kitchen KPI is requested only while the gate allows kitchen calls.
        if (_kitchenGate.CanRequest)
        {
            try
            {
                var items = await FetchKitchenRowsAsync();
                // A null result means this request hit 403 and LatchKitchenForbidden has already
                // set the KPI to a dash, so the text is left alone.
                if (items != null)
                {
                    // Only rows in status pending or preparing are counted as open kitchen work.
                    KpiKitchen.Text = items.Count(k => k.Status is "pending" or "preparing").ToString();
                }
            }
            catch { /* KPI refresh is best-effort */ }
        }
        else
        {
            // With the gate closed, the KPI shows a dash instead of a stale count.
            KpiKitchen.Text = "—";
        }

        try
        {
            // The inbox, support and signup refreshes share this try block, so they are skipped
            // when the sessions call fails.
            var sess = await Http.GetFromJsonAsync<JsonElement>("/api/local/sessions");
            var overdue = 0;
            if (sess.ValueKind == JsonValueKind.Array)
            {
                foreach (var s in sess.EnumerateArray())
                {
                    var expired = s.TryGetProperty("remainingSeconds", out var rE) && rE.ValueKind == JsonValueKind.Number && rE.GetInt32() <= 0;
                    var active = s.TryGetProperty("status", out var sE) && sE.ValueKind == JsonValueKind.Number ? sE.GetInt32() == 1 : false;
                    var autoPaused = s.TryGetProperty("isAutoPaused", out var aE) && aE.ValueKind == JsonValueKind.True;
                    // Overdue needs remaining time at zero or below, and the session either not in
                    // status 1 or auto-paused. For example, remainingSeconds -30 with status 1
                    // counts only when isAutoPaused is true.
                    if (expired && (!active || autoPaused)) overdue++;
                }
            }
            // Uzaktan dolu masalardan süresi dolmuş olanlar da "Süresi Doldu" sayacına dahil edilir.
            overdue += _tables.Count(t => t.RemoteOccupied && (t.IsExpiredAutoPaused || (t.IsExpired && !t.Paused)));
            // The chip count also includes remotely occupied tables that have expired and are
            // auto-paused or not paused.
            UpdateOverdueChip(overdue);
            await RefreshCustomerInboxHeaderAsync();
            await RefreshSupportNotificationsAsync();
            // playAlert is false here, so a header refresh does not sound the signup alert.
            await RefreshCustomerSignupsAsync(playAlert: false);
        }
        catch { }
        // The update chip is refreshed outside any try block in this method, after the session
        // stage.
        await RefreshUpdateChipAsync();

        // Vardiya cirosu; gösterimi RenderPrivateAmounts belirler.
        try
        {
            var sh = await Http.GetFromJsonAsync<JsonElement>("/api/local/shifts/current");
            decimal rev = 0;
            // The first numeric value found in this key order wins. For example, with sales absent
            // and expectedCash 250.5, revenue is 250.5; with none present it stays 0.
            foreach (var k in new[] { "sales", "expectedCash", "totalSales", "revenue" })
            {
                if (sh.ValueKind == JsonValueKind.Object && sh.TryGetProperty(k, out var x) && x.ValueKind == JsonValueKind.Number) { rev = x.GetDecimal(); break; }
            }
            _shiftRevenue = rev;
            // The revenue is stored first, then RenderPrivateAmounts decides how it is shown.
            RenderPrivateAmounts();
        }
        catch { }
    }

    // Bilgi sayfasının canlı kısmı: bulut bağlantı durumu, kuyruk, son senkron zamanları,
    // cihaz kimliği ve son hatalar.
    private async Task LoadStatusAsync()
    {
        // Only the fetch is guarded. On failure the cloud line shows Core as unreachable and the
        // rest of the page keeps its previous values.
        JsonElement d;
        try { d = await Http.GetFromJsonAsync<JsonElement>("/api/local/diag"); }
        catch { DiagCloudState.Text = "Edge Core'a ulaşılamıyor"; DiagCloudDot.SetResourceReference(Shape.FillProperty, "StExpired"); return; }
        // Stored only after a successful fetch, so the copy button always copies the last loaded
        // payload.
        _lastDiagJson = d.GetRawText();

        // cloud, outbox, config, device, version and tag are read as required members, while
        // build, schema and update are optional.
        var cloud = d.GetProperty("cloud");
        var mode = cloud.GetProperty("mode").GetString();
        var online = cloud.TryGetProperty("online", out var onl) && onl.GetBoolean();
        var authInvalid = cloud.TryGetProperty("authInvalid", out var ai) && ai.ValueKind == JsonValueKind.True;
        var authWarning = StrOrNull(cloud, "authWarning") ?? "Bulut oturumu geçersiz — kasayı yeniden eşleştirin.";
        string state, dot;
        // State precedence: mock mode, then invalid auth, then online, then offline, each with its
        // own dot brush.
        if (mode == "offline-mock") { state = "Yerel mod (bulut yapılandırılmamış)"; dot = "StReserve"; }
        else if (authInvalid) { state = authWarning; dot = "StExpired"; }
        else if (online) { state = "Bağlı"; dot = "StBusy"; }
        else { state = "Çevrimdışı / ulaşılamıyor"; dot = "StExpired"; }
        DiagCloudState.Text = state;
        DiagCloudDot.SetResourceReference(Shape.FillProperty, dot);
        var baseUrl = StrOrNull(cloud, "baseUrl");
        DiagCloudUrl.Text = string.IsNullOrWhiteSpace(baseUrl) ? "Hedef: (yerel mock)" : $"Hedef: {baseUrl}";
        DiagCloudContact.Text = $"Son temas: {FmtTime(StrOrNull(cloud, "lastContactAt"))}";
        // When auth is invalid the error line repeats the auth warning instead of lastError; a
        // blank error hides the line.
        var err = authInvalid ? authWarning : StrOrNull(cloud, "lastError");
        DiagCloudError.Text = err ?? "";
        DiagCloudError.Visibility = string.IsNullOrWhiteSpace(err) ? Visibility.Collapsed : Visibility.Visible;

        var outbox = d.GetProperty("outbox");
        DiagOutPending.Text = outbox.GetProperty("pending").GetInt32().ToString();
        DiagOutSynced.Text = outbox.GetProperty("synced").GetInt32().ToString();
        DiagOutSkipped.Text = outbox.GetProperty("skipped").GetInt32().ToString();

        var cfg = d.GetProperty("config");
        DiagSyncTimes.Text = $"Son senkron: {FmtTime(StrOrNull(d, "lastSyncAt"))}   ·   " +
                             $"Son config: {FmtTime(StrOrNull(cfg, "lastPullAt"))}   ·   " +
                             $"Son oturum aynası: {FmtTime(StrOrNull(d, "lastSessionMirrorAt"))}";

        // The device detail list is rebuilt on every load, with build and update lines appended
        // after the fixed entries.
        _diagDevice.Clear();
        var dev = d.GetProperty("device");
        _diagDevice.Add(new DetailLine("Cihaz adı", Str(dev, "name")));
        _diagDevice.Add(new DetailLine("Tenant", Str(dev, "tenantId")));
        _diagDevice.Add(new DetailLine("Şube (branch)", Str(dev, "branchId")));
        _diagDevice.Add(new DetailLine("Edge device id", Str(dev, "edgeDeviceId")));
        _diagDevice.Add(new DetailLine("Sürüm", d.GetProperty("version").GetString() ?? "—"));
        _diagDevice.Add(new DetailLine("Etiket (tag)", d.GetProperty("tag").GetString() ?? "—"));
        _diagDevice.Add(new DetailLine("Arayüz günlük klasörü", UiLog.LogDirectory));
        AddBuildDiagLines(d);
        AddUpdateDiagLines(d);

        // Recent errors are loaded last, after the device list has been rebuilt.
        await LoadStatusErrorsAsync();
    }

    /// <summary>
    /// Adds lines only for objects that are present, so payloads without build or schema data still
    /// render.
    /// </summary>
    private void AddBuildDiagLines(JsonElement diag)
    {
        // Çalışan Core ikilisinin kaynağı ve derleme damgası; kasa arayüzünün derlemesi
        // Core'dan farklıysa o da ayrıca gösterilir.
        if (diag.TryGetProperty("build", out var build) && build.ValueKind == JsonValueKind.Object)
        {
            _diagDevice.Add(new DetailLine("Kaynak (commit)", Str(build, "sourceRevision")));
            _diagDevice.Add(new DetailLine("Kaynak durumu", SourceStateLabel(Str(build, "sourceState"))));
            _diagDevice.Add(new DetailLine("Derleme zamanı (UTC)", StrOrNull(build, "buildTimeUtc") ?? "—"));
            _diagDevice.Add(new DetailLine("Kanal", Str(build, "channel")));
            // An infrastructure line is added only when the current brand carries an
            // infrastructure notice.
            if (BrandContext.Current.InfrastructureNotice != null)
                _diagDevice.Add(new DetailLine("Altyapı", "TorsaZo"));
            var uiBuild = BuildInfo.FromAssembly(System.Reflection.Assembly.GetExecutingAssembly());
            // Compared case-insensitively. A missing Core revision is null and never equals a
            // non-null UI revision, so the differing-build line appears in that case.
            if (!string.Equals(uiBuild.SourceRevision, StrOrNull(build, "sourceRevision"), StringComparison.OrdinalIgnoreCase))
                _diagDevice.Add(new DetailLine("Kasa arayüzü derlemesi (Core'dan FARKLI)", uiBuild.DisplayLabel));
        }
        if (diag.TryGetProperty("schema", out var schema) && schema.ValueKind == JsonValueKind.Object)
        {
            // With zero pending migrations only the applied name is shown; for example, 2 pending
            // gives "name (2 göç UYGULANMAMIŞ)".
            var pending = schema.TryGetProperty("pendingMigrations", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt32() : 0;
            var applied = StrOrNull(schema, "appliedMigration") ?? "—";
            _diagDevice.Add(new DetailLine("Veritabanı şeması",
                pending == 0 ? applied : $"{applied} ({pending} göç UYGULANMAMIŞ)"));
        }
    }

    /// <summary>
    /// Str returns a dash for a missing state, which falls through to the unknown label.
    /// </summary>
    private static string SourceStateLabel(string state) => state switch
    {
        "clean" => "Temiz (commit'li kaynak)",
        "dirty" => "KİRLİ — commit'siz değişiklik içeren ağaçtan derlendi",
        _ => "Bilinmiyor (damgasız eski derleme)"
    };

    private void AddUpdateDiagLines(JsonElement diag)
    {
        // The update section is skipped entirely when it is missing or not an object.
        if (!diag.TryGetProperty("update", out var update) || update.ValueKind != JsonValueKind.Object)
            return;
        // A missing result comes back as a dash from Str, and UpdateResultLabel passes unknown
        // values through unchanged.
        var result = Str(update, "lastResult");
        _diagDevice.Add(new DetailLine("Güncelleme durumu", UpdateResultLabel(result)));
        _diagDevice.Add(new DetailLine("Bekleyen sürüm", Str(update, "stagedVersion")));
        _diagDevice.Add(new DetailLine("Son kurulum denemesi", FmtTime(StrOrNull(update, "lastAttemptAt"))));
        var reason = StrOrNull(update, "lastError");
        if (!string.IsNullOrWhiteSpace(reason))
            _diagDevice.Add(new DetailLine("Gerekçe", reason));
        // Kurulum günlüğünün son satırları; boş satırlar atlanır.
        if (update.TryGetProperty("logTail", out var tail) && tail.ValueKind == JsonValueKind.Array)
        {
            // Null array items become empty strings and are filtered out; the remaining lines are
            // joined into one multi-line detail entry.
            var lines = tail.EnumerateArray()
                .Select(line => line.GetString() ?? "")
                .Where(line => line.Length > 0)
                .ToList();
            if (lines.Count > 0)
                _diagDevice.Add(new DetailLine("Kurulum günlüğü (son satırlar)", string.Join("\n", lines)));
        }
    }

    private static string UpdateResultLabel(string result) => result switch
    {
        "ok" => "Son kurulum başarılı",
        "failed" => "Son kurulum BAŞARISIZ",
        "pending" => "Kurulum sürüyor (sonuç yeniden başlayınca belli olur)",
        "deferred" => "Kurulum ertelendi (paket indi, kasa uygulaması açıktı)",
        "none" => "Bu kasada henüz kurulum denenmedi",
        _ => result
    };

    // Son hatalar (en fazla 100 kayıt); liste boşsa boş notu gösterilir.
    private async Task LoadStatusErrorsAsync()
    {
        // Cleared before the request, so a failed call leaves the list empty and the empty note
        // visible.
        _diagErrors.Clear();
        try
        {
            var list = await Http.GetFromJsonAsync<List<DiagErrorDto>>("/api/local/diag/errors?take=100", Json) ?? [];
            foreach (var e in list)
            {
                var meta = $"{FmtTime(e.Timestamp)} · {e.Level}";
                // Exception text, when present, goes on its own line under the message.
                var body = string.IsNullOrWhiteSpace(e.Exception) ? e.Message : e.Message + "\n" + e.Exception;
                _diagErrors.Add(new DiagErrorItem(meta, body));
            }
        }
        catch (Exception ex) { UiLog.Error("LoadStatusErrors", ex); }
        DiagErrorEmpty.Visibility = _diagErrors.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// As an async void event handler it must catch here, because an escaping exception would not
    /// return to any caller.
    /// </summary>
    private async void OnRefreshStatus(object sender, RoutedEventArgs e)
    {
        try { await LoadStatusAsync(); }
        catch (Exception ex) { UiLog.Error("OnRefreshStatus", ex); }
    }

    private void OnCopyDiag(object sender, RoutedEventArgs e)
    {
        try
        {
            // Nothing is copied until a diagnostics load has succeeded.
            if (!string.IsNullOrWhiteSpace(_lastDiagJson)) System.Windows.Clipboard.SetText(_lastDiagJson);
        }
        catch (Exception ex) { UiLog.Error("OnCopyDiag", ex); }
    }

    private static string FormatDuration(int seconds)
    {
        // Negative seconds clamp to zero. For example, 3900 gives "1 sa 5 dk" and 300 gives "5
        // dk".
        var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours} sa {t.Minutes} dk" : $"{t.Minutes} dk";
    }

    // Bilgi JSON'ından değer okuma yardımcıları — eksik/null alanlarda "—" döner
    // (eski Edge sürümlerinde alanların bir kısmı yok; sayfa yine de açılmalı).
    private static string Str(JsonElement obj, string name)
    {
        // Missing, non-string and blank values all map to a dash so the detail rows never show
        // empty.
        if (!obj.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(v.GetString()))
            return "—";
        return v.GetString()!;
    }

    /// <summary>
    /// Unlike Str, this keeps absence as null so callers can pick their own fallback or test for
    /// it.
    /// </summary>
    private static string? StrOrNull(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String) return null;
        return v.GetString();
    }

    private static string FmtTime(string? iso)
    {
        // Null or unparseable input gives a dash; otherwise local time is formatted with the Tr
        // culture.
        if (!DateTimeOffset.TryParse(iso, out var dt)) return "—";
        return dt.ToLocalTime().ToString("dd MMM HH:mm:ss", Tr);
    }

    /// <summary>
    /// Has no try block, so request and parse errors reach the caller.
    /// </summary>
    private async Task LoadDevicesAsync()
    {
        var list = await Http.GetFromJsonAsync<List<DeviceRow>>("/api/local/devices", Json) ?? [];
        // Only id, status and customer name are compared, so changes to other fields do not
        // refresh the list.
        var sig = string.Join("|", list.Select(r => $"{r.Id}:{r.Status}:{r.CustomerName}"));
        if (sig == _devicesSig) return;
        _devicesSig = sig;
        _devices.Clear();
        foreach (var r in list) _devices.Add(DeviceItem.From(r));
    }

    private async Task LoadUnpaidAsync()
    {
        try
        {
            // ModuleSwitchedOffException is let through the filter; any other failure marks the
            // connection as lost.
            var list = await GetModulePageAsync<List<RentalRow>>("/api/local/rentals/unpaid") ?? [];
            var sig = string.Join("|", list.Select(r => $"{r.Id}:{r.Status}:{r.Overdue}:{r.Amount}:{r.ExtraFee}"));
            if (sig == _unpaidSig) return;
            _unpaidSig = sig;
            _unpaid.Clear();
            foreach (var r in list) _unpaid.Add(RentalItem.From(r));
            // The empty note is updated only when the signature changed.
            UnpaidEmpty.Visibility = _unpaid.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex) when (ex is not ModuleSwitchedOffException) { SetConn(false); }
    }

    private async Task LoadReservationsAsync()
    {
        try
        {
            // Bekleme listesi; okunamazsa rezervasyonlar yine yüklenir.
            var waiting = await Http.GetFromJsonAsync<List<WaitingViewDto>>("/api/local/waiting?waiting=true", Json) ?? [];
            // The waiting list keeps its own signature, and its failure is swallowed so
            // reservations still load.
            var wsig = string.Join("|", waiting.Select(w => $"{w.Id}:{w.Status}"));
            if (wsig != _waitSig)
            {
                _waitSig = wsig;
                _waiting.Clear();
                foreach (var w in waiting)
                    _waiting.Add(new WaitingRow(w.Id, w.CustomerName, w.PartySize, w.Phone));
                WaitingEmpty.Visibility = _waiting.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        catch { /* bekleme listesi okunamazsa atlanır */ }

        // The reservations call is outside the try, so its errors propagate. ReservedAt uses the
        // round-trip format in the signature so a time change is detected.
        var list = await GetModulePageAsync<List<ReservationRow>>("/api/local/reservations?upcoming=true") ?? [];
        var sig = string.Join("|", list.Select(r => $"{r.Id}:{r.TableId}:{r.TableName}:{r.CustomerName}:{r.Phone}:{r.ReservedAt:O}:{r.PartySize}:{r.Status}:{r.Note}:{r.DurationMinutes}"));
        if (sig == _reservationsSig) return;
        _reservationsSig = sig;
        _reservations.Clear();
        foreach (var r in list) _reservations.Add(ReservationItem.From(r));
    }

    // Mutfak listesi; KPI da aynı FetchKitchenRowsAsync çağrısını kullanır.
    private async Task LoadKitchenAsync()
    {
        // Mutfak yetkisi/modülü yoksa istek atılmaz, liste temizlenir.
        if (!_kitchenGate.CanRequest)
        {
            _kitchenAll.Clear();
            _kitchenCancelled.Clear();
            // Setting a stale signature makes the next allowed load re-render even if the rows
            // match the old ones.
            _kitchenSig = KitchenSignatureStale; // rol yeniden verilince değişiklik olmasa bile bir kez tazelensin
            RenderKitchen();
            return;
        }
        var list = await FetchKitchenRowsAsync();
        // Null means the request hit 403 and the gate is now latched.
        if (list == null) return; // 403: bu oturumda mutfak istekleri durduruldu
        // Bekleme dakikası da imzaya girer; imza aynıysa yalnızca süresi dolan iptaller düşürülür.
        var sig = string.Join("|", list.Select(r => $"{r.Id}:{r.Status}:{r.Quantity}:{r.Station}:{KitchenItem.WaitMinutes(r.CreatedAt)}"));
        // With a matching signature only expired cancellations are dropped, and the list
        // re-renders only if any were removed. Because wait minutes are part of the signature,
        // rows re-render as their waits change.
        if (sig == _kitchenSig)
        {
            if (ExpireCancelledKitchenItems()) RenderKitchen();
            return;
        }
        _kitchenSig = sig;
        // Runs before _kitchenAll is replaced, so it sees the previous rows alongside the new
        // list.
        TrackCancelledKitchenItems(list);
        _kitchenAll.Clear();
        foreach (var r in list) _kitchenAll.Add(KitchenItem.From(r));
        RenderKitchen();
    }

    private async Task<List<KitchenRow>?> FetchKitchenRowsAsync()
    {
        // The gate is checked again here because callers reach this method directly as well as
        // through LoadKitchenAsync.
        if (!_kitchenGate.CanRequest) return null;
        using var response = await Http.GetAsync("/api/local/kitchen");
        // A 403 latches the gate and returns null instead of throwing; any other non-success
        // status throws.
        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            LatchKitchenForbidden("GET /api/local/kitchen");
            return null;
        }
        response.EnsureSuccessStatusCode();
        // A null body is returned as an empty list.
        return await response.Content.ReadFromJsonAsync<List<KitchenRow>>(Json) ?? [];
    }

    // Mutfak ucu 403 dönünce bu oturumda mutfak isteklerini durdur ve mutfak göstergelerini gizle.
    private void LatchKitchenForbidden(string endpoint)
    {
        // Returns early when TryLatchForbidden reports false, so the logging and clearing below
        // run only on the latching call.
        if (!_kitchenGate.TryLatchForbidden()) return;
        UiLog.Info("Kitchen", $"Mutfak ucu 403 döndü ({endpoint}); kullanıcı='{_userName}', rol='{_role}'. Bu oturumda mutfak istekleri durduruldu.");
        KpiKitchen.Text = "—";
        _kitchenAll.Clear();
        _kitchenCancelled.Clear();
        _kitchenSig = KitchenSignatureStale;
        RenderKitchen();
        // Station visibility is reapplied after the kitchen list has been emptied and rendered.
        ApplyStationVisibility();
        // Sipariş satırlarındaki mutfak rozetleri de gizlenir.
        _selectedOrdersSig = "";
        // Clearing _selectedOrdersSig above makes the next order comparison mismatch. Lines with a
        // kitchen stage are replaced by copies whose badge is hidden, and the chip is then
        // recomputed from the updated lines.
        for (var index = 0; index < _orderLines.Count; index++)
        {
            if (_orderLines[index].KitchenStage != OrderKitchenStage.None)
                _orderLines[index] = _orderLines[index] with { KitchenBadge = OrderKitchenBadge.Hidden };
        }
        UpdateOrderKitchenChip(_orderLines);
    }
}
