using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>
/// PSN Hesap Yönetimi Penceresi (Sadece LocalHost REST API üzerinden yetkili işlemler yapar).
/// </summary>
public partial class PsnAccountsWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching; one instance is
    /// shared by every request and response in the window.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Loopback only; every relative path below is resolved against this base.
    /// </summary>
    private const string LocalApi = "http://127.0.0.1:9477";

    /// <summary>
    /// A request longer than 8 seconds throws, which each caller's catch absorbs. The window owns
    /// this client and disposes it in the Closed handler.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(LocalApi),
        Timeout = TimeSpan.FromSeconds(8),
    };

    /// <summary>
    /// Holds only the rows whose password is currently shown, so MaskRevealedRows touches just
    /// those. A set keeps a row from being recorded twice.
    /// </summary>
    private readonly HashSet<PsnAccountRowVm> _revealedRows = new();
    /// <summary>
    /// Bound once to AccountsList in the constructor and then cleared and refilled in place, so the
    /// list follows changes without a new ItemsSource.
    /// </summary>
    private readonly ObservableCollection<PsnAccountRowVm> _accounts = new();
    /// <summary>
    /// Index 0 is a placeholder with Id 0; the form combos get copies of this list.
    /// </summary>
    private readonly List<TableItemVm> _tables = new();

    /// <summary>İstasyon oturum token'ı (X-Edge-Auth başlığı olarak gönderilir).</summary>
    public string? StationToken { get; init; }

    /// <summary>Açılışta hangi masanın filtresinin seçili geleceği.</summary>
    public long? InitialTableId { get; init; }

    /// <summary>
    /// Arama kutusu için 250 ms gecikme; her tuş vuruşunda
    /// <see cref="LoadAccountsAsync"/> çağrılmasını engeller.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _searchDebounce;

    /// <summary>
    /// UI guard: <see cref="LoadAccountsAsync"/> için re-entrancy engeli.
    /// </summary>
    private bool _loading;

    /// <summary>Reveal sebep dialog'u tamamlayıcı kaynağı. Bkz. <see cref="PromptReasonAsync"/>.</summary>
    private System.Threading.Tasks.TaskCompletionSource<string?>? _reasonTcs;

    /// <summary>Kopyala notice auto-clear timer.</summary>
    private readonly System.Windows.Threading.DispatcherTimer _noticeTimer;

    /// <summary>Gösterilen şifreleri süre dolunca yeniden maskeler.</summary>
    private readonly System.Windows.Threading.DispatcherTimer _remaskTimer;

    /// <summary>Kopyalanan şifreyi süre dolunca panodan temizler.</summary>
    private readonly System.Windows.Threading.DispatcherTimer _clipboardTimer;

    /// <summary>
    /// The password this window last put on the clipboard, or null when nothing is pending;
    /// ClearCopiedSecret compares it with the clipboard text.
    /// </summary>
    private string? _copiedSecret;

    /// <summary>
    /// Null means the form creates a new account. Otherwise it is the id being edited, which makes
    /// OnSaveAccount send a PUT and makes the password optional.
    /// </summary>
    private long? _editingId;

    public PsnAccountsWindow()
    {
        // Has to run first, because the code below touches named controls such as AccountsList and
        // CopyNoticeText.
        InitializeComponent();

        _searchDebounce = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        // The handler stops the timer first, so one pause in typing gives one load instead of a
        // load every 250 ms.
        _searchDebounce.Tick += async (_, _) =>
        {
            _searchDebounce.Stop();
            await LoadAccountsAsync();
        };

        _noticeTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2.5)
        };
        _noticeTimer.Tick += (_, _) =>
        {
            _noticeTimer.Stop();
            CopyNoticeText.Visibility = Visibility.Collapsed;
        };

        // One timer serves all revealed rows and restarts on each reveal, so every shown row is
        // masked together when the latest reveal expires. Example: reveal A, then B five seconds
        // later, and both mask at B's deadline.
        _remaskTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = PsnCashierText.RevealVisibleFor
        };
        // The remask timer hides all tracked rows at once, and MaskRevealedRows also stops this
        // timer.
        _remaskTimer.Tick += (_, _) => MaskRevealedRows();

        _clipboardTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = PsnCashierText.ClipboardClearAfter
        };
        // ClearCopiedSecret stops this timer itself, so it fires at most once per copy.
        _clipboardTimer.Tick += (_, _) => ClearCopiedSecret();

        AccountsList.ItemsSource = _accounts;

        Loaded += OnLoaded;
        // Losing focus to another window hides shown passwords at once instead of waiting for the
        // timer.
        Deactivated += (_, _) => MaskRevealedRows();
        // Stops the timers, masks rows and clears the clipboard before disposing the client that
        // these steps no longer need.
        Closed += (_, _) =>
        {
            _searchDebounce.Stop();
            _noticeTimer.Stop();
            MaskRevealedRows();
            ClearCopiedSecret();
            _http.Dispose();
        };
    }

    /// <summary>
    /// This is an async void handler, so an exception here would reach the dispatcher; both loaders
    /// catch their own errors to prevent that.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // İstasyon token'ını header'a ekle
        if (!string.IsNullOrWhiteSpace(StationToken))
        {
            // Add on an existing header name appends a second value rather than replacing it, so
            // the old value is removed first.
            _http.DefaultRequestHeaders.Remove("X-Edge-Auth");
            _http.DefaultRequestHeaders.Add("X-Edge-Auth", StationToken);
        }

        // Tables load first so TableFilterCombo already holds a selection when LoadAccountsAsync
        // reads it for the query.
        await LoadTablesAsync();
        await LoadAccountsAsync();
        // Puts the form into new-account mode once the table combos have items to select.
        ResetForm();
    }

    private async System.Threading.Tasks.Task LoadTablesAsync()
    {
        try
        {
            // A null body becomes an empty list. An HTTP error, timeout or bad JSON lands in the
            // empty catch below and leaves the combos as they were.
            var tables = await _http.GetFromJsonAsync<List<ConsoleTableWire>>("/api/local/tables", Json)
                         ?? new List<ConsoleTableWire>();

            _tables.Clear();
            // Henüz seçim yapılmadığı durumlar için varsayılan bir boş öğe ekliyoruz
            _tables.Add(new TableItemVm { Id = 0, Name = "(Seçilmedi / Yok)" });
            // A table with no name is shown by id, for example id 7 becomes "Masa 7".
            foreach (var t in tables.OrderBy(x => x.Name, RalteTor.Edge.Shared.NaturalNameOrder.Instance))
            {
                _tables.Add(new TableItemVm
                {
                    Id = t.Id,
                    Name = t.Name ?? $"Masa {t.Id}"
                });
            }

            // 1) Arama/Filtre ekranı
            var filterSource = new List<TableItemVm> { new() { Id = 0, Name = "Tüm Masalar" } };
            // The filter combo uses its own Id 0 entry, "Tüm Masalar", in place of the form
            // placeholder; both mean no table id is sent.
            filterSource.AddRange(_tables.Where(t => t.Id > 0));
            TableFilterCombo.ItemsSource = filterSource;

            // Açılışta InitialTableId varsa otomatik o masayı seçtir, yoksa "Tüm Masalar" (index 0)
            if (InitialTableId is > 0 and long initTid)
            {
                // If InitialTableId names a table that is not in the list, the "all tables" entry
                // is selected instead.
                var targetFilterTable = filterSource.FirstOrDefault(x => x.Id == initTid);
                TableFilterCombo.SelectedItem = targetFilterTable ?? filterSource[0];
            }
            else
            {
                TableFilterCombo.SelectedIndex = 0;
            }

            // 2) Form Primary Table
            FormPrimaryTable.ItemsSource = _tables.ToList();
            // Same rule as the filter: a known InitialTableId is preselected, otherwise the
            // placeholder at index 0.
            if (InitialTableId is > 0 and long priTid)
            {
                var t = _tables.FirstOrDefault(x => x.Id == priTid);
                FormPrimaryTable.SelectedItem = t ?? _tables[0];
            }
            else
            {
                FormPrimaryTable.SelectedIndex = 0;
            }

            // 3) Form Secondary Table
            FormSecondaryTable.ItemsSource = _tables.ToList();
            // The secondary table always starts at the placeholder, whatever InitialTableId is.
            FormSecondaryTable.SelectedIndex = 0;

            // 4) Guide Master Table Selection (Boş values excluded)
            var guideSource = _tables.Where(t => t.Id > 0).ToList();
            // The guide list has no placeholder, so with no tables nothing is selected and no
            // guide is loaded.
            GuideTableCombo.ItemsSource = guideSource;
            if (InitialTableId is > 0 and long gTid)
            {
                var gt = guideSource.FirstOrDefault(x => x.Id == gTid);
                // An unknown InitialTableId falls back to the first real table, if there is one.
                if (gt != null)
                {
                    GuideTableCombo.SelectedItem = gt;
                }
                else if (guideSource.Count > 0)
                {
                    GuideTableCombo.SelectedIndex = 0;
                }
            }
            else if (guideSource.Count > 0)
            {
                GuideTableCombo.SelectedIndex = 0;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds the query from search text, table filter and status filter, then replaces the whole
    /// list and recomputes both statistics.
    /// </summary>
    private async System.Threading.Tasks.Task LoadAccountsAsync()
    {
        // A call that arrives while a load is in flight returns at once and is not queued, so the
        // filter values it saw are not loaded by that call.
        if (_loading) return;
        _loading = true;
        try
        {
            var q = SearchBox.Text?.Trim();
            // Only a boxed long above 0 filters the query; the placeholder's 0 or any other value
            // gives null.
            long? tableId = TableFilterCombo.SelectedValue is long tidVal && tidVal > 0 ? tidVal : null;
            // The status value is the selected item's Tag; an empty or missing Tag adds no status
            // parameter.
            var status = (StatusFilterCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString();

            // Example: table 3, status "active" and search "ali veli" give
            // "/api/local/psn-accounts?tableId=3&status=active&q=ali%20veli".
            var url = $"/api/local/psn-accounts?";
            if (tableId.HasValue) url += $"tableId={tableId.Value}&";
            if (!string.IsNullOrWhiteSpace(status)) url += $"status={Uri.EscapeDataString(status)}&";
            if (!string.IsNullOrWhiteSpace(q)) url += $"q={Uri.EscapeDataString(q)}";

            // The list is cleared only after this await succeeds, so a failed request keeps the
            // previous rows and stats.
            var result = await _http.GetFromJsonAsync<List<PsnAccountViewDto>>(url, Json)
                         ?? new List<PsnAccountViewDto>();

            _accounts.Clear();
            // Counts distinct table ids across primary and secondary slots. Example: A has primary
            // 1 and secondary 2, B has primary 2, so the count is 2.
            var uniqueAssignedTables = new HashSet<long>();
            foreach (var r in result)
            {
                _accounts.Add(new PsnAccountRowVm
                {
                    Id = r.Id,
                    AccountName = r.AccountName,
                    HasPassword = r.HasPassword,
                    BackupCodeCount = r.BackupCodeCount,
                    NeedsReentry = r.NeedsReentry,
                    Games = r.Games,
                    PrimaryTableId = r.PrimaryTableId,
                    PrimaryTableName = r.PrimaryTableName,
                    SecondaryTableId = r.SecondaryTableId,
                    SecondaryTableName = r.SecondaryTableName,
                    Status = r.Status,
                    Notes = r.Notes,
                    CreatedAt = r.CreatedAt,
                    UpdatedAt = r.UpdatedAt
                });
                if (r.PrimaryTableId.HasValue) uniqueAssignedTables.Add(r.PrimaryTableId.Value);
                if (r.SecondaryTableId.HasValue) uniqueAssignedTables.Add(r.SecondaryTableId.Value);
            }

            // Both numbers describe the filtered rows just loaded, not every account held by the
            // service.
            StatTotalAccounts.Text = _accounts.Count.ToString();
            StatAssignedTables.Text = uniqueAssignedTables.Count.ToString();

            EmptyListPanel.Visibility = _accounts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch
        {
            // Sessizce ignore et
        }
        finally
        {
            // Cleared in finally, so a failed request does not leave every later load blocked.
            _loading = false;
        }
    }

    /// <summary>
    /// Every keystroke restarts the 250 ms wait. Example: four characters typed 100 ms apart give
    /// one load, 250 ms after the last key.
    /// </summary>
    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    private async void OnFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes raised before the window is loaded are ignored.
        if (!IsLoaded) return;
        await LoadAccountsAsync();
    }

    private async void OnRefreshClicked(object sender, RoutedEventArgs e)
    {
        await LoadAccountsAsync();
    }

    private void OnAddNewAccount(object sender, RoutedEventArgs e)
    {
        // Shows the form in place of the guide before clearing it for a new account.
        ShowEditForm();
        ResetForm();
        FormAccountName.Focus();
    }

    private void OnAccountSelected(object sender, SelectionChangedEventArgs e)
    {
        // ResetForm sets the selection to null, which also raises this event; the type test ends
        // that case here.
        if (AccountsList.SelectedItem is not PsnAccountRowVm row) return;

        ShowEditForm();

        _editingId = row.Id;
        FormTitle.Text = $"Hesap düzenle: {row.AccountName}";
        FormAccountName.Text = row.AccountName;
        // The list never holds secrets, so the password and backup fields start empty. Leaving
        // them empty makes OnSaveAccount send null for them.
        FormPassword.Text = "";
        FormPassword.PlaceholderText = "Değiştirmek için yeni şifreyi yazın";
        FormBackupCode.Text = "";
        FormBackupCode.PlaceholderText = row.BackupCodeCount > 0 ? "Değiştirmek için yeni 2FA kodlarını yazın" : "Örn: 8472-9182, 1928-4821 (SMS gelmezse)";
        FormGames.Text = row.Games;

        // Combo box atamaları
        FormPrimaryTable.SelectedValue = row.PrimaryTableId ?? 0L;
        // A missing table id is mapped to 0L, the placeholder id, so the combo is not left on the
        // previous account's table.
        FormSecondaryTable.SelectedValue = row.SecondaryTableId ?? 0L;
        SelectStatus(row.Status);
        FormNotes.Text = row.Notes ?? "";

        FormSaveBtn.Content = "Güncelle";
    }

    private void OnEditAccountClicked(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries its row; selecting that row lets OnAccountSelected fill the
        // form.
        if (sender is System.Windows.FrameworkElement fe && fe.Tag is PsnAccountRowVm row)
        {
            AccountsList.SelectedItem = row;
        }
    }

    private async void OnDeleteAccountClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.FrameworkElement fe || fe.Tag is not PsnAccountRowVm row) return;
        // Nothing is sent unless the user answers Yes.
        if (MessageBox.Show($"'{row.AccountName}' hesabını silmek istediğinize emin misiniz?", "Hesabı sil",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            var resp = await _http.DeleteAsync($"/api/local/psn-accounts/{row.Id}");
            // A 403 gets its own permission message apart from other failures.
            if (resp.StatusCode == HttpStatusCode.Forbidden)
            {
                ShowForbidden();
                return;
            }
            if (resp.IsSuccessStatusCode)
            {
                // After a delete the list is reloaded and the form reset, so the form never keeps
                // the deleted account's id.
                await LoadAccountsAsync();
                ResetForm();
            }
            else
            {
                MessageBox.Show("Hesap silinemedi.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Hesap silinemedi. Bağlantınızı kontrol edip yeniden deneyin.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ── Reveal gerekçe diyalogu ──────────────────────────────

    /// <summary>Gerekçe diyalogu kapanınca odağın geri döneceği element.</summary>
    private System.Windows.IInputElement? _reasonReturnFocus;

    /// <summary>
    /// Hesap şifresini göstermek için gerekçe sorar. Diyalog pencere-içi bir katman olarak gösterilir;
    /// onay ya da iptal ile tamamlanır (iptalde sonuç null).
    /// </summary>
    private System.Threading.Tasks.Task<string?> PromptReasonAsync()
    {
        // A new source is made for each prompt. Its task completes only through CloseReasonPrompt:
        // with the text on confirm, or with null on cancel.
        _reasonTcs = new System.Threading.Tasks.TaskCompletionSource<string?>();
        // Remembers the focused element so focus can return there when the overlay closes.
        _reasonReturnFocus = System.Windows.Input.Keyboard.FocusedElement;
        ReasonInputBox.Text = string.Empty;
        ReasonOverlay.Visibility = Visibility.Visible;
        // Enter and Esc map to confirm and cancel only while the overlay is open;
        // CloseReasonPrompt turns both off again.
        ReasonConfirmBtn.IsDefault = true;
        ReasonCancelBtn.IsCancel = true;
        // Focus is deferred at Input priority so it runs after the overlay's change to visible has
        // been processed.
        Dispatcher.InvokeAsync(
            () => ReasonInputBox.Focus(),
            System.Windows.Threading.DispatcherPriority.Input);
        return _reasonTcs.Task;
    }

    private void OnConfirmReason(object sender, RoutedEventArgs e)
    {
        var reason = ReasonInputBox.Text?.Trim();
        // Needs at least 3 characters after trimming; "  ab " becomes "ab" and is rejected. The
        // overlay stays open and the task stays pending.
        if (string.IsNullOrWhiteSpace(reason) || reason.Length < 3)
        {
            MessageBox.Show("En az 3 karakterlik bir gerekçe yazın.", "Gerekçe gerekli",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            ReasonInputBox.Focus();
            return;
        }
        CloseReasonPrompt(reason);
    }

    private void OnCancelReason(object sender, RoutedEventArgs e) => CloseReasonPrompt(null);

    private void CloseReasonPrompt(string? reason)
    {
        ReasonConfirmBtn.IsDefault = false;
        ReasonCancelBtn.IsCancel = false;
        ReasonOverlay.Visibility = Visibility.Collapsed;
        _reasonReturnFocus?.Focus();
        _reasonReturnFocus = null;
        // TrySetResult does not throw if the task has already completed.
        _reasonTcs?.TrySetResult(reason);
    }

    private static void ShowForbidden()
    {
        MessageBox.Show("Bu işlem için yetkiniz yok.", "Yetki hatası", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Hesabın şifre + yedek kodlarını reveal-flow üzerinden çözer. Önce gerekçe sorar, yetki ve hata durumlarını
    /// kullanıcıya bildirir. Şifrenin yeniden girilmesi gerektiğinde <see cref="PsnAccountRevealDto.NeedsReentry"/> = true döner.
    /// </summary>
    private async Task<PsnAccountRevealDto?> RevealAccountAsync(long accountId)
    {
        // Waits until the overlay closes; a cancel gives null and returns before any request is
        // made.
        var reason = await PromptReasonAsync();
        if (string.IsNullOrWhiteSpace(reason))
        {
            return null;
        }

        try
        {
            // The reason travels in the POST body as PsnAccountRevealRequest.
            var resp = await _http.PostAsJsonAsync(
                $"/api/local/psn-accounts/{accountId}/reveal",
                new PsnAccountRevealRequest(reason),
                Json);

            if (resp.StatusCode == HttpStatusCode.Forbidden)
            {
                ShowForbidden();
                return null;
            }
            if (!resp.IsSuccessStatusCode)
            {
                // The message text is built from the numeric status code by
                // PsnCashierText.RevealFailure.
                MessageBox.Show(PsnCashierText.RevealFailure((int)resp.StatusCode), "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }

            var dto = await resp.Content.ReadFromJsonAsync<PsnAccountRevealDto>(Json);
            // The DTO is still returned when NeedsReentry is true; callers then stop on its empty
            // or missing password.
            if (dto is { NeedsReentry: true })
            {
                MessageBox.Show("Bu hesabın şifresi bu makinede çözülemedi (farklı bir makineden aktarılmış olabilir). Hesabı düzenleyip yeni bir şifre girin.",
                    "Yeniden giriş gerekli", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return dto;
        }
        catch (Exception)
        {
            // Covers connection failures, the 8-second timeout and unreadable JSON.
            MessageBox.Show("Şifre şu an gösterilemiyor. Bağlantınızı kontrol edip yeniden deneyin.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            return null;
        }
    }

    /// <summary>
    /// Şifre göster/gizle: görünürse maskeler, gizliyse gerekçe sorup şifreyi gösterir.
    /// Süre dolunca otomatik tekrar maskelenir; pencere arka plana düşünce/kapanınca da maskelenir.
    /// </summary>
    private async void OnTogglePasswordVisibility(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.FrameworkElement { Tag: PsnAccountRowVm row })
        {
            return;
        }

        // Hiding needs no server call: the row is masked and dropped from tracking.
        if (row.IsPasswordRevealed)
        {
            row.Mask();
            _revealedRows.Remove(row);
            return;
        }

        // An account without a stored password never opens the reason prompt.
        if (!row.HasPassword)
        {
            MessageBox.Show("Bu hesap için kayıtlı şifre bulunmuyor.", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var reveal = await RevealAccountAsync(row.Id);
        // Cancel, 403, an error or an empty password (for example when NeedsReentry is true) all
        // leave the row masked.
        if (reveal is null || string.IsNullOrEmpty(reveal.Password))
        {
            return;
        }

        row.RevealedPassword = reveal.Password;
        row.RevealedBackupCode = reveal.BackupCode;
        row.IsPasswordRevealed = true;
        // Tracking the row lets the timer, deactivation and close mask it later.
        _revealedRows.Add(row);

        _remaskTimer.Stop();
        // Restarting gives the full display time from this reveal and delays earlier rows too.
        _remaskTimer.Start();
    }

    /// <summary>Gösterilen satırları maskeler (süre dolunca, pencere arka plana düşünce ya da kapanınca).</summary>
    private void MaskRevealedRows()
    {
        // Stops the timer so it does not fire again with nothing to mask. The set is cleared after
        // the loop because it cannot change during enumeration.
        _remaskTimer.Stop();
        foreach (var row in _revealedRows)
        {
            row.Mask();
        }
        _revealedRows.Clear();
    }

    private async void OnCopyPassword(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.FrameworkElement { Tag: PsnAccountRowVm row })
        {
            await CopyPasswordAsync(row);
        }
    }

    /// <summary>
    /// Guide rows are separate objects built by LoadGuideAsync, so a password shown in the list is
    /// not reused here and a new reveal is requested.
    /// </summary>
    private async void OnGuideCopyPassword(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.FrameworkElement { Tag: PsnAccountRowVm row })
        {
            await CopyPasswordAsync(row);
        }
    }

    /// <summary>Şifreyi panoya kopyalar; zaten gösterildiyse reveal çağrısı yapmaz. Kopya süre dolunca panodan silinir.</summary>
    private async System.Threading.Tasks.Task CopyPasswordAsync(PsnAccountRowVm row)
    {
        if (!row.HasPassword)
        {
            MessageBox.Show("Bu hesap için kayıtlı şifre bulunmuyor.", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A password already shown on this row is reused without a second prompt. Otherwise the
        // full reason-and-reveal flow runs, and it does not mark the row as revealed.
        var secret = row.IsPasswordRevealed ? row.RevealedPassword : null;
        if (string.IsNullOrEmpty(secret))
        {
            secret = (await RevealAccountAsync(row.Id))?.Password;
        }
        if (string.IsNullOrEmpty(secret))
        {
            return;
        }

        try
        {
            // The clipboard can be held by another process, which raises COMException. In that
            // case the copy is dropped quietly and nothing is recorded for clearing.
            System.Windows.Clipboard.SetText(secret);
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            return;
        }

        // A second copy replaces the recorded secret and restarts the countdown, so only the
        // latest copy is tracked.
        _copiedSecret = secret;
        _clipboardTimer.Stop();
        _clipboardTimer.Start();
        ShowCopyNotice($"'{row.AccountName}' şifresi kopyalandı ✓");
    }

    /// <summary>Süre sonu/pencere kapanışında panodaki hâlâ bu şifreyse temizle — başka bir şeyi kopyaladıysa ezme.</summary>
    private void ClearCopiedSecret()
    {
        // The secret is taken and nulled before any clipboard access, so a second call, such as
        // timer then Closed, returns at once.
        _clipboardTimer.Stop();
        var secret = _copiedSecret;
        _copiedSecret = null;
        if (secret is null)
        {
            return;
        }

        try
        {
            var current = System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : null;
            // Gets the current clipboard text, or null when it holds no text, and lets
            // PsnCashierText.ShouldClearClipboard decide by comparing it with the secret.
            if (PsnCashierText.ShouldClearClipboard(current, secret))
            {
                System.Windows.Clipboard.Clear();
            }
        }
        catch (System.Runtime.InteropServices.COMException)
        {
        }
    }

    private void ShowCopyNotice(string text)
    {
        CopyNoticeText.Text = text;
        CopyNoticeText.Visibility = Visibility.Visible;
        // Restarting the timer keeps the notice up for 2.5 seconds after the latest copy.
        _noticeTimer.Stop();
        _noticeTimer.Start();
    }

    private async void OnSaveAccount(object sender, RoutedEventArgs e)
    {
        // Name, password and games default to "", while backup and notes may stay null; all are
        // tested with IsNullOrWhiteSpace below.
        var name = FormAccountName.Text?.Trim() ?? "";
        var pwd = FormPassword.Text?.Trim() ?? "";
        var games = FormGames.Text?.Trim() ?? "";
        var backup = FormBackupCode.Text?.Trim();
        var notes = FormNotes.Text?.Trim();

        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show("PSN e-posta veya hesap adını giriniz.", "Eksik alan", MessageBoxButton.OK, MessageBoxImage.Warning);
            FormAccountName.Focus();
            return;
        }

        // A password is required only when creating; while editing, blank means it is not sent.
        if (_editingId == null && string.IsNullOrWhiteSpace(pwd))
        {
            MessageBox.Show("Hesap şifresini giriniz.", "Eksik alan", MessageBoxButton.OK, MessageBoxImage.Warning);
            FormPassword.Focus();
            return;
        }

        if (string.IsNullOrWhiteSpace(games))
        {
            MessageBox.Show("Hesapta bulunan en az bir oyunu yazın.", "Eksik alan", MessageBoxButton.OK, MessageBoxImage.Warning);
            FormGames.Focus();
            return;
        }

        // The placeholder's 0 becomes null, so the account is saved with no table in that slot.
        long? priId = FormPrimaryTable.SelectedValue is long p1 && p1 > 0 ? p1 : null;
        long? secId = FormSecondaryTable.SelectedValue is long p2 && p2 > 0 ? p2 : null;
        // Falls back to "active" when the selected status has no Tag.
        var stat = (FormStatus.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "active";

        try
        {
            if (_editingId != null)
            {
                // Blank password, backup code and notes are sent as null rather than as empty
                // strings.
                var payload = new PsnAccountUpdateDto(
                    AccountName: name,
                    Password: string.IsNullOrWhiteSpace(pwd) ? null : pwd,
                    BackupCode: string.IsNullOrWhiteSpace(backup) ? null : backup,
                    Games: games,
                    PrimaryTableId: priId,
                    SecondaryTableId: secId,
                    Status: stat,
                    Notes: string.IsNullOrWhiteSpace(notes) ? null : notes
                );

                // The update goes to the id held in _editingId, which ResetForm clears after
                // success.
                var resp = await _http.PutAsJsonAsync($"/api/local/psn-accounts/{_editingId.Value}", payload, Json);
                if (resp.StatusCode == HttpStatusCode.Forbidden)
                {
                    ShowForbidden();
                    return;
                }
                if (resp.IsSuccessStatusCode)
                {
                    await LoadAccountsAsync();
                    ResetForm();
                }
                else
                {
                    MessageBox.Show("Hesap güncellenemedi.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                // Password is non-empty here because the check above requires it in create mode.
                var payload = new PsnAccountCreateDto(
                    AccountName: name,
                    Password: pwd,
                    BackupCode: string.IsNullOrWhiteSpace(backup) ? null : backup,
                    Games: games,
                    PrimaryTableId: priId,
                    SecondaryTableId: secId,
                    Status: stat,
                    Notes: string.IsNullOrWhiteSpace(notes) ? null : notes
                );

                var resp = await _http.PostAsJsonAsync("/api/local/psn-accounts", payload, Json);
                if (resp.StatusCode == HttpStatusCode.Forbidden)
                {
                    ShowForbidden();
                    return;
                }
                if (resp.IsSuccessStatusCode)
                {
                    await LoadAccountsAsync();
                    ResetForm();
                }
                else
                {
                    MessageBox.Show("Hesap oluşturulamadı.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        catch (Exception ex)
        {
            // Network failures and timeouts land here; the form keeps its input so the user can
            // retry.
            MessageBox.Show("Hesap kaydedilemedi. Bağlantınızı kontrol edip yeniden deneyin.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnCancelEdit(object sender, RoutedEventArgs e)
    {
        ResetForm();
    }

    private void ResetForm()
    {
        // A null id switches OnSaveAccount back to POST.
        _editingId = null;
        FormTitle.Text = "Yeni PSN Hesabı Ekle";
        FormAccountName.Text = "";
        FormPassword.Text = "";
        FormPassword.PlaceholderText = "Hesap şifresi";
        FormBackupCode.Text = "";
        FormBackupCode.PlaceholderText = "Örn: 8472-9182, 1928-4821 (SMS gelmezse)";
        FormGames.Text = "";
        FormPrimaryTable.SelectedValue = 0L;
        FormSecondaryTable.SelectedValue = 0L;
        SelectStatus("active");
        FormNotes.Text = "";
        FormSaveBtn.Content = "Kaydet";
        // Clearing the selection lets the same account be picked again and raises
        // OnAccountSelected, which returns on null.
        AccountsList.SelectedItem = null;
    }

    private void SelectStatus(string status)
    {
        // Matches by Tag string. An unknown or null status selects the first item, for example a
        // status missing from the combo.
        foreach (System.Windows.Controls.ComboBoxItem item in FormStatus.Items)
        {
            if (item.Tag?.ToString() == status)
            {
                FormStatus.SelectedItem = item;
                return;
            }
        }
        FormStatus.SelectedIndex = 0;
    }

    // ── Guide panel show / hide ──────────────────────────────

    private void ShowEditForm()
    {
        // The Secondary look on the toggle button shows that the guide is not active.
        EditFormPanel.Visibility = Visibility.Visible;
        GuidePanel.Visibility = Visibility.Collapsed;
        GuideToggleBtn.Appearance = Wpf.Ui.Controls.ControlAppearance.Secondary;
    }

    private void OnToggleGuide(object sender, RoutedEventArgs e)
    {
        // The same button switches between guide and form.
        if (GuidePanel.Visibility == Visibility.Visible)
        {
            ShowEditForm();
        }
        else
        {
            EditFormPanel.Visibility = Visibility.Collapsed;
            GuidePanel.Visibility = Visibility.Visible;
            GuideToggleBtn.Appearance = Wpf.Ui.Controls.ControlAppearance.Primary;

            // Eğer seçili bir masa varsa onu otomatik göster
            if (GuideTableCombo.SelectedValue is long tid && tid > 0)
            {
                // The task is discarded; LoadGuideAsync catches its own exceptions, so nothing
                // escapes unobserved.
                _ = LoadGuideAsync(tid);
            }
        }
    }

    private void OnCloseGuide(object sender, RoutedEventArgs e)
    {
        ShowEditForm();
    }

    private async void OnGuideTableChanged(object sender, SelectionChangedEventArgs e)
    {
        // Loads whenever a real table is selected, whether or not the guide panel is visible.
        if (GuideTableCombo.SelectedValue is long tid && tid > 0)
        {
            await LoadGuideAsync(tid);
        }
    }

    private async System.Threading.Tasks.Task LoadGuideAsync(long tableId)
    {
        try
        {
            // Backend üzerinden doğrudan ilgili masaya atanmış Primary ya da Secondary PSN hesaplarını sor
            var result = await _http.GetFromJsonAsync<List<PsnAccountViewDto>>($"/api/local/psn-accounts/by-table/{tableId}", Json)
                         ?? new List<PsnAccountViewDto>();

            // Builds fresh row objects, separate from _accounts, for the guide cards.
            var rows = result.Select(r => new PsnAccountRowVm
            {
                Id = r.Id,
                AccountName = r.AccountName,
                HasPassword = r.HasPassword,
                BackupCodeCount = r.BackupCodeCount,
                NeedsReentry = r.NeedsReentry,
                Games = r.Games,
                PrimaryTableId = r.PrimaryTableId,
                PrimaryTableName = r.PrimaryTableName,
                SecondaryTableId = r.SecondaryTableId,
                SecondaryTableName = r.SecondaryTableName,
                Status = r.Status,
                Notes = r.Notes,
                CreatedAt = r.CreatedAt,
                UpdatedAt = r.UpdatedAt
            }).ToList();

            // Primary ve Secondary kartlarını ayır (UI tasarımındaki kartlar için)
            var primaryAccounts = rows.Where(a => a.PrimaryTableId == tableId).ToList();
            // An account with this table as both primary and secondary appears on both cards.
            var secondaryAccounts = rows.Where(a => a.SecondaryTableId == tableId).ToList();

            GuidePrimaryItems.ItemsSource = primaryAccounts;
            GuideSecondaryItems.ItemsSource = secondaryAccounts;

            GuidePrimaryCard.Visibility = primaryAccounts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            GuideSecondaryCard.Visibility = secondaryAccounts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // The notice appears only when neither card has an account for the table.
            if (primaryAccounts.Count == 0 && secondaryAccounts.Count == 0)
            {
                GuideNotice.Text = "Seçilen masaya atanmış herhangi bir Primary ya da Secondary PSN hesabı bulunamadı. Sol taraftaki listeden hesapları bu masaya atayabilirsiniz.";
                GuideNotice.Visibility = Visibility.Visible;
            }
            else
            {
                GuideNotice.Visibility = Visibility.Collapsed;
            }
        }
        catch (Exception ex)
        {
            // Rehber hatasını sessizce yut
        }
    }
}
