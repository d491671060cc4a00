/*
 * This partial window drives the signed-in user's permission card, an admin-only role permission
 * editor, a staff editor, and the logout and cloud-unpair flows, all against the local Edge Core
 * through the shared Http client. Role editing runs as a loop: LoadRolesAsync fetches the catalog,
 * report categories and roles; selecting a role rebuilds _roleEditRows and _roleScopeRows; saving
 * posts the checked keys and, only when it changed, the report scope, then reloads. Staff editing
 * follows the same pattern: LoadStaffAsync fills _staff, OnStaffSelected sets the editor state,
 * and both save and deactivate go through SendStaffUpdateAsync, which reloads and then clears the
 * PIN boxes. ApplyPermissionVisibility re-applies every permission-dependent control from _perms.
 * ReadProblemAsync turns failed responses into the text shown to the user.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace RalteTor.Edge.UI
{
    public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
    {
        // Oturum sahibinin rolü ve katalogdaki her yetkinin açık/kapalı durumu.
        private void PopulatePermissionCard()
        {
            PermRoleLine.Text = _userName + " • " + RoleLabel;
            // Admin is checked first, so an admin always sees the first text whatever Mirrored
            // holds; the third text appears only for a non-admin whose roles are not mirrored.
            PermSourceLine.Text = _perms.IsAdmin
                ? "Yönetici — tüm yetkiler açık. Diğer rolleri aşağıdan düzenleyebilirsiniz."
                : _perms.Mirrored
                    ? "Rolünüzü yönetici bu kasadan ya da bulut panelinden (Personel → Roller) düzenleyebilir."
                    : "Rol matrisi buluttan henüz inmedi. 'Config Çek' ile güncelleyin.";
            // Each catalog entry is a tuple: Item1 is the key checked with Can, Item2 the label,
            // Item3 the description. The projection is an anonymous object used only for display
            // binding, with ✓ for granted and ✗ otherwise.
            PermList.ItemsSource = RalteTor.Edge.Shared.PermissionCatalog.Items
                .Select(item => new { Label = item.Item2, Description = item.Item3, Mark = Can(item.Item1) ? "✓" : "✗" })
                .ToList();
        }

        // Roller · yetkileri düzenlemesi (katalog backend'den gelir); yalnız yöneticiye açık.
        private async Task LoadRolesAsync()
        {
            // For non-admins the panel is hidden and no request is made; the previously bound
            // lists are left untouched.
            if (!_perms.IsAdmin)
            {
                RoleEditorPanel.Visibility = Visibility.Collapsed;
                return;
            }

            RoleEditorPanel.Visibility = Visibility.Visible;
            try
            {
                // A null response body falls back to empty lists through the ?? chains below, so
                // the editor shows no rows rather than failing.
                var response = await Http.GetFromJsonAsync<RolesResponse>("/api/local/roles", Json);
                _permCatalog = response?.Catalog ?? new List<RoleCatalogItem>();
                _roleReportCategories = response?.ReportCategories ?? new List<RoleReportCategoryDto>();
                // Admin roles are filtered out, so the admin role can never be selected or edited
                // here.
                var roles = (response?.Roles ?? new List<RoleDto>()).Where(r => !r.IsAdmin).ToList();
                // The slug is captured before ItemsSource is replaced so the same role is
                // reselected after a reload. If it is gone, the first role is used; if there are
                // none, the selection becomes null.
                var previous = (RoleSelect.SelectedItem as RoleDto)?.Slug;
                RoleSelect.ItemsSource = roles;
                RoleSelect.SelectedItem = roles.FirstOrDefault(r => r.Slug == previous) ?? roles.FirstOrDefault();
                // When roles exist, the current hint is kept, because OnRoleSelected writes its
                // own hint for the selected role.
                RoleHintLine.Text = roles.Count == 0
                    ? "Bu kasada yöneticiden başka rol yok. Roller bulut panelinden (Personel → Roller) tanımlanır."
                    : RoleHintLine.Text;
                // The bound collections are filled in place by OnRoleSelected, so binding them
                // here is enough for later selections to show up.
                RolePermEditList.ItemsSource = _roleEditRows;
                RoleScopeList.ItemsSource = _roleScopeRows;
            }
            catch (HttpRequestException)
            {
                RoleHintLine.Text = "Rol listesi okunamadı — Edge Core'a ulaşılamıyor.";
            }
        }

        private void OnRoleSelected(object sender, SelectionChangedEventArgs e)
        {
            RoleErrorLine.Visibility = Visibility.Collapsed;
            // Both row lists are cleared before the null check, so a null selection leaves the
            // editors empty.
            _roleEditRows.Clear();
            _roleScopeRows.Clear();
            if (RoleSelect.SelectedItem is not RoleDto role)
            {
                RoleMembersLine.Text = string.Empty;
                RoleScopePanel.Visibility = Visibility.Collapsed;
                return;
            }

            // Granted keys are matched case-insensitively against catalog keys. A permission the
            // role holds but the catalog lacks gets no row, and because saving sends only checked
            // rows, it is not included in the save.
            var granted = role.Permissions.ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var item in _permCatalog)
            {
                var row = new PermEditRow(item.Key, item.Label, item.Group, granted.Contains(item.Key));
                // Only the reports.view row is watched, so ticking or unticking it shows or hides
                // the scope panel immediately.
                if (item.Key == "reports.view")
                {
                    // Rapor yetkisi değişince kapsam panelinin görünürlüğü güncellenir.
                    row.PropertyChanged += (_, _) => UpdateRoleScopeVisibility();
                }
                _roleEditRows.Add(row);
            }

            // A null ReportCategoryIds is treated as an empty scope. The copy in _roleScopeInitial
            // is what OnSaveRolePermissions compares against to decide whether the scope changed.
            var initial = (role.ReportCategoryIds ?? new List<long>()).ToHashSet();
            _roleScopeInitial = new HashSet<long>(initial);
            foreach (var category in _roleReportCategories)
            {
                // Category ids are stored in the row Key as invariant-culture strings and parsed
                // back with long.Parse on save.
                _roleScopeRows.Add(new PermEditRow(category.Id.ToString(CultureInfo.InvariantCulture), category.Name, string.Empty, initial.Contains(category.Id)));
            }
            // Listeden kalkmış bölüm işaretli satır olarak gösterilir; kaydet hâlâ onu gönderir.
            foreach (var orphan in initial.Where(id => _roleReportCategories.All(c => c.Id != id)).Order())
            {
                // Orphaned ids are appended in ascending order and pre-checked. For example, an
                // initial scope {3, 9} with only category 3 listed adds one extra row labelled
                // with #9, which stays in the saved scope unless it is unticked.
                _roleScopeRows.Add(new PermEditRow(orphan.ToString(CultureInfo.InvariantCulture), $"Silinmiş bölüm (#{orphan})", string.Empty, true));
            }
            UpdateRoleScopeVisibility();

            RoleMembersLine.Text = role.Members.Count > 0
                ? "Bu roldeki personel: " + string.Join(", ", role.Members)
                : "Bu rolde kayıtlı personel yok.";
            // PendingSync is checked before Configured, so a role with unsent edits shows the
            // pending text even if it is configured.
            RoleHintLine.Text = role.PendingSync
                ? "Bu rolün son düzenlemesi henüz buluta gönderilmedi; senkron olunca bulut panelinde de görünecek."
                : role.Configured
                    ? "Değişiklik kasada hemen geçerli olur ve ilk senkronda buluta gider."
                    : "Bu rol bulutta hiç yapılandırılmamış; işaretli yetkiler şu an geçerli olan VARSAYILANLARDIR. Kaydettiğinizde bu liste açıkça sabitlenir.";
        }

        private void UpdateRoleScopeVisibility()
        {
            // The panel needs both a granted reports.view row and at least one scope row. With no
            // categories and no orphaned ids, it stays hidden even when reports.view is ticked.
            var reportsView = _roleEditRows.Any(r => r.Key == "reports.view" && r.Granted);
            RoleScopePanel.Visibility = reportsView && _roleScopeRows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void OnReloadRoles(object sender, RoutedEventArgs e) => await LoadRolesAsync();

        private async void OnSaveRolePermissions(object sender, RoutedEventArgs e)
        {
            // With no role selected, the click does nothing and no request is sent.
            if (RoleSelect.SelectedItem is not RoleDto role)
            {
                return;
            }

            RoleErrorLine.Visibility = Visibility.Collapsed;
            // The button is disabled for the duration of the request and re-enabled in finally on
            // every path, including the early return on an error response.
            RoleSaveBtn.IsEnabled = false;
            try
            {
                var keys = _roleEditRows.Where(r => r.Granted).Select(r => r.Key).ToList();
                var scope = _roleScopeRows.Where(r => r.Granted)
                    .Select(r => long.Parse(r.Key, CultureInfo.InvariantCulture)).ToList();
                // Kapsam değişmediyse gönderilmez (null).
                var scopePayload = scope.ToHashSet().SetEquals(_roleScopeInitial) ? null : (List<long>?)scope;
                // The slug is escaped because it is placed inside the URL path.
                var response = await Http.PostAsJsonAsync("/api/local/roles/" + Uri.EscapeDataString(role.Slug) + "/permissions", new { keys, scope = scopePayload }, Json);
                if (!response.IsSuccessStatusCode)
                {
                    RoleErrorLine.Text = await ReadProblemAsync(response);
                    RoleErrorLine.Visibility = Visibility.Visible;
                    return;
                }
                // The roles are reloaded first and the permission card is refreshed, since the
                // saved role may be the user's own.
                await LoadRolesAsync();
                PopulatePermissionCard();
                // The hint is written after the reload so it replaces any hint set while the role
                // list was being refreshed.
                RoleHintLine.Text = $"{role.Label} rolü güncellendi. Senkronda buluta gidecek.";
            }
            catch (HttpRequestException)
            {
                RoleErrorLine.Text = "Kaydedilemedi — Edge Core'a ulaşılamıyor.";
                RoleErrorLine.Visibility = Visibility.Visible;
            }
            finally
            {
                RoleSaveBtn.IsEnabled = true;
            }
        }

        // Hata gövdesi {"error": "..."} JSON'udur; değilse gövde olduğu gibi gösterilir.
        private static async Task<string> ReadProblemAsync(HttpResponseMessage response)
        {
            // The body is read once as a string so it can be parsed as JSON and also returned
            // unchanged.
            var raw = await response.Content.ReadAsStringAsync();
            try
            {
                using var doc = JsonDocument.Parse(raw);
                // Only a string "error" property is used. For example, {"error":"x"} yields x,
                // while {"error":5} falls through to the raw body text.
                if (doc.RootElement.TryGetProperty("error", out var el) && el.ValueKind == JsonValueKind.String)
                {
                    return el.GetString() ?? raw;
                }
            }
            catch (JsonException)
            {
                // Gövde JSON değil; olduğu gibi gösterilir.
            }
            // An empty or whitespace-only body is replaced by a generic failure message.
            return string.IsNullOrWhiteSpace(raw) ? "Kaydedilemedi." : raw;
        }

        // ── Personel listesi / düzenleme ──────────────────────────

        private async void OnReloadStaff(object sender, RoutedEventArgs e) => await LoadStaffAsync();

        private async Task LoadStaffAsync()
        {
            // ApplySettingsSection runs before the permission check, so the settings section is
            // updated even when the method returns without making a request.
            var manageable = Can("staff.manage");
            ApplySettingsSection();
            if (!manageable) return;
            StaffList.ItemsSource = _staff;
            try
            {
                var list = await Http.GetFromJsonAsync<List<StaffDto>>("/api/local/staff", Json) ?? new List<StaffDto>();
                // The selected staff Id is captured before the list is cleared so the same person
                // can be reselected.
                var previous = (StaffSelect.SelectedItem as StaffDto)?.Id;
                _staff.Clear();
                foreach (var s in list) _staff.Add(s);
                // Setting ItemsSource to null and then back to the same collection forces the
                // combo box to rebind to the refilled list.
                StaffSelect.ItemsSource = null;
                StaffSelect.ItemsSource = _staff;
                StaffSelect.SelectedItem = _staff.FirstOrDefault(s => s.Id == previous) ?? _staff.FirstOrDefault();
                StaffState.Text = _staff.Count == 0
                    ? "Bu kasada personel kaydı yok — bulut yapılandırması henüz inmemiş olabilir."
                    : $"{_staff.Count} personel · buluttan senkronize edilen kimlikler";
                // A resource reference is used so the brush follows the StWarn and Ink resources
                // rather than a fixed colour.
                StaffState.SetResourceReference(TextBlock.ForegroundProperty, _staff.Count == 0 ? "StWarn" : "Ink");
                StaffEditorPanel.Visibility = _staff.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException)
            {
                // JSON errors are caught as well as network errors, and both show the same
                // unreachable message and hide the editor.
                StaffState.Text = "Personel listesi okunamadı — Edge Core'a ulaşılamıyor.";
                StaffState.SetResourceReference(TextBlock.ForegroundProperty, "StWarn");
                StaffEditorPanel.Visibility = Visibility.Collapsed;
            }
        }

        // PIN alanlarının uzunluğu ve etiketleri geçerli PIN uzunluğuna göre ayarlanır.
        private void ApplyStaffPinLength()
        {
            // All four PIN boxes take their maximum length from StaffPinLengths for the current
            // length context, and both labels show the matching digit text.
            var length = PinLengthContext.Current;
            foreach (var box in new[] { StaffPin, StaffPinConfirm, StaffApprovalPin, StaffApprovalPinConfirm })
            {
                box.MaxLength = RalteTor.Edge.Shared.StaffPinLengths.MaxDigits(length);
            }
            StaffPinLabel.Text = $"Yeni PIN ({RalteTor.Edge.Shared.StaffPinLengths.DigitsText(length)} hane)";
            StaffApprovalPinLabel.Text = $"Onay PIN'i ({RalteTor.Edge.Shared.StaffPinLengths.DigitsText(length)} haneli, isteğe bağlı)";
        }

        private void OnStaffSelected(object sender, SelectionChangedEventArgs e)
        {
            StaffSaveLine.Visibility = Visibility.Collapsed;
            // Clearing the PIN boxes on every selection change keeps PINs typed for one person
            // from being saved for another.
            StaffPin.Password = string.Empty;
            StaffPinConfirm.Password = string.Empty;
            StaffApprovalPin.Password = string.Empty;
            StaffApprovalPinConfirm.Password = string.Empty;
            StaffClearApprovalPin.IsChecked = false;
            ApplyStaffPinLength();
            if (StaffSelect.SelectedItem is not StaffDto s)
            {
                StaffName.Text = string.Empty;
                return;
            }
            // For a non-editable member, every input and button is disabled. Clearing the approval
            // PIN is enabled only when the member is editable and already has one.
            var editable = s.Editable;
            StaffApprovalPin.IsEnabled = editable;
            StaffApprovalPinConfirm.IsEnabled = editable;
            StaffClearApprovalPin.IsEnabled = editable && s.HasApprovalPin;
            StaffApprovalHint.Text = s.HasApprovalPin
                ? "Bu personelin onay PIN'i tanımlı: yönetici onaylarında yalnız onay PIN'i geçer, giriş PIN'i onay vermez."
                : "Yönetici onaylarında (saat düzeltme, ürün silme, iskonto) giriş PIN'i yerine bu sorulur. Giriş PIN'inden farklı olmalı.";
            StaffName.Text = s.Name;
            StaffName.IsReadOnly = !editable;
            StaffPin.IsEnabled = editable;
            StaffPinConfirm.IsEnabled = editable;
            StaffSaveBtn.IsEnabled = editable;
            StaffDeactivateBtn.IsEnabled = editable;
            // Non-editable members get the fixed hint and skip the status hints below.
            if (!editable)
            {
                StaffHint.Text = "Yönetici ve personel yöneticisi hesapları yalnız yönetim panelinden düzenlenebilir.";
                return;
            }
            // PendingDeactivation is checked before PendingSync, so a queued deactivation hides
            // the pending-edit text.
            StaffHint.Text = s.PendingDeactivation
                ? "Bu personelin pasifleştirmesi kuyrukta; bulut kabul edince satır kasadan da kalkacak."
                : s.PendingSync
                    ? "Bu personelin son düzenlemesi henüz buluta gönderilmedi."
                    : "Ad ve PIN değişikliği kuyruğa yazılır ve ilk senkronda buluta gider; personelin panel girişi de bundan etkilenir.";
        }

        private async void OnSaveStaff(object sender, RoutedEventArgs e)
        {
            if (StaffSelect.SelectedItem is not StaffDto member) return;
            // The name is trimmed, so a whitespace-only name is rejected as empty.
            var name = (StaffName.Text ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                ShowSaveLine(StaffSaveLine, "Personel adı boş olamaz.", false);
                return;
            }
            var pin = StaffPin.Password ?? string.Empty;
            var confirm = StaffPinConfirm.Password ?? string.Empty;
            // An empty PIN means the login PIN is kept, so the confirmation box is checked only
            // when a new PIN was typed.
            if (pin.Length > 0 && !string.Equals(pin, confirm, StringComparison.Ordinal))
            {
                ShowSaveLine(StaffSaveLine, "İki PIN alanı aynı olmalı.", false);
                return;
            }
            var approvalPin = StaffApprovalPin.Password ?? string.Empty;
            var approvalConfirm = StaffApprovalPinConfirm.Password ?? string.Empty;
            if (approvalPin.Length > 0 && !string.Equals(approvalPin, approvalConfirm, StringComparison.Ordinal))
            {
                ShowSaveLine(StaffSaveLine, "İki onay PIN'i alanı aynı olmalı.", false);
                return;
            }
            // This compares only against the login PIN typed in this form. When that box is empty,
            // any non-empty approval PIN passes the check.
            if (approvalPin.Length > 0 && string.Equals(approvalPin, pin, StringComparison.Ordinal))
            {
                ShowSaveLine(StaffSaveLine, "Onay PIN'i giriş PIN'inden farklı olmalı.", false);
                return;
            }
            // Ticking clear is ignored when a new approval PIN is typed, so the new PIN takes
            // precedence over removal.
            var clearApproval = StaffClearApprovalPin.IsChecked == true && approvalPin.Length == 0;
            // The success text lists what was sent. For example, a new PIN with clear ticked
            // produces "Ad, PIN, onay PIN'i kaldırma kaydedildi — buluta gönderilecek."
            var parts = new List<string> { "Ad" };
            if (pin.Length > 0) parts.Add("PIN");
            if (approvalPin.Length > 0) parts.Add("onay PIN'i");
            if (clearApproval) parts.Add("onay PIN'i kaldırma");
            // Empty PIN fields are sent as null, and the name is always sent.
            await SendStaffUpdateAsync(member, new
            {
                name,
                pin = pin.Length > 0 ? pin : null,
                approvalPin = approvalPin.Length > 0 ? approvalPin : null,
                clearApprovalPin = clearApproval,
            }, string.Join(", ", parts) + " kaydedildi — buluta gönderilecek.");
        }

        private async void OnDeactivateStaff(object sender, RoutedEventArgs e)
        {
            if (StaffSelect.SelectedItem is not StaffDto member) return;
            var confirm = MessageBox.Show(
                $"{member.Name} pasife alınacak.\n\nBu personel kasada ve panelde giriş yapamayacak.\n\nDevam edilsin mi?",
                "Personeli pasife al",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            // Anything other than Yes cancels, and no request is sent.
            if (confirm != MessageBoxResult.Yes) return;
            // The body carries only isActive set to false, so the name and PINs are not part of
            // this request.
            await SendStaffUpdateAsync(member, new { isActive = false }, "Pasifleştirme kuyruğa yazıldı — bulut kabul edince personel listeden kalkacak.");
        }

        /// <summary>
        /// Save and deactivate share this method, so both buttons are disabled while any staff
        /// request is running.
        /// </summary>
        private async Task SendStaffUpdateAsync(StaffDto member, object body, string success)
        {
            StaffSaveBtn.IsEnabled = false;
            StaffDeactivateBtn.IsEnabled = false;
            try
            {
                var response = await Http.PostAsJsonAsync($"/api/local/staff/{member.Id}", body, Json);
                if (!response.IsSuccessStatusCode)
                {
                    ShowSaveLine(StaffSaveLine, await ReadProblemAsync(response), false);
                    return;
                }
                // The success line is shown after the reload, because reselecting during the
                // reload runs OnStaffSelected, which collapses that line.
                await LoadStaffAsync();
                ShowSaveLine(StaffSaveLine, success, true);
            }
            catch (HttpRequestException)
            {
                ShowSaveLine(StaffSaveLine, "Kaydedilemedi — Edge Core'a ulaşılamıyor.", false);
            }
            finally
            {
                // The buttons are re-enabled according to whoever is selected after the reload.
                // The PIN boxes are cleared on every outcome, including failures, so PINs must be
                // retyped.
                var selected = StaffSelect.SelectedItem as StaffDto;
                StaffSaveBtn.IsEnabled = selected?.Editable == true;
                StaffDeactivateBtn.IsEnabled = selected?.Editable == true;
                StaffPin.Password = string.Empty;
                StaffPinConfirm.Password = string.Empty;
                StaffApprovalPin.Password = string.Empty;
                StaffApprovalPinConfirm.Password = string.Empty;
                StaffClearApprovalPin.IsChecked = false;
            }
        }

        private void ApplyPermissionVisibility()
        {
            // The kitchen gate is reset from the current _perms before the other controls are
            // updated.
            _kitchenGate.Reset(_perms);
            PopulatePermissionCard();
            // LoadRolesAsync is started without being awaited, so the remaining visibility updates
            // run while roles are loading; its own admin check hides the role editor for
            // non-admins.
            LoadRolesAsync();
            ApplySettingsSection();
            ApplyStationVisibility();
            BtnManageProducts.Visibility = Can("catalog.manage") ? Visibility.Visible : Visibility.Collapsed;
            BtnAddTable.Visibility = Can("catalog.manage") ? Visibility.Visible : Visibility.Collapsed;

            // Yetkisi olmayan oturumda iptal/iade/geri al butonları gizlenir.
            if (!Can("session.cancel")) BtnIptal.Visibility = Visibility.Collapsed;
            // Unlike the catalog buttons above, these action buttons are only ever collapsed here
            // and are never made visible.
            if (!Can("session.refund")) BtnIade.Visibility = Visibility.Collapsed;
            if (!Can("session.reopen")) BtnGeriAl.Visibility = Visibility.Collapsed;
            // Bakiye düzeltme satırı, bakiye düşürme işlemi bu oturuma gösterilebiliyorsa görünür.
            BalanceAdjustRow.Visibility = RalteTor.Edge.Shared.WalletApprovalPolicy.ShowsAction(_perms, RalteTor.Edge.Shared.WalletAction.Decrease)
                ? Visibility.Visible : Visibility.Collapsed;
            // Vardiya zorunluluğu ayarı yalnız kasa yönetimi yetkisiyle değiştirilebilir.
            if (ShiftRequiredCheck is not null)
            {
                // The null check covers the case where the shift checkbox is not yet available
                // when this method runs.
                ShiftRequiredCheck.IsEnabled = Can("cash.manage");
            }

            RefreshQuickActionBar(null);
        }

        private async void OnLogout(object sender, RoutedEventArgs e)
        {
            // Çıkışta bekleyen ödeme göstergesi ve yönetim paneli kapatılır.
            HidePendingPaymentChip();
            CloseManagementPanel();

            try
            {
                // Any failure, including Core being offline, is swallowed so logout always
                // continues.
                await Http.PostAsync("/api/local/auth/logout", null);
            }
            catch
            {
                // Çevrimdışıyken de çıkış engellenmez.
            }
            // The auth header is removed so later requests on the shared Http client no longer
            // carry the ended session.
            Http.DefaultRequestHeaders.Remove("X-Edge-Auth");

            // The login window becomes the application's main window and is shown before this
            // window closes, and _closeIntent records that this close is a logout.
            var login = new LoginWindow();
            Application.Current.MainWindow = login;
            login.Show();
            _closeIntent = WindowCloseIntent.Logout;
            Close();
        }

        private async void OnUnpair(object sender, RoutedEventArgs e)
        {
            var confirm = MessageBox.Show(
                "Bu cihazın cloud hesabı bağlantısı kesilecek.\n\nYeniden kullanmak için tekrar e-posta ve şifre ile eşleştirmeniz gerekir. Yerel veriler silinmez.\n\nDevam edilsin mi?",
                "Cloud bağını kopar / Hesaptan çık",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            // Unpairing takes two steps: a first try without force, and, if the server reports
            // unsent records, a second confirmation showing the pending count, followed by a
            // forced retry.
            var result = await TryUnpairAsync(force: false);
            // The property pattern also requires a non-null result, so a failed request skips the
            // force prompt and goes to the error box.
            if (result is { Ok: false, RequiresForce: true })
            {
                var force = MessageBox.Show(
                    $"{result.PendingCount} kayıt henüz buluta gönderilmedi. Bağı koparırsanız bu kayıtlar gönderilemez.\n\nYine de devam edilsin mi?",
                    "Senkronlanmamış kayıt var",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (force != MessageBoxResult.Yes) return;
                result = await TryUnpairAsync(force: true);
            }

            if (result is { Ok: true })
            {
                HidePendingPaymentChip();
                CloseManagementPanel();
                var login = new LoginWindow();
                Application.Current.MainWindow = login;
                login.Show();
                _closeIntent = WindowCloseIntent.Logout;
                Close();
            }
            else
            {
                // A null result, which comes from any exception in TryUnpairAsync, shows the
                // default "is Core running" message.
                MessageBox.Show(result?.Error ?? "Cloud bağı koparılamadı. Core çalışıyor mu?", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static async Task<UnpairResult?> TryUnpairAsync(bool force)
        {
            try
            {
                // The response body is parsed whatever the status code, and no Json options are
                // passed on this request.
                var response = await Http.PostAsJsonAsync("/api/local/cloud/unpair", new { force });
                var json = await response.Content.ReadFromJsonAsync<JsonElement>();
                // Missing fields default to false, null or 0. For example,
                // {"ok":false,"requiresForce":true,"pendingCount":12} gives Ok false,
                // RequiresForce true and PendingCount 12.
                return new UnpairResult(
                    json.TryGetProperty("ok", out var ok) && ok.GetBoolean(),
                    json.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.String ? err.GetString() : null,
                    json.TryGetProperty("pendingCount", out var pending) && pending.ValueKind == JsonValueKind.Number ? pending.GetInt32() : 0,
                    json.TryGetProperty("requiresForce", out var requiresForce) && requiresForce.GetBoolean());
            }
            catch
            {
                return null;
            }
        }
    }
}
