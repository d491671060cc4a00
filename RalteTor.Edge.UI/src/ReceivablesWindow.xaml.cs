/*
 * Runs a WPF window over receivables held by a local HTTP service on the loopback address. It
 * lists open debts both as account rows and grouped by customer, shows the selected customer's
 * ledger, and posts collections, additions, waivers, clears and forced customer deletions. Each
 * action guards on the shared _busy flag and gathers input or confirmation in a dialog. It then
 * sets _busy, sends the request and turns a failed status into an exception carrying the server's
 * error text. On success it clears _busy and calls LoadAsync to redraw. The selected customer's
 * id, name and open debt live in fields, so a reload can re-select that customer or keep its
 * ledger visible once it has gone.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Wpf.Ui.Controls;
using System.Windows.Threading;
using RalteTor.Edge.Shared;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace RalteTor.Edge.UI;

public partial class ReceivablesWindow : FluentWindow
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, so server fields such as
    /// error or remainingDebt bind to the PascalCase records and view models below.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private const string LocalApi = "http://127.0.0.1:9477";

    /// <summary>
    /// One client per window, rooted at the loopback service; a request running past 8 seconds is
    /// cancelled, and its exception reaches the caller's catch block like any other failure.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(LocalApi),
        Timeout = TimeSpan.FromSeconds(8),
    };

    /// <summary>
    /// Single flag shared by every request path. LoadAsync and each action handler return early
    /// while it is set, so only one request chain runs at a time and extra triggers are dropped,
    /// not queued.
    /// </summary>
    private bool _busy;

    public string? StationToken { get; init; }
    /// <summary>
    /// Checked for session.close before any collection, and for wallet.adjust when the add dialog
    /// is opened.
    /// </summary>
    public StationPermissions Permissions { get; init; } = StationPermissions.Legacy(null);

    private readonly DispatcherTimer _searchDebounce;
    /// <summary>
    /// Customer the ledger pane follows. It is kept across reloads so LoadAsync can re-select it,
    /// and only a forced delete of the selected customer sets it to null.
    /// </summary>
    private long? _selectedCustomerId;
    private string _selectedCustomerName = string.Empty;
    /// <summary>
    /// Open debt copied from the selected customer row. It gates the customer collect button and is
    /// zeroed after a clear, after a forced delete, or when the customer drops out of the list.
    /// </summary>
    private decimal _selectedOpenDebt;

    public ReceivablesWindow()
    {
        InitializeComponent();
        // Each keystroke restarts this timer, so the list reloads once, 250 ms after typing
        // pauses; Tick stops the timer first so it fires a single time per pause.
        _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _searchDebounce.Tick += async (_, _) =>
        {
            _searchDebounce.Stop();
            await LoadAsync();
        };
        // Loading waits for Loaded because StationToken is init-only and is assigned after the
        // constructor runs, so the auth header can only be added then.
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Two decimals in the current culture plus the lira sign; 1234.5 becomes 1.234,50 ₺ under
    /// Turkish culture and 1,234.50 ₺ under US English.
    /// </summary>
    internal static string Money(decimal amount) =>
        amount.ToString("N2", CultureInfo.CurrentCulture) + " ₺";

    /// <summary>
    /// Falls back to gray when no application is running, the key is missing, or the resource is
    /// not a Brush.
    /// </summary>
    internal static Brush ThemeBrush(string key) =>
        System.Windows.Application.Current?.Resources[key] as Brush ?? Brushes.Gray;

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // With no token, requests go out without the X-Edge-Auth header.
        if (!string.IsNullOrWhiteSpace(StationToken))
            _http.DefaultRequestHeaders.Add("X-Edge-Auth", StationToken);

        await LoadAsync();
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        // Stopping before starting resets the interval, so the countdown begins again from the
        // latest keystroke.
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    private async void OnIncludeSettledChanged(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    private async void OnRefresh(object sender, RoutedEventArgs e) => await LoadAsync();

    private void OnViewTabChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from lists nested inside the tabs, so only a change raised
        // by ViewTabs itself refreshes the buttons here.
        if (!ReferenceEquals(e.OriginalSource, ViewTabs))
            return;
        RefreshCollectButton();
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e) => RefreshCollectButton();

    private async void OnCustomerSelected(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, as when the list's items are replaced, returns here and leaves the
        // followed customer and its ledger untouched.
        if (CustomerList.SelectedItem is not ReceivableCustomerVm customer) return;
        _selectedCustomerId = customer.CustomerId;
        _selectedCustomerName = customer.CustomerName;
        _selectedOpenDebt = customer.OpenDebt;
        // Header and buttons update before the ledger request, so the pane switches at once and
        // the ledger fills in when the request completes.
        ShowLedgerHeader(customer.CustomerName, customer.PhoneText, customer.OpenCount, customer.IsSettled);
        RefreshCollectButton();
        await LoadLedgerAsync(customer.CustomerId);
    }

    private void ShowLedgerHeader(string customerName, string phoneText, int openCount, bool settled)
    {
        LedgerPlaceholder.Visibility = Visibility.Collapsed;
        LedgerPane.Visibility = Visibility.Visible;
        LedgerNameText.Text = customerName;
        // A settled customer gets a no-open-debt note; otherwise the subtitle shows the open debt
        // count and a note that collection starts from the oldest debt.
        LedgerSubText.Text = settled
            ? phoneText + " · açık borcu yok"
            : $"{phoneText} · {openCount} açık borç · tahsilat en eski borçtan başlar";
    }

    private async void OnCollectFromCustomer(object sender, RoutedEventArgs e)
    {
        // These are the conditions that enable the customer collect button. They are checked again
        // because the context-menu entry calls this handler directly, whatever the button's state.
        if (_busy || _selectedCustomerId is not { } customerId || _selectedOpenDebt <= 0) return;
        // Without session.close only a status message appears and no dialog opens.
        if (!Permissions.Can("session.close"))
        {
            StatusText.Text = "Alacak tahsilatı için hesap kapatma yetkisi gerekli.";
            return;
        }

        var dialog = new ReceivableCollectDialog(_selectedCustomerName, _selectedOpenDebt) { Owner = this };
        if (dialog.ShowDialog() != true) return;

        _busy = true;
        RefreshCollectButton();
        StatusText.Text = "Tahsilat kaydediliyor…";
        try
        {
            // A new idempotency key is made for each confirmed dialog; the N format gives 32 hex
            // digits without hyphens.
            var response = await _http.PostAsJsonAsync(
                $"/api/local/receivables/customers/{customerId}/collect",
                new
                {
                    Amount = dialog.Amount,
                    PaymentMethod = dialog.PaymentMethod,
                    PaymentNote = dialog.PaymentNote,
                    IdempotencyKey = $"receivable-customer-{Guid.NewGuid():N}",
                });
            if (!response.IsSuccessStatusCode)
            {
                // A failure body without an error field yields a message with the status code, so
                // 409 ends in (409). A body that is not JSON throws while being read and reaches
                // the same catch.
                var error = await response.Content.ReadFromJsonAsync<ApiError>(Json);
                throw new InvalidOperationException(error?.Error
                    ?? $"Tahsilat reddedildi ({(int)response.StatusCode}).");
            }

            var result = await response.Content.ReadFromJsonAsync<CollectionResult>(Json);
            // _busy must be cleared before LoadAsync, which returns at once while it is set. The
            // status is written after the reload so it replaces the prompt that LoadAsync leaves.
            _busy = false;
            await LoadAsync();
            // With a null result the dialog's amount is reported. Otherwise the message shows the
            // amount the server applied, how many debts it was spread over, how many closed, and
            // the remaining debt.
            StatusText.Text = result is null
                ? $"{_selectedCustomerName} için ₺{dialog.Amount:N2} tahsil edildi."
                : $"{_selectedCustomerName} için ₺{result.AppliedAmount:N2} tahsil edildi · " +
                  $"{result.Allocations?.Count ?? 0} borca dağıtıldı · {result.SettledCount} borç kapandı · " +
                  $"kalan {Money(result.RemainingDebt)}";
        }
        catch (Exception ex)
        {
            // Network errors, timeouts and rejected requests all end as one status line, and the
            // lists keep their current contents.
            StatusText.Text = LocalApiFailureText.For(ex);
        }
        finally
        {
            // Runs on every path, including after the early clear above, so the flag never stays
            // set and the buttons come back.
            _busy = false;
            RefreshCollectButton();
        }
    }

    private async void OnAddReceivableForCustomer(object sender, RoutedEventArgs e)
    {
        // Passes the followed customer as the preset for the add dialog.
        if (_selectedCustomerId is not { } customerId) return;
        await AddReceivableAsync(customerId, _selectedCustomerName);
    }

    private async void OnClearCustomerReceivables(object sender, RoutedEventArgs e)
    {
        if (_busy || _selectedCustomerId is not { } customerId) return;
        // The confirmation names the customer and its open debt; any answer but Yes leaves
        // everything unchanged.
        if (MessageBox.Show($"'{_selectedCustomerName}' müşterisine ait tüm açık borç kayıtları (₺{_selectedOpenDebt:N2}) kalıcı olarak silinecek / temizlenecektir.\n\nBu işlem eski test müşterilerini ve silinmiş müşteri hesaplarını alacak listesinden temizler.\n\nOnaylıyor musunuz?",
                "Müşteri Borçlarını Sil / Temizle", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        _busy = true;
        RefreshCollectButton();
        StatusText.Text = "Borç kayıtları siliniyor…";
        try
        {
            var response = await _http.PostAsJsonAsync($"/api/local/receivables/customers/{customerId}/clear", new { Reason = "Test/silinmiş müşteri borç temizliği" });
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadFromJsonAsync<ApiError>(Json);
                throw new InvalidOperationException(error?.Error ?? $"Borçlar silinemedi ({(int)response.StatusCode}).");
            }
            // Zeroed before the reload so the customer collect button stays disabled even if the
            // customer no longer appears in the refreshed list.
            _selectedOpenDebt = 0;
            _busy = false;
            await LoadAsync();
            StatusText.Text = $"{_selectedCustomerName} müşterisinin tüm borçları başarıyla silindi ve temizlendi.";
        }
        catch (Exception ex)
        {
            StatusText.Text = LocalApiFailureText.For(ex);
        }
        finally
        {
            _busy = false;
            RefreshCollectButton();
        }
    }

    private async void OnCollect(object sender, RoutedEventArgs e)
    {
        // Acts on the selected account row, not the followed customer. The context-menu entry
        // reaches here too, so the row and busy checks are repeated.
        if (_busy || ReceivableList.SelectedItem is not ReceivableRowVm row) return;
        if (!Permissions.Can("session.close"))
        {
            StatusText.Text = "Alacak tahsilatı için hesap kapatma yetkisi gerekli.";
            return;
        }

        var dialog = new ReceivableCollectDialog(row) { Owner = this };
        if (dialog.ShowDialog() != true) return;

        _busy = true;
        RefreshCollectButton();
        StatusText.Text = "Tahsilat kaydediliyor…";
        try
        {
            // Manual receivables are addressed by receivable id and others by session id. A manual
            // row with id 42 posts to manual/42/collect; a session row with id 7 posts to
            // 7/collect.
            var route = row.IsManual
                ? $"/api/local/receivables/manual/{row.ReceivableId}/collect"
                : $"/api/local/receivables/{row.SessionId}/collect";
            var response = await _http.PostAsJsonAsync(route, new
            {
                Amount = dialog.Amount,
                PaymentMethod = dialog.PaymentMethod,
                PaymentNote = dialog.PaymentNote,
                IdempotencyKey = $"receivable-{Guid.NewGuid():N}",
            });
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadFromJsonAsync<ApiError>(Json);
                throw new InvalidOperationException(error?.Error
                    ?? $"Tahsilat reddedildi ({(int)response.StatusCode}).");
            }

            _busy = false;
            await LoadAsync();
            // Reports the amount typed in the dialog, since this route's response body is not
            // read.
            StatusText.Text = $"{row.CustomerName} için ₺{dialog.Amount:N2} tahsil edildi.";
        }
        catch (Exception ex)
        {
            StatusText.Text = LocalApiFailureText.For(ex);
        }
        finally
        {
            _busy = false;
            RefreshCollectButton();
        }
    }

    private async void OnDeleteReceivable(object sender, RoutedEventArgs e)
    {
        if (_busy || ReceivableList.SelectedItem is not ReceivableRowVm row) return;

        // The confirmation shows the row's already formatted remainder.
        if (MessageBox.Show($"'{row.CustomerName}' için kayıtlı {row.RemainingText} tutarındaki alacak kaydı kalıcı olarak silinecektir.\n\nOnaylıyor musunuz?",
                "Borcu Sil / Terkin Et", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        _busy = true;
        RefreshCollectButton();
        StatusText.Text = "Alacak kaydı siliniyor…";
        try
        {
            // Manual receivables go to the delete route by id and session receivables to the
            // session waive route; both send the same fixed reason.
            var route = row.IsManual
                ? $"/api/local/receivables/manual/{row.ReceivableId}/delete"
                : $"/api/local/receivables/sessions/{row.SessionId}/waive";
            var response = await _http.PostAsJsonAsync(route, new { Reason = "Kullanıcı talebiyle borç silindi" });
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadFromJsonAsync<ApiError>(Json);
                throw new InvalidOperationException(error?.Error ?? $"Alacak silinemedi ({(int)response.StatusCode}).");
            }
            _busy = false;
            await LoadAsync();
            StatusText.Text = row.CustomerName + " alacak kaydı başarıyla silindi.";
        }
        catch (Exception ex)
        {
            StatusText.Text = LocalApiFailureText.For(ex);
        }
        finally
        {
            _busy = false;
            RefreshCollectButton();
        }
    }

    /// <summary>
    /// These context-menu handlers forward to the button handlers, so menu and button share the
    /// same guards and flow.
    /// </summary>
    private void OnCollectFromCustomerContext(object sender, RoutedEventArgs e) => OnCollectFromCustomer(sender, e);

    private void OnAddReceivableForCustomerContext(object sender, RoutedEventArgs e) => OnAddReceivableForCustomer(sender, e);

    private void OnClearCustomerReceivablesContext(object sender, RoutedEventArgs e) => OnClearCustomerReceivables(sender, e);

    private void OnCollectContext(object sender, RoutedEventArgs e) => OnCollect(sender, e);

    private void OnDeleteReceivableContext(object sender, RoutedEventArgs e) => OnDeleteReceivable(sender, e);

    private async void OnForceDeleteCustomerContext(object sender, RoutedEventArgs e)
    {
        if (_busy || _selectedCustomerId is not { } customerId) return;

        if (MessageBox.Show($"'{_selectedCustomerName}' müşterisi ve sisteme kayıtlı TÜM açık borçları kalıcı olarak silinecektir.\n\n" +
                            $"Bu işlem deneme ve eski test kayıtlarını tamamen temizler.\n\nDevam etmek istiyor musunuz?",
                "Müşteriyi ve Borçlarını Sil (Test Kaydı Temizle)", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // The approval policy is fetched before _busy is set. PinDialog resolves the
        // ForceUndoPayment approval from that policy and the station's permissions; when it does
        // not allow proceeding, nothing is sent.
        var policy = await ApprovalPolicyClient.LoadAsync(_http);
        var approval = PinDialog.ResolveApproverPin(this, policy, Permissions, ApprovalAction.ForceUndoPayment,
            $"{_selectedCustomerName} silinecek — yönetici PIN'i");
        if (!approval.Proceed) return;

        _busy = true;
        RefreshCollectButton();
        StatusText.Text = "Müşteri ve borç kayıtları siliniyor…";
        try
        {
            // HttpClient has no helper that sends a JSON body with DELETE, so the request is built
            // by hand. The body carries the PIN, a fixed reason and Force set to true.
            using var request = new HttpRequestMessage(HttpMethod.Delete, $"/api/local/customers/{customerId}");
            request.Content = JsonContent.Create(
                new { ManagerPin = approval.ManagerPin, Reason = "Alacak listesinden zorla silindi", Force = true }, options: Json);
            using var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadFromJsonAsync<ApiError>(Json);
                throw new InvalidOperationException(error?.Error ?? $"Müşteri silinemedi ({(int)response.StatusCode}).");
            }
            // Dropping the followed id stops LoadAsync from re-selecting the deleted customer or
            // reloading its ledger; the name is kept for the status message below.
            _selectedCustomerId = null;
            _selectedOpenDebt = 0;
            _busy = false;
            await LoadAsync();
            StatusText.Text = $"{_selectedCustomerName} müşterisi ve tüm kayıtları başarıyla silindi.";
        }
        catch (Exception ex)
        {
            StatusText.Text = LocalApiFailureText.For(ex);
        }
        finally
        {
            _busy = false;
            RefreshCollectButton();
        }
    }

    private async void OnForceDeleteCustomerFromReceivableContext(object sender, RoutedEventArgs e)
    {
        // Deletes the customer of the selected row rather than the followed customer, so the
        // followed id is left as is. If the two are the same, LoadAsync finds the customer gone
        // and shows it as settled.
        if (_busy || ReceivableList.SelectedItem is not ReceivableRowVm row) return;

        if (MessageBox.Show($"'{row.CustomerName}' müşterisi ve sisteme kayıtlı TÜM açık borçları kalıcı olarak silinecektir.\n\n" +
                            $"Bu işlem deneme ve eski test kayıtlarını tamamen temizler.\n\nDevam etmek istiyor musunuz?",
                "Müşteriyi ve Borçlarını Sil (Test Kaydı Temizle)", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        var policy = await ApprovalPolicyClient.LoadAsync(_http);
        var approval = PinDialog.ResolveApproverPin(this, policy, Permissions, ApprovalAction.ForceUndoPayment,
            $"{row.CustomerName} silinecek — yönetici PIN'i");
        if (!approval.Proceed) return;

        _busy = true;
        RefreshCollectButton();
        StatusText.Text = "Müşteri ve borç kayıtları siliniyor…";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Delete, $"/api/local/customers/{row.CustomerId}");
            request.Content = JsonContent.Create(
                new { ManagerPin = approval.ManagerPin, Reason = "Alacak listesinden zorla silindi", Force = true }, options: Json);
            using var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadFromJsonAsync<ApiError>(Json);
                throw new InvalidOperationException(error?.Error ?? $"Müşteri silinemedi ({(int)response.StatusCode}).");
            }
            _busy = false;
            await LoadAsync();
            StatusText.Text = row.CustomerName + " müşterisi ve tüm kayıtları başarıyla silindi.";
        }
        catch (Exception ex)
        {
            StatusText.Text = LocalApiFailureText.For(ex);
        }
        finally
        {
            _busy = false;
            RefreshCollectButton();
        }
    }

    private async void OnAddReceivable(object sender, RoutedEventArgs e) => await AddReceivableAsync();

    /// <summary>
    /// Opens the add dialog, optionally preset to a customer. The first argument is true when the
    /// station lacks wallet.adjust, and the dialog's ManagerPin is sent with the request.
    /// </summary>
    private async Task AddReceivableAsync(long? presetCustomerId = null, string? presetCustomerName = null)
    {
        if (_busy) return;
        var dialog = new ReceivableAddDialog(!Permissions.Can("wallet.adjust"), presetCustomerId, presetCustomerName) { Owner = this, StationToken = StationToken };
        if (dialog.ShowDialog() != true) return;

        _busy = true;
        RefreshCollectButton();
        StatusText.Text = "Alacak kaydediliyor…";
        try
        {
            var response = await _http.PostAsJsonAsync("/api/local/receivables", new
            {
                CustomerId = dialog.CustomerId,
                Amount = dialog.Amount,
                Note = dialog.Note,
                ManagerPin = dialog.ManagerPin,
            });
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadFromJsonAsync<ApiError>(Json);
                throw new InvalidOperationException(error?.Error
                    ?? $"Alacak kaydedilemedi ({(int)response.StatusCode}).");
            }

            // The new receivable's customer becomes the followed one, so the reload selects it in
            // the customer list.
            _selectedCustomerId = dialog.CustomerId;
            _selectedCustomerName = dialog.CustomerName;
            _busy = false;
            await LoadAsync();
            StatusText.Text = $"{dialog.CustomerName} adına ₺{dialog.Amount:N2} alacak kaydedildi.";
        }
        catch (Exception ex)
        {
            StatusText.Text = LocalApiFailureText.For(ex);
        }
        finally
        {
            _busy = false;
            RefreshCollectButton();
        }
    }

    private async Task LoadAsync()
    {
        // Returns silently while another request runs, so a reload asked for during an action is
        // dropped; this is why action handlers clear _busy before calling here.
        if (_busy)
            return;
        _busy = true;
        RefreshCollectButton();
        try
        {
            var search = SearchBox.Text?.Trim();
            // The by-customer URL already has a query string, so the search term is joined with &,
            // while the account list starts its own with ?. For search text abc def the calls
            // become receivables?q=abc%20def and by-customer?includeSettled=false&q=abc%20def.
            var queryPart = string.IsNullOrWhiteSpace(search) ? string.Empty : "&q=" + Uri.EscapeDataString(search);
            var includeSettled = IncludeSettledCheck.IsChecked == true;

            // Account rows are fetched and shown before the customer request; if that second
            // request fails, the catch block empties both lists.
            var accounts = await _http.GetFromJsonAsync<List<ReceivableRowVm>>(
                "/api/local/receivables" + (string.IsNullOrWhiteSpace(search) ? string.Empty : "?q=" + Uri.EscapeDataString(search)), Json)
                ?? [];
            ReceivableList.ItemsSource = accounts;
            EmptyPane.Visibility = accounts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            var byCustomer = await _http.GetFromJsonAsync<List<ReceivableCustomerVm>>(
                "/api/local/receivables/by-customer?includeSettled=" + (includeSettled ? "true" : "false") + queryPart, Json)
                ?? [];
            // Captured before the list's items are replaced, so the customer to follow is still
            // known once the new list is bound.
            var followedId = _selectedCustomerId;
            CustomerList.ItemsSource = byCustomer;
            CustomerEmptyPane.Visibility = byCustomer.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            CustomerEmptyText.Text = includeSettled ? "Cari hareketi olan müşteri yok" : "Borcu olan müşteri yok";

            // The total covers every row of the customer list, including settled customers when
            // they are shown.
            var totalDebt = byCustomer.Sum(row => row.OpenDebt);
            CustomerTotalText.Text = Money(totalDebt);
            SummaryText.Text = byCustomer.Count == 0
                ? "Kapalı müşteri hesaplarında tahsil edilecek bakiye yok."
                : $"{byCustomer.Count} müşteri · {accounts.Count} hesap · Toplam {Money(totalDebt)} alacak";

            // Re-selects the followed customer by id because the refreshed list holds new objects.
            // If it is missing, the header shows it as settled with a dash for the phone, and its
            // ledger is still loaded so the history stays visible.
            if (followedId is { } wanted
                && byCustomer.FirstOrDefault(row => row.CustomerId == wanted) is { } stillThere)
                CustomerList.SelectedItem = stillThere;
            else if (followedId is { } gone)
            {
                _selectedOpenDebt = 0;
                ShowLedgerHeader(_selectedCustomerName, "—", 0, true);
                await LoadLedgerAsync(gone);
            }
            // The final status depends on session.close; callers that report an outcome overwrite
            // it after this returns.
            StatusText.Text = Permissions.Can("session.close")
                ? "Tahsil etmek için bir müşteri ya da hesap seçin."
                : "Liste salt okunur: tahsilat için hesap kapatma yetkisi gerekli.";
        }
        catch (Exception ex)
        {
            // On failure both lists are emptied rather than left showing stale rows, and both
            // empty panes are shown.
            ReceivableList.ItemsSource = Array.Empty<ReceivableRowVm>();
            CustomerList.ItemsSource = Array.Empty<ReceivableCustomerVm>();
            EmptyPane.Visibility = Visibility.Visible;
            CustomerEmptyPane.Visibility = Visibility.Visible;
            SummaryText.Text = "Alacak listesi alınamadı.";
            StatusText.Text = LocalApiFailureText.For(ex);
        }
        finally
        {
            _busy = false;
            RefreshCollectButton();
        }
    }

    private async Task LoadLedgerAsync(long customerId)
    {
        try
        {
            // Reads a raw JSON element and picks out entries and openDebt by name. These lookups
            // are case-sensitive, so the server's camelCase names must match exactly.
            var doc = await _http.GetFromJsonAsync<JsonElement>($"/api/local/customers/{customerId}/ledger", Json);
            // A missing entries property gives an empty ledger; a missing or non-numeric openDebt
            // shows as zero.
            var entries = doc.TryGetProperty("entries", out var entriesEl)
                ? JsonSerializer.Deserialize<List<AccountLedgerVm>>(entriesEl, Json) ?? []
                : [];
            LedgerItems.ItemsSource = entries;
            LedgerEmptyText.Text = "Cari hareket yok.";
            LedgerEmptyText.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            LedgerTotalText.Text = Money(
                doc.TryGetProperty("openDebt", out var openDebtEl) && openDebtEl.TryGetDecimal(out var openDebt)
                    ? openDebt
                    : 0m);
        }
        catch (Exception ex)
        {
            // Runs outside the _busy guard, so a failure here only replaces the ledger pane with
            // the error text and a dash total.
            LedgerItems.ItemsSource = null;
            LedgerEmptyText.Text = "Cari defter okunamadı: " + LocalApiFailureText.For(ex);
            LedgerEmptyText.Visibility = Visibility.Visible;
            LedgerTotalText.Text = "—";
        }
    }

    /// <summary>
    /// The collect, delete and customer buttons are enabled only while no request runs and there
    /// is something to act on: a selected row (with an open remainder to collect), or a selected
    /// customer (with open debt to collect).
    /// </summary>
    private void RefreshCollectButton()
    {
        // Handlers wired in XAML can fire while InitializeComponent is still running, before the
        // named buttons are assigned.
        if (CollectButton is null) return;
        var row = ReceivableList.SelectedItem as ReceivableRowVm;
        // Needs a selected row whose RemainingAmount is above zero; a fully paid row can still be
        // deleted but not collected.
        CollectButton.IsEnabled = !_busy && row is { RemainingAmount: > 0 };
        DeleteReceivableButton.IsEnabled = !_busy && row != null;
        CustomerCollectButton.IsEnabled = !_busy && _selectedCustomerId != null && _selectedOpenDebt > 0;
        CustomerAddButton.IsEnabled = !_busy && _selectedCustomerId != null;
        CustomerClearButton.IsEnabled = !_busy && _selectedCustomerId != null;
    }

    /// <summary>
    /// Shape of a failed response body; only its error text is used.
    /// </summary>
    private sealed record ApiError(string Error);
    /// <summary>
    /// Outcome of a customer-level collection. Allocation entries stay raw JSON and are only
    /// counted.
    /// </summary>
    private sealed record CollectionResult(
        decimal AppliedAmount,
        int SettledCount,
        decimal RemainingDebt,
        List<JsonElement> Allocations);
}
