/*
 * Handles update checks, table-session cancel, refund and reopen, window start-up, and theme
 * switching for the main window. Every server call goes through the shared Http client to relative
 * /api/local paths. After a successful cancel, refund or reopen, the tables are reloaded and the
 * previously selected table is selected again by its id. The _voidBusy flag is shared by those
 * three actions, so a second request can't start while one is running. Theme changes from the menu
 * or from cycling both go through SelectTheme, which applies the theme and then updates the theme
 * button.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RalteTor.Edge.Shared;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI
{
    public partial class MainWindow : FluentWindow
    {
        /// <summary>
        /// Pulls a version string out of a status payload. A non-blank build.version wins;
        /// otherwise the first non-blank string among tag, releaseTag, version and currentVersion,
        /// in that order. For example, {"build":{"version":""},"tag":"1.2"} returns "1.2" because
        /// the blank build version is skipped. Returns null when nothing matches.
        /// </summary>
        internal static string? FullRunningVersion(JsonElement payload)
        {
            // TryGetProperty throws on arrays, null and other non-object values, so those return
            // null here first.
            if (payload.ValueKind != JsonValueKind.Object) return null;
            if (payload.TryGetProperty("build", out var build)
                && build.ValueKind == JsonValueKind.Object
                && build.TryGetProperty("version", out var buildVersion)
                && buildVersion.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(buildVersion.GetString()))
                return buildVersion.GetString();
            // The order of this list is the priority: an earlier name beats a later one even if
            // both are present.
            foreach (var name in new[] { "tag", "releaseTag", "version", "currentVersion" })
                if (payload.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString()))
                    return value.GetString();
            return null;
        }

        /// <summary>
        /// Reads install.error from the update status endpoint. A missing, non-string or blank
        /// value returns null, and so does any network or JSON failure, because the empty catch
        /// swallows it.
        /// </summary>
        private async Task<string?> ReadInstallErrorAsync()
        {
            try
            {
                var status = await Http.GetFromJsonAsync<JsonElement>("/api/local/update/status");
                if (status.ValueKind == JsonValueKind.Object && status.TryGetProperty("install", out var install)
                    && install.ValueKind == JsonValueKind.Object && install.TryGetProperty("error", out var error)
                    && error.ValueKind == JsonValueKind.String)
                {
                    var value = error.GetString();
                    return string.IsNullOrWhiteSpace(value) ? null : value;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Static, so it works without the window instance. It uses its own short-lived client with
        /// a two-second timeout and blocks until the call finishes, which keeps shutdown from
        /// hanging long. Any failure is ignored.
        /// </summary>
        private static void RequestUpdateCheckOnExit()
        {
            try
            {
                using var quickClient = new HttpClient { BaseAddress = new Uri(LocalApi), Timeout = TimeSpan.FromSeconds(2) };
                // The response is neither awaited asynchronously nor checked; only completion or
                // failure within the timeout matters.
                quickClient.PostAsync("/api/local/update/check-now", null).GetAwaiter().GetResult();
            }
            catch { }
        }

        /// <summary>
        /// Refreshes the chip first so it shows the current state at once. It then waits five
        /// seconds before asking the service to download. The chip is refreshed again only when the
        /// download call succeeds; exceptions are logged, not shown.
        /// </summary>
        private async Task CheckForUpdatesOnStartupAsync()
        {
            await RefreshUpdateChipAsync();
            try
            {
                // OnLoaded starts this without awaiting it, so the delay doesn't hold up the rest
                // of start-up.
                await Task.Delay(TimeSpan.FromSeconds(5));
                var response = await Http.PostAsync("/api/local/update/download", null);
                if (response.IsSuccessStatusCode) await RefreshUpdateChipAsync();
            }
            catch (Exception ex) { UiLog.Error("CheckForUpdatesOnStartupAsync", ex); }
        }

        /// <summary>
        /// The button stays disabled for the whole request and is re-enabled in finally, even after
        /// errors or the early return.
        /// </summary>
        private async void OnCheckUpdatesClick(object sender, RoutedEventArgs e)
        {
            CheckUpdateBtn.IsEnabled = false;
            Status("Güncellemeler denetleniyor…");
            try
            {
                var response = await Http.PostAsync("/api/local/update/download", null);
                if (response.IsSuccessStatusCode)
                {
                    var payload = await response.Content.ReadFromJsonAsync<JsonElement>(Json);
                    // A missing staged field counts as false. A non-boolean value makes GetBoolean
                    // throw, and the outer catch handles that.
                    var staged = payload.TryGetProperty("staged", out var stagedValue) && stagedValue.GetBoolean();
                    var targetVersion = payload.TryGetProperty("targetVersion", out var versionValue) ? versionValue.GetString() : null;
                    var reason = payload.TryGetProperty("reason", out var reasonValue) ? reasonValue.GetString() : null;
                    // The chip is refreshed before any dialog opens, so it is already current
                    // while the user decides.
                    await RefreshUpdateChipAsync();
                    if (staged)
                    {
                        Status($"v{targetVersion} indirildi ve kuruluma hazır.");
                        // Answering Yes calls the install handler directly, passing this and a
                        // null event argument.
                        if (System.Windows.MessageBox.Show($"Yeni sürüm (v{targetVersion}) indirildi ve kuruluma hazır.\n\nServis durdurulup yeni sürüm kurulacak. Şimdi kurulsun mu?",
                            "Güncelleme Hazır", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
                            OnUpdateClick(this, null!);
                    }
                    else
                    {
                        Status(reason ?? "Sistem güncel.");
                        // A blank reason, or one containing "zaten" or "güncel"
                        // (case-insensitive), shows the fixed up-to-date message. Any other reason
                        // is shown word for word.
                        System.Windows.MessageBox.Show(string.IsNullOrWhiteSpace(reason) || reason.Contains("zaten", StringComparison.OrdinalIgnoreCase) || reason.Contains("güncel", StringComparison.OrdinalIgnoreCase)
                            ? "Sistem güncel. En son sürümdesiniz." : reason, "Güncelleme Denetimi", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    }
                    return;
                }
                // A non-success response shows the raw response body as the error text.
                var errorText = await response.Content.ReadAsStringAsync();
                StatusError("Güncelleme denetlenemedi: " + errorText);
                System.Windows.MessageBox.Show("Güncelleme denetimi yapılamadı:\n" + errorText, "Güncelleme Hatası", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                StatusError("Güncelleme denetimi başarısız: " + ex.Message);
                System.Windows.MessageBox.Show("Güncelleme denetimi başarısız:\n" + ex.Message, "Güncelleme Hatası", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
            finally { CheckUpdateBtn.IsEnabled = true; }
        }

        private async void OnCancelSession(object sender, RoutedEventArgs e)
        {
            // Nothing happens without a selection. If the id no longer matches a table, null is
            // passed and CancelSessionForTableAsync reports it.
            if (_selectedTableId is not long tid) return;
            var it = _tables.FirstOrDefault(x => x.Id == tid);
            await CancelSessionForTableAsync(it);
        }

        /// <summary>Seçili masadaki açık oturumu faturasız iptal eder: masa boşa çıkar, süre ve
        /// siparişler faturalanmaz; tahsil edilmiş ödemeler otomatik iade edilmez.</summary>
        private async Task CancelSessionForTableAsync(TableItem? it)
        {
            // The session must exist locally: the table is present, occupied and has a session id.
            if (it == null || !it.Occupied || it.SessionId is not long sid)
            {
                StatusError("İptal için açık (yerel) bir oturum seçin.");
                return;
            }
            // The permission check comes before the busy check. A busy state returns silently,
            // with no message.
            if (!Can("session.cancel")) { StatusError("Oturum iptali için yetkiniz yok."); return; }
            if (_voidBusy) return;

            // The id is captured because LoadTablesAsync replaces the items, so `it` may no longer
            // be in _tables afterwards.
            var tid = it.Id;
            var dlg = new SessionVoidDialog(
                "Oturumu İptal Et",
                $"{it.Name} · süre {it.PanelTimeText} · tutar {(string.IsNullOrEmpty(it.AmountText) ? "—" : it.AmountText)} · faturasız kapatılacak",
                "Bu işlem GERİ ALINAMAZ. Masa boşa çıkar, süre ve siparişler faturalanmaz. Tahsil edilmiş peşin/ara ödemeler otomatik iade EDİLMEZ (ayrı iade işlemi gerekir).",
                "Oturumu İptal Et",
                Can("session.cancel")) { Owner = this };
            // Any result other than true abandons the action before a request is sent. Reason and
            // Pin come from the dialog.
            if (dlg.ShowDialog() != true) return;

            // The flag and button are set before the first await. The finally block resets them on
            // success, on rejection and on exceptions.
            _voidBusy = true; BtnIptal.IsEnabled = false;
            try
            {
                // A non-success reply puts the server's error text, or the fallback text, in the
                // status bar, and the table list is not reloaded.
                var r = await Http.PostAsJsonAsync($"/api/local/sessions/{sid}/cancel", new { reason = dlg.Reason, pin = dlg.Pin });
                if (!r.IsSuccessStatusCode)
                {
                    StatusError("Oturum iptal edilemedi: " + await ServerErrorAsync(r, "sunucu reddetti"));
                    return;
                }
                Status($"{it.Name}: oturum iptal edildi (faturasız).");
                Feed($"{it.Name}: Oturum iptal edildi (faturasız) — {dlg.Reason}", "warn", "session.cancelled");
                // Reloads first, then selects the table again by its saved id, so the panel shows
                // the new state.
                await LoadTablesAsync();
                var again = _tables.FirstOrDefault(x => x.Id == tid);
                if (again != null) await SelectAsync(again);
            }
            catch (Exception ex) { SetConn(false); StatusError("Oturum iptal edilemedi: " + ex.GetType().Name + ": " + ex.Message); }
            finally { _voidBusy = false; BtnIptal.IsEnabled = true; }
        }

        /// <summary>Uzun açık oturumda onay, ardından (gerekirse) yönetici PIN.
        /// Vazgeçme veya oturum iptali (false, null) döndürür.
        /// <paramref name="approverPinNeeded"/> false ise PIN sorulmaz.</summary>
        private async Task<(bool proceed, string? pin)> PromptLongOpenApprovalAsync(string bodyText, string titleText, TableItem? targetTableForCancel, bool approverPinNeeded = true)
        {
            // Closing the dialog or choosing Cancel gives (false, null). CancelSession runs the
            // full cancel flow on the target table and still returns (false, null), whatever that
            // flow's outcome.
            var dlg = new LongOpenSessionDialog(bodyText, titleText) { Owner = this };
            if (dlg.ShowDialog() != true || dlg.Decision == LongOpenSessionDecision.Cancel)
                return (false, null);
            if (dlg.Decision == LongOpenSessionDecision.CancelSession)
            {
                await CancelSessionForTableAsync(targetTableForCancel);
                return (false, null);
            }
            if (!approverPinNeeded)
                return (true, null);
            // A blank or dismissed PIN counts as declining, so it also gives (false, null).
            var pin = PinDialog.AskApproval(this, ApprovalPromptSite.LongOpenProceed, "Uzun açık hesap işlemi için yönetici PIN'i girin", false, true);
            if (string.IsNullOrWhiteSpace(pin)) return (false, null);
            return (true, pin);
        }

        /// <summary>Sunucu politikası + uç yetkisi: uzun açık işlem için yönetici PIN'i gerekli mi.</summary>
        private async Task<bool> LongOpenApproverPinNeededAsync()
        {
            // The policy is fetched again on every call, so changes made on the server apply
            // without restarting.
            var policy = await ApprovalPolicyClient.LoadAsync(Http);
            return ApprovalPinRule.NeedsApproverPin(policy, _perms, ApprovalAction.LongOpenProceed);
        }

        /// <summary>Uzun açık yanıtının hedefini bul: yanıttaki masa/oturum kimliği, yoksa aktif seçim.</summary>
        private TableItem? ResolveTableForLongOpenError(ErrorDto? err, TableItem? fallbackTable)
        {
            // Tries the table id first, then the session id, then the fallback. Example: TableId 7
            // not in _tables and SessionId 42 open on table 3 resolves to table 3.
            if (err?.TableId is long tid)
            {
                var byTable = _tables.FirstOrDefault(x => x.Id == tid);
                if (byTable != null) return byTable;
            }
            if (err?.SessionId is long sid)
            {
                // Only tables that currently have a session id can match here.
                var bySession = _tables.FirstOrDefault(x => x.SessionId is long s && s == sid);
                if (bySession != null) return bySession;
            }
            return fallbackTable;
        }

        /// <summary>İade edilebilir son KAPALI hesap: bugünün kapanışlarından henüz iade
        /// edilmemiş (RefundedAt == null) en yenisi. Açık oturum iade edilemez.</summary>
        private async void OnRefundLast(object sender, RoutedEventArgs e)
        {
            if (_selectedTableId is not long tid) return;
            var it = _tables.FirstOrDefault(x => x.Id == tid);
            if (it == null) return;
            // Checks run in this order: permission first, then the busy flag, which returns
            // silently.
            if (!Can("session.refund")) { StatusError("İade için yetkiniz yok."); return; }
            if (_voidBusy) return;
            try
            {
                // A null response body becomes an empty list, which leads to the "nothing to
                // refund" message.
                var rows = await Http.GetFromJsonAsync<List<ClosedTodayRowDto>>($"/api/local/tables/{tid}/closed-today", Json) ?? new();
                // Already-refunded rows are skipped before picking the newest. With rows closed at
                // 10:00 (refunded) and 09:00 (not refunded), the 09:00 one is chosen.
                var target = rows.Where(r => r.RefundedAt == null).OrderByDescending(r => r.EndedAt).FirstOrDefault();
                if (target == null)
                {
                    StatusError($"{it.Name}: bugün iade edilebilir (henüz iade edilmemiş) kapanış yok.");
                    return;
                }
                var dlg = new SessionVoidDialog(
                    "Son Hesabı İade Et",
                    $"{it.Name} · {target.EndedAt.ToLocalTime():HH:mm} kapanışı · ₺{target.Total:N2}",
                    "Bu işlem GERİ ALINAMAZ. Tahsilat kasadan düşülür; bakiye, puan, kupon ve stok tersine alınır. Açık vardiya yoksa hareket “vardiya dışı” yazılır; farklı iş gününe ait bir kapanış yönetici PIN'i ister.",
                    "İade Et",
                    Can("session.refund")) { Owner = this };
                if (dlg.ShowDialog() != true) return;

                // The busy flag is set only after the list fetch and the dialog. The outer catch
                // still covers exceptions from both the fetch and the refund request.
                _voidBusy = true; BtnIade.IsEnabled = false;
                try
                {
                    var r = await Http.PostAsJsonAsync($"/api/local/sessions/{target.Id}/refund", new { reason = dlg.Reason, pin = dlg.Pin });
                    if (!r.IsSuccessStatusCode)
                    {
                        StatusError("İade yapılamadı: " + await ServerErrorAsync(r, "sunucu reddetti"));
                        return;
                    }
                    // The amount shown is the Total from the closed-today row fetched earlier, not
                    // a value from the refund response.
                    Status($"{it.Name}: son hesap iade edildi (₺{target.Total:N2}).");
                    Feed($"{it.Name}: Hesap iade edildi [ ₺{target.Total:N2} ] — {dlg.Reason}", "warn", "session.refunded");
                    await LoadTablesAsync();
                    var again = _tables.FirstOrDefault(x => x.Id == tid);
                    if (again != null) await SelectAsync(again);
                }
                finally
                {
                    _voidBusy = false; BtnIade.IsEnabled = true;
                }
            }
            catch (Exception ex) { SetConn(false); StatusError("İade yapılamadı: " + ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>Bugün bu masada kapanan son hesabı geri al (yeniden aç). İade edilmiş veya
        /// müşteriye bağlı hesap geri alınamaz.</summary>
        private async void OnReopenLast(object sender, RoutedEventArgs e)
        {
            if (_selectedTableId is not long tid) return;
            var it = _tables.FirstOrDefault(x => x.Id == tid);
            if (it == null) return;
            if (!Can("session.reopen")) { StatusError("Hesabı geri almak için yetkiniz yok."); return; }
            if (_voidBusy) return;
            try
            {
                var rows = await Http.GetFromJsonAsync<List<ClosedTodayRowDto>>($"/api/local/tables/{tid}/closed-today", Json) ?? new();
                // Unlike refund, only the newest row is considered, whatever its refund state. If
                // that row is refunded, the method stops rather than falling back to an older row.
                var last = rows.OrderByDescending(r => r.EndedAt).FirstOrDefault();
                if (last == null)
                {
                    StatusError($"{it.Name}: bugün bu masada kapanmış hesap yok.");
                    return;
                }
                if (last.RefundedAt != null)
                {
                    // These refusals use Status rather than StatusError.
                    Status($"{it.Name}: son hesap iade edilmiş — iade edilmiş hesap geri alınamaz.");
                    return;
                }
                if (last.HasCustomer)
                {
                    Status($"{it.Name}: son hesap bir müşteriye bağlı — müşteri bağlı hesap geri alınamaz.");
                    return;
                }
                // The gate combines the server policy with the local permissions. The dialog text
                // changes with it, and the dialog's last argument is its negation.
                var approverPinGated = ApprovalPinRule.NeedsReopenApproverPin(await ApprovalPolicyClient.LoadAsync(Http), _perms);
                var dlg = new SessionVoidDialog(
                    "Son Hesabı Geri Al",
                    $"{it.Name} · {last.EndedAt.ToLocalTime():HH:mm} kapanışı · ₺{last.Total:N2}",
                    "Hesap YENİDEN AÇILIR: masa dolu görünür, adisyonlar açık hâline döner ve tahsil edilen tutar kasadan düşülür (açık vardiya yoksa hareket “vardiya dışı” yazılır). İskonto, puan ve kupon geri alınır; stok DEĞİŞMEZ. " + (approverPinGated ? "Yetki ve yönetici PIN'i BİRLİKTE gerekir." : "İşletme ayarı gereği yönetici PIN'i sorulmuyor; yetkiniz yeter."),
                    "Hesabı Yeniden Aç",
                    !approverPinGated) { Owner = this };
                if (dlg.ShowDialog() != true) return;

                // Uses the same busy-flag pattern as refund: set after the dialog and reset in the
                // inner finally.
                _voidBusy = true; BtnGeriAl.IsEnabled = false;
                try
                {
                    var r = await Http.PostAsJsonAsync($"/api/local/sessions/{last.Id}/reopen", new { reason = dlg.Reason, pin = dlg.Pin });
                    if (!r.IsSuccessStatusCode)
                    {
                        StatusError("Hesap geri alınamadı: " + await ServerErrorAsync(r, "sunucu reddetti"));
                        return;
                    }
                    Status($"{it.Name}: son hesap geri alındı — masa yeniden açık.");
                    Feed($"{it.Name}: Hesap geri alındı [ ₺{last.Total:N2} ] — {dlg.Reason}", "warn", "session.reopened");
                    await LoadTablesAsync();
                    var again = _tables.FirstOrDefault(x => x.Id == tid);
                    if (again != null) await SelectAsync(again);
                }
                finally
                {
                    _voidBusy = false; BtnGeriAl.IsEnabled = true;
                }
            }
            catch (Exception ex) { SetConn(false); StatusError("Hesap geri alınamadı: " + ex.GetType().Name + ": " + ex.Message); }
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The clock label is filled at once so it isn't blank until the timer's first tick.
            Clock.Text = DateTime.Now.ToString("HH:mm:ss", Tr);
            _clock.Start();

            // Hiç masa yoksa servisten yapılandırma çekilir.
            try
            {
                var st = await Http.GetFromJsonAsync<JsonElement>("/api/local/status");
                // Only a present "tables" count of exactly zero triggers the config pull. A
                // non-numeric value makes GetInt32 throw, and the empty catch ignores it.
                if (st.TryGetProperty("tables", out var cnt) && cnt.GetInt32() == 0)
                    await Http.PostAsync("/api/local/config/pull", null);
            }
            catch { }

            // These loads run one after another in this order. A failure in one is handled, or
            // not, by that method itself.
            await LoadBusinessSettingsAsync();
            await LoadRecentFeedAsync();
            await LoadActiveAsync();
            await LoadPendingPaymentChipAsync();
            await ReportPendingUpdateOutcomeAsync();
            // Discarded deliberately: the update check has a five-second delay and must not block
            // the rest of start-up.
            _ = CheckForUpdatesOnStartupAsync();
            StartUpdateWindow();
            // The periodic refresh starts only after the first active page has loaded.
            _dataRefresh.Start();
            // After sign-in, once the first page is up: the shift rule notice, if it applies; when
            // it could not show yet, it is tried again once start-up work has settled.
            await GuardShiftRequiredAsync(afterLogin: true);
            ScheduleShiftRequiredNotice();
        }

        /// <summary>Tema butonu — tıklayınca tema seçici menüsü açılır. Seçim
        /// ThemeService.Apply ile uygulanır.</summary>
        private void OnToggleTheme(object sender, RoutedEventArgs e)
        {
            // A new menu is built on each click, so the checked mark always reflects
            // ThemeService.CurrentId at that moment.
            var menu = new ContextMenu
            {
                PlacementTarget = ThemeBtn,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            };
            foreach (var t in EdgeThemes.All)
            {
                var item = new System.Windows.Controls.MenuItem
                {
                    Header = t.Label,
                    InputGestureText = t.Description,
                    IsCheckable = true,
                    IsChecked = t.Id == ThemeService.CurrentId,
                };
                // Each iteration has its own t, so each item selects its own theme id.
                item.Click += (_, _) => SelectTheme(t.Id);
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        private void SelectTheme(string themeId)
        {
            // Applies the theme, then refreshes the button's icon and tooltip for the newly
            // current theme.
            ThemeService.Apply(themeId, true);
            SyncThemeButton();
        }

        /// <summary>Tema değişti: tuvaldeki masa kartlarının fırçalarını yeni temadan yeniden üret.</summary>
        private void OnThemeChanged(object sender, EventArgs e)
        {
            // Every table card rebuilds its brushes, including cards that are not on screen.
            foreach (var t in _tables) t.RefreshThemeBrushes();
            // Masalar, ayarlar ve durum dışındaki aktif sayfa yeniden yüklenir.
            if (_active is not ("masalar" or "settings" or "status")) _ = LoadActiveAsync();
        }

        private void CycleTheme()
        {
            var all = EdgeThemes.All;
            // Moves to the next theme and wraps around. With three themes and the current one at
            // index 2, (2+1)%3 gives 0. An unknown current id has FindIndex return -1, which picks
            // index 0. At least one theme must exist, otherwise the modulo divides by zero.
            var i = (all.ToList().FindIndex(t => t.Id == ThemeService.CurrentId) + 1) % all.Count;
            SelectTheme(all[i].Id);
        }

        private void SyncThemeButton()
        {
            // Returns without changes when the button field is not set yet.
            if (ThemeBtn is null) return;
            var theme = ThemeService.Current;
            // Dark themes get the moon icon and all others the sun icon. The tooltip shows the
            // theme's label.
            ThemeBtn.Icon = new SymbolIcon { Symbol = theme.IsDark ? SymbolRegular.WeatherMoon20 : SymbolRegular.WeatherSunny20 };
            ThemeBtn.ToolTip = "Tema: " + theme.Label + " — değiştirmek için tıklayın";
        }
    }
}
