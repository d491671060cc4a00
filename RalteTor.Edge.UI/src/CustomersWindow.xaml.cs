/*
 * Runs a customer and loyalty window against a local HTTP API: it lists and searches customers,
 * shows one customer's detail with sessions, wallet movements, points history and receivables, and
 * handles create/edit, delete, wallet top-up and manual points adjustment. Typing restarts a 250
 * ms debounce timer whose tick reloads the list. Picking a row sets `_selected` and runs four
 * loaders in sequence, and each loader drops its response if the selection changed while it
 * waited. The mutating actions share the `_busy` guard and one `HttpClient`, whose auth header is
 * set on `Loaded` before the first request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using RalteTor.Edge.Shared;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace RalteTor.Edge.UI;

/// <summary>
/// Müşteri & Loyalty paneli — yerel Edge API (`/api/local/customers*`) üzerinden müşteri
/// kataloğu, oturum geçmişi, puan bakiyesi, cari defter ve cüzdan bakiye defteri.
///
/// Bakiye yükleme (<c>topup</c>), müşteri silme (<c>delete</c>) ve puan düzeltme
/// (<c>points</c>) yönetici onay PIN'i ister — [`PinDialog`] üzerinden
/// <see cref="StationPermissions"/> matrisine göre onaylanır. Manuel puan ayarlama
/// bakiyeden bağımsız bir endpoint (`/api/local/customers/{id}/points`)'tir ve onun
/// için <c>PointsAdjust</c> aksiyonu kullanılır. Her düzeltme, form açıldığında
/// üretilen bir dedup anahtarıyla atılır; form açıkken tekrar denenirse aynı anahtar gider.
/// </summary>
public partial class CustomersWindow
{
    /// <summary>
    /// Copied into the X-Edge-Auth default header when the window loads; a null or whitespace token
    /// sends no header.
    /// </summary>
    public string? StationToken { get; init; }
    /// <summary>
    /// Passed to the PIN approval calls for delete, top-up and points adjustment.
    /// </summary>
    public StationPermissions Permissions { get; init; } = StationPermissions.Legacy();

    /// <summary>
    /// Base address for every relative `/api/local/...` path used in this window.
    /// </summary>
    private const string LocalApi = "http://127.0.0.1:9477";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads, so server fields like
    /// `pointValue` bind to PascalCase view-model properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// A single client for the window's lifetime, also handed to the signups dialog and the
    /// approval-policy loader. A request over 8 seconds throws, and each handler's catch turns that
    /// into its error text.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(LocalApi),
        Timeout = TimeSpan.FromSeconds(8),
    };
    /// <summary>
    /// Restarted on each keystroke, so the list reloads only after typing pauses.
    /// </summary>
    private readonly DispatcherTimer _searchDebounce;
    /// <summary>
    /// Money value of one loyalty point. It stays 0.01 until the program endpoint returns a
    /// positive value, and it returns to 0.01 if that call fails.
    /// </summary>
    private decimal _pointValue = 0.01m;
    /// <summary>
    /// The customer whose detail page is open. Async loaders compare its Id with the one they were
    /// started for and drop results for any other customer.
    /// </summary>
    private CustomerRowVm? _selected;
    /// <summary>
    /// Null means the form creates with POST; a value means Save sends a PUT for that id.
    /// </summary>
    private long? _editingCustomerId;
    // A fresh dedup key is generated each time the points-adjust or top-up form opens;
    // retries while the form stays open reuse it.
    private string? _pointsAdjustIdempotencyKey;
    private string? _topUpIdempotencyKey;
    /// <summary>
    /// One flag shared by save, delete, top-up and points adjust, so while one request is in flight
    /// the others return at once.
    /// </summary>
    private bool _busy;

    public CustomersWindow()
    {
        InitializeComponent();
        _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // The timer stops before the await so it cannot tick again during a slow load. Each tick
        // reads the search text as it is at that moment.
        _searchDebounce.Tick += async (_, _) =>
        {
            _searchDebounce.Stop();
            await LoadCustomersAsync();
        };
        // Loading waits for `Loaded` so the XAML controls exist and the auth header is set before
        // the first call.
        Loaded += OnWindowLoaded;
    }

    /// <summary>
    /// Culture-formatted with two decimals plus the lira sign, e.g. 1234.5 gives "1.234,50 ₺" under
    /// tr-TR and "1,234.50 ₺" under en-US.
    /// </summary>
    internal static string Money(decimal value) =>
        value.ToString("N2", CultureInfo.CurrentCulture) + " ₺";

    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(StationToken))
        {
            // Remove before Add so the header is not added twice if `Loaded` runs again.
            _http.DefaultRequestHeaders.Remove("X-Edge-Auth");
            _http.DefaultRequestHeaders.Add("X-Edge-Auth", StationToken);
        }
        SearchBox.Focus();
        // Awaited before the customer list so the first points summary uses the server's point
        // value.
        await LoadLoyaltyProgramAsync();
        await LoadCustomersAsync();
    }

    private async Task LoadLoyaltyProgramAsync()
    {
        try
        {
            var body = await _http.GetFromJsonAsync<JsonElement>("/api/local/loyalty/program", Json);
            // Only a positive decimal is accepted. A missing field, a non-number, zero or a
            // negative value keeps the current rate.
            if (body.ValueKind == JsonValueKind.Object &&
                body.TryGetProperty("pointValue", out var v) && v.TryGetDecimal(out var d) && d > 0m)
            {
                _pointValue = d;
            }
        }
        catch
        {
            // Any failure (network, timeout, non-JSON body) falls back to the default rate.
            _pointValue = 0.01m;
        }
    }

    private void OnSearchChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Stop then Start resets the interval, so typing several characters quickly gives one load
        // 250 ms after the last keystroke.
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    private async Task LoadCustomersAsync()
    {
        var query = SearchBox.Text?.Trim() ?? "";
        // An empty query lists everyone; otherwise the text is escaped, e.g. "Ali Veli" becomes
        // `?q=Ali%20Veli`.
        var url = "/api/local/customers" + (query.Length == 0 ? "" : "?q=" + Uri.EscapeDataString(query));
        try
        {
            // A JSON null body is treated as an empty list.
            var rows = await _http.GetFromJsonAsync<List<CustomerRowVm>>(url, Json) ?? new List<CustomerRowVm>();
            // The selected id is read before rebinding. Replacing ItemsSource clears the list
            // selection, which `OnCustomerSelected` ignores, so `_selected` survives the rebind.
            var selectedId = _selected?.Id;
            CustomerList.ItemsSource = rows;
            CountText.Text = query.Length == 0 ? $"{rows.Count} müşteri" : $"{rows.Count} sonuç · \"{query}\"";
            EmptyText.Text = rows.Count == 0
                ? (query.Length == 0
                    ? "Henüz müşteri yok. \"Yeni Müşteri\" ile ekleyin."
                    : "Eşleşen müşteri bulunamadı.")
                : "";
            // Preserve the open detail page across a search refresh.
            var keep = selectedId is { } id ? rows.FirstOrDefault(r => r.Id == id) : null;
            if (keep is not null)
            {
                // Selecting the new row object raises SelectionChanged and reloads the detail
                // page. This is how balances and points refresh after a top-up or adjustment.
                CustomerList.SelectedItem = keep;
            }
            else if (_selected is not null)
            {
                // The open customer is no longer in the results (filtered out or deleted), so the
                // page returns to the empty pane.
                _selected = null;
                ShowPane(EmptyPane);
            }
        }
        catch (Exception ex)
        {
            // On failure the previous rows and count stay bound; only the empty-state text carries
            // the error.
            EmptyText.Text = "Müşteri listesi alınamadı: " + ex.Message;
        }
    }

    private async void OnCustomerSelected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Null during ItemsSource rebinds; returning early keeps `_selected` and the open page.
        if (CustomerList.SelectedItem is not CustomerRowVm row)
        {
            return;
        }
        _selected = row;
        ShowPane(DetailPane);
        DetailName.Text = row.Name;
        // Only non-blank parts are joined, e.g. a customer with just a phone and a birth date
        // shows "phone · 01.02.1990".
        DetailSub.Text = string.Join(" · ", new[]
        {
            string.IsNullOrWhiteSpace(row.Phone) ? null : row.Phone,
            string.IsNullOrWhiteSpace(row.Email) ? null : row.Email,
            row.BirthDate is { } b ? b.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.CurrentCulture) : null,
            string.IsNullOrWhiteSpace(row.Notes) ? null : row.Notes,
        }.Where(part => part is not null));
        DetailPendingBanner.Visibility = row.PendingCloud ? Visibility.Visible : Visibility.Collapsed;
        TileBalance.Text = Money(row.Balance);
        TilePoints.Text = row.LoyaltyPoints.ToString(CultureInfo.CurrentCulture);
        TileVisits.Text = row.VisitCount.ToString(CultureInfo.CurrentCulture);

        // Points shown with their money value, e.g. 1234 points × 0.01 = 12.34. AwayFromZero
        // rounds a .005 remainder up.
        var pointsValue = Math.Round(row.LoyaltyPoints * _pointValue, 2, MidpointRounding.AwayFromZero);
        PointsSummaryText.Text = $"{row.LoyaltyPoints} puan ({Money(pointsValue)})";

        // The loaders run one after another. If the user picks another customer midway, the rest
        // still send their requests for the old id but discard the results.
        await LoadSessionsAsync(row.Id);
        await LoadLedgerAsync(row.Id);
        await LoadPointsHistoryAsync(row.Id);
        await LoadAccountAsync(row.Id);
    }

    private async Task LoadAccountAsync(long customerId)
    {
        // 1) The open-debt trio (openDebt / collectedTotal / balance) for the
        //    same `customerId` the page is showing.
        try
        {
            var summary = await _http.GetFromJsonAsync<JsonElement>(
                $"/api/local/customers/{customerId}/receivables", Json);
            // Stale check after the await: a response for a customer no longer shown must not
            // overwrite the current page.
            if (_selected?.Id != customerId) return;
            // Missing or non-numeric fields show as 0,00 rather than failing.
            AccountDebtText.Text = Money(Decimal(summary, "openDebt"));
            AccountCollectedText.Text = Money(Decimal(summary, "collectedTotal"));
            AccountBalanceText.Text = Money(Decimal(summary, "balance"));
        }
        catch (Exception)
        {
            // An error for a customer that is no longer shown is ignored, so it cannot blank the
            // newer page.
            if (_selected?.Id != customerId) return;
            AccountDebtText.Text = "—";
            AccountCollectedText.Text = "—";
            AccountBalanceText.Text = "—";
        }

        // 2) The cari defter entries + the running total.
        //    Healthy-empty and error are distinct states.
        try
        {
            var ledger = await _http.GetFromJsonAsync<JsonElement>(
                $"/api/local/customers/{customerId}/ledger", Json);
            if (_selected?.Id != customerId) return;
            List<AccountLedgerVm> rows;
            // A response without `entries` is shown as an empty ledger, not as an error.
            if (ledger.TryGetProperty("entries", out var entries))
            {
                rows = JsonSerializer.Deserialize<List<AccountLedgerVm>>(entries, Json) ?? new();
            }
            else
            {
                rows = new List<AccountLedgerVm>();
            }
            AccountLedgerItems.ItemsSource = rows;
            AccountLedgerEmpty.Text = "Cari hareket yok.";
            AccountLedgerEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The ledger total comes from this response's own `openDebt`, separate from the
            // receivables summary above.
            AccountLedgerTotalText.Text = Money(Decimal(ledger, "openDebt"));
        }
        catch (Exception)
        {
            if (_selected?.Id != customerId) return;
            AccountLedgerItems.ItemsSource = null;
            AccountLedgerEmpty.Text = "Cari defter okunamadı.";
            AccountLedgerEmpty.Visibility = Visibility.Visible;
            AccountLedgerTotalText.Text = "—";
        }
    }

    /// <summary>
    /// A missing property or a non-numeric value yields 0. A non-object body throws, and the
    /// callers' catch blocks turn that into their error state.
    /// </summary>
    private static decimal Decimal(JsonElement body, string property) =>
        body.TryGetProperty(property, out var v) && v.TryGetDecimal(out var d) ? d : 0m;

    private async Task LoadSessionsAsync(long customerId)
    {
        try
        {
            var rows = await _http.GetFromJsonAsync<List<CustomerSessionVm>>(
                $"/api/local/customers/{customerId}/sessions", Json) ?? new List<CustomerSessionVm>();
            if (_selected?.Id != customerId) return;
            SessionItems.ItemsSource = rows;
            SessionsEmpty.Text = "Oturum yok.";
            SessionsEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception)
        {
            if (_selected?.Id != customerId) return;
            // Clearing ItemsSource removes the rows from the last loaded customer so the error
            // text does not sit beside stale data.
            SessionItems.ItemsSource = null;
            SessionsEmpty.Text = "Oturum geçmişi okunamadı.";
            SessionsEmpty.Visibility = Visibility.Visible;
        }
    }

    private async Task LoadLedgerAsync(long customerId)
    {
        try
        {
            // The wallet movement list arrives inside the balance response under `movements`.
            var balance = await _http.GetFromJsonAsync<JsonElement>(
                $"/api/local/customers/{customerId}/balance", Json);
            if (_selected?.Id != customerId) return;
            List<LedgerRowVm> rows;
            if (balance.TryGetProperty("movements", out var movements))
            {
                // Missing `movements` gives an empty list, shown as "no balance movements".
                rows = JsonSerializer.Deserialize<List<LedgerRowVm>>(movements, Json) ?? new();
            }
            else
            {
                rows = new List<LedgerRowVm>();
            }
            LedgerItems.ItemsSource = rows;
            LedgerEmpty.Text = "Bakiye hareketi yok.";
            LedgerEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception)
        {
            if (_selected?.Id != customerId) return;
            LedgerItems.ItemsSource = null;
            LedgerEmpty.Text = "Bakiye geçmişi okunamadı.";
            LedgerEmpty.Visibility = Visibility.Visible;
        }
    }

    private async Task LoadPointsHistoryAsync(long customerId)
    {
        try
        {
            var body = await _http.GetFromJsonAsync<PointsHistoryResponse>(
                $"/api/local/customers/{customerId}/points/history", Json);
            if (_selected?.Id != customerId) return;
            // Maps server fields to display rows: reason becomes Type, pointsAfter becomes
            // BalanceAfter, and a null monetary value becomes 0.
            var rows = (body?.Movements ?? new List<PointsHistoryMovement>())
                .Select(m => new PointsHistoryRowVm
                {
                    Type = m.Reason,
                    Delta = m.Delta,
                    BalanceAfter = m.PointsAfter,
                    MonetaryValue = m.MonetaryValue ?? 0m,
                    CreatedAt = m.CreatedAt,
                })
                .ToList();
            PointsHistoryItems.ItemsSource = rows;
            PointsHistoryEmpty.Text = "Puan hareketi yok.";
            PointsHistoryEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception)
        {
            if (_selected?.Id != customerId) return;
            PointsHistoryItems.ItemsSource = null;
            PointsHistoryEmpty.Text = "Puan geçmişi okunamadı.";
            PointsHistoryEmpty.Visibility = Visibility.Visible;
        }
    }

    // --- New / edit customer -------------------------------------------------

    private void OnNewCustomer(object sender, RoutedEventArgs e)
    {
        // Null puts the form in create mode.
        ShowCustomerForm(null);
    }

    /// <summary>Sign-ups waiting for approval; an approved one joins the list, so it is reloaded after a decision.</summary>
    private async void OnOpenSignups(object sender, RoutedEventArgs e)
    {
        // The dialog reuses this window's client and so its auth header. It is modal, and
        // `Changed` is read only after it closes.
        var signups = new CustomerSignupsWindow(this, _http);
        signups.ShowDialog();
        if (signups.Changed) await LoadCustomersAsync();
    }

    private void OnCancelCreate(object sender, RoutedEventArgs e)
    {
        // Leaves edit mode and returns to the detail page if a customer is still selected,
        // otherwise to the empty pane.
        _editingCustomerId = null;
        ShowPane(_selected is null ? EmptyPane : DetailPane);
    }

    private void OnEditCustomer(object sender, RoutedEventArgs e)
    {
        if (_selected is not { } customer)
        {
            return;
        }
        ShowCustomerForm(customer);
    }

    private async void OnDeleteCustomer(object sender, RoutedEventArgs e)
    {
        // `_busy` stops a second delete from starting while one is in flight.
        if (_selected is not { } customer || _busy)
        {
            return;
        }
        var confirm = MessageBox.Show(
            $"{customer.Name} silinsin mi?\n\nMüşteri listeden kaldırılır ve buluta silme bildirilir. Geçmiş oturum ve ödeme kayıtları korunur.\n\nBakiyesi, açık oturumu ya da ödenmemiş veresiyesi olan müşteri silinemez.",
            "Müşteriyi sil",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        // The approval policy is fetched fresh for each delete before the PIN prompt.
        var policy = await ApprovalPolicyClient.LoadAsync(_http);
        var approval = PinDialog.ResolveApproverPin(this, policy, Permissions,
            ApprovalAction.CustomerDelete, $"{customer.Name} silinecek — yönetici PIN'i");
        if (!approval.Proceed)
        {
            return;
        }

        _busy = true;
        DeleteBtn.IsEnabled = false;
        try
        {
            // DELETE with a JSON body; the first attempt sends no reason and no force flag.
            using var request = new HttpRequestMessage(HttpMethod.Delete, $"/api/local/customers/{customer.Id}")
            {
                Content = JsonContent.Create(new { managerPin = approval.ManagerPin, reason = (string?)null }, options: Json),
            };
            using var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                var message = await ReadErrorAsync(response);
                // Only errors whose text mentions veresiye, bakiye or senkron offer the forced
                // delete; any other error goes straight to the warning below.
                if (message.Contains("veresiye") || message.Contains("bakiye") || message.Contains("senkron"))
                {
                    var force = MessageBox.Show(
                        $"{message}\n\nMüşteriyi test/eski kayıt olarak borçları ve bakiyesiyle birlikte ZORLA silmek (borçları terkin edip temizlemek) istiyor musunuz?",
                        "Borçlu/Bakiyeli Müşteriyi Sil",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);
                    
                    if (force == MessageBoxResult.Yes)
                    {
                        // The forced request reuses the PIN already approved, without a second
                        // prompt, and adds `force = true` and a fixed reason.
                        using var forceReq = new HttpRequestMessage(HttpMethod.Delete, $"/api/local/customers/{customer.Id}")
                        {
                            Content = JsonContent.Create(new { managerPin = approval.ManagerPin, reason = "Kullanıcı talebiyle zorla silindi", force = true }, options: Json),
                        };
                        using var forceResp = await _http.SendAsync(forceReq);
                        if (forceResp.IsSuccessStatusCode)
                        {
                            _selected = null;
                            await LoadCustomersAsync();
                            ShowPane(EmptyPane);
                            EmptyText.Text = customer.Name + " ve tüm borç kayıtları silindi.";
                            return;
                        }
                        else
                        {
                            // A failed forced delete replaces the message shown in the warning.
                            message = await ReadErrorAsync(forceResp);
                        }
                    }
                }

                MessageBox.Show(message, "Müşteri silinemedi", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Selection is cleared before the reload so no deleted row is kept. The empty text is
            // set after the reload because `LoadCustomersAsync` rewrites `EmptyText`.
            _selected = null;
            await LoadCustomersAsync();
            ShowPane(EmptyPane);
            EmptyText.Text = customer.Name + " silindi.";
        }
        catch (Exception ex)
        {
            MessageBox.Show("Müşteri silinemedi: " + ex.Message, "Müşteri silinemedi", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Runs on every exit path, including early returns and exceptions, so the button and
            // guard are always released.
            _busy = false;
            DeleteBtn.IsEnabled = true;
        }
    }

    private void ShowCustomerForm(CustomerRowVm? customer)
    {
        // The form mode follows from whether a customer was passed in.
        _editingCustomerId = customer?.Id;
        FormTitle.Text = customer is null ? "Yeni Müşteri" : "Müşteriyi Düzenle";
        CreateBtn.Content = customer is null ? "Kaydet" : "Güncelle";
        NewName.Text = customer?.Name ?? string.Empty;
        NewPhone.Text = customer?.Phone ?? string.Empty;
        NewEmail.Text = customer?.Email ?? string.Empty;
        // The stored offset birth date is shown as a local calendar date in the picker.
        NewBirthDate.SelectedDate = customer?.BirthDate is { } birth ? birth.LocalDateTime.Date : null;
        NewNotes.Text = customer?.Notes ?? string.Empty;
        CreateErr.Text = string.Empty;
        ShowPane(CreatePane);
        NewName.Focus();
    }

    private async void OnSaveCustomer(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }
        var name = NewName.Text?.Trim() ?? "";
        if (name.Length == 0)
        {
            CreateErr.Text = "Müşteri adı gerekli.";
            NewName.Focus();
            return;
        }
        _busy = true;
        CreateBtn.IsEnabled = false;
        CreateErr.Text = "";
        try
        {
            // Serialized camelCase; blank optional fields go as null instead of empty strings.
            var request = new
            {
                name,
                phone = Blank(NewPhone.Text),
                email = Blank(NewEmail.Text),
                birthDate = NewBirthDate.SelectedDate is { } d ? new DateTimeOffset(d.Date) : (DateTimeOffset?)null,
                notes = Blank(NewNotes.Text),
            };
            HttpResponseMessage response;
            if (_editingCustomerId is { } editingId)
            {
                response = await _http.PutAsJsonAsync($"/api/local/customers/{editingId}", request, Json);
            }
            else
            {
                response = await _http.PostAsJsonAsync("/api/local/customers", request, Json);
            }
            // Disposes the response from either the PUT or the POST branch.
            using (response)
            {
                if (!response.IsSuccessStatusCode)
                {
                    CreateErr.Text = await ReadErrorAsync(response);
                    return;
                }
                // After an edit the reload reselects the kept row, which refreshes the detail page
                // with the saved values.
                if (_editingCustomerId is not null)
                {
                    _editingCustomerId = null;
                    await LoadCustomersAsync();
                    ShowPane(_selected is null ? EmptyPane : DetailPane);
                    return;
                }
                // The created customer is read from the POST response before the reload so its id
                // can be selected afterwards.
                var created = await response.Content.ReadFromJsonAsync<CustomerRowVm>(Json);
                // Clearing the search makes the new customer visible. If the box had text, this
                // also starts the debounce, so a second reload follows about 250 ms later.
                SearchBox.Text = "";
                await LoadCustomersAsync();
                if (created is not null && CustomerList.ItemsSource is List<CustomerRowVm> rows)
                {
                    // Selecting the created row opens its detail page through
                    // `OnCustomerSelected`.
                    CustomerList.SelectedItem = rows.FirstOrDefault(r => r.Id == created.Id);
                }
                // `PendingCloud` marks a record saved only on this device; the user is told about
                // it once, here.
                if (created?.PendingCloud == true)
                {
                    MessageBox.Show(
                        "Müşteri çevrimdışı kaydedildi.\n\nBuluta ulaşılamadığı için bu kayıt şimdilik yalnızca bu cihazda tutuluyor ve listede \"YEREL\" olarak işaretlendi.",
                        "Çevrimdışı kayıt",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
        }
        catch (Exception ex)
        {
            CreateErr.Text = "Kaydedilemedi: " + ex.Message;
        }
        finally
        {
            _busy = false;
            CreateBtn.IsEnabled = true;
        }
    }

    // --- Top-up wallet -------------------------------------------------------

    private void OnOpenTopUp(object sender, RoutedEventArgs e)
    {
        if (_selected is null)
        {
            return;
        }
        TopUpFor.Text = _selected.Name;
        // The form always opens with 100 and cash preselected.
        TopUpAmount.Value = 100.0;
        TopUpNote.Text = "";
        TopUpCash.IsChecked = true;
        TopUpErr.Text = "";
        // A new dedup key for each opening of the form, so one open form sent twice counts as one
        // top-up.
        _topUpIdempotencyKey = Guid.NewGuid().ToString("N");
        ShowPane(TopUpPane);
    }

    private void OnCancelTopUp(object sender, RoutedEventArgs e)
    {
        ShowPane(DetailPane);
    }

    private async void OnConfirmTopUp(object sender, RoutedEventArgs e)
    {
        if (_busy || _selected is null)
        {
            return;
        }
        // The numeric box gives a nullable double; an empty box becomes 0 and is rejected below.
        var amount = (decimal)(TopUpAmount.Value ?? 0);
        if (amount <= 0m)
        {
            TopUpErr.Text = "Tutar pozitif olmalı.";
            return;
        }
        // Card only when its radio button is checked; anything else is sent as cash.
        var method = TopUpCard.IsChecked == true ? "card" : "cash";
        var approval = PinDialog.ResolveWalletApproval(this, Permissions, WalletAction.TopUp,
            "Bakiye yükleme için yönetici PIN'i");
        if (!approval.Proceed)
        {
            // A refusal reason from the approval step, if any, is shown in the form.
            TopUpErr.Text = approval.Refusal ?? "";
            return;
        }
        _busy = true;
        TopUpBtn.IsEnabled = false;
        TopUpErr.Text = "";
        try
        {
            var response = await _http.PostAsJsonAsync(
                $"/api/local/customers/{_selected.Id}/topup",
                new
                {
                    amount,
                    method,
                    managerPin = approval.ManagerPin,
                    idempotencyKey = _topUpIdempotencyKey ?? Guid.NewGuid().ToString("N"),
                    note = Blank(TopUpNote.Text),
                },
                Json);
            if (!response.IsSuccessStatusCode)
            {
                TopUpErr.Text = await ReadErrorAsync(response);
                return;
            }
            // The reload reselects the customer, which updates the balance tiles before the detail
            // pane returns.
            await LoadCustomersAsync();
            ShowPane(DetailPane);
        }
        catch (Exception ex)
        {
            TopUpErr.Text = "Yükleme başarısız: " + ex.Message;
        }
        finally
        {
            _busy = false;
            TopUpBtn.IsEnabled = true;
        }
    }

    // --- Manual individual points adjust ------------------------------------

    private void OnOpenPointsAdjust(object sender, RoutedEventArgs e)
    {
        if (_selected is null)
        {
            return;
        }
        // A new dedup key for each opening; retries from the same open form send the same key.
        _pointsAdjustIdempotencyKey = Guid.NewGuid().ToString("N");
        PointsAdjustFor.Text = $"{_selected.Name} · Mevcut: {_selected.LoyaltyPoints} puan";
        PointsAddRadio.IsChecked = true;
        // The amount starts empty so the user must enter a value.
        PointsAdjustAmount.Value = null;
        PointsAdjustReason.Text = "";
        PointsAdjustErr.Text = "";
        ShowPane(PointsAdjustPane);
    }

    private void OnCancelPointsAdjust(object sender, RoutedEventArgs e)
    {
        ShowPane(DetailPane);
    }

    private async void OnConfirmPointsAdjust(object sender, RoutedEventArgs e)
    {
        if (_busy || _selected is null)
        {
            return;
        }
        var raw = PointsAdjustAmount.Value ?? 0.0;
        // Truncated and bounded, e.g. 12.7 gives 12, 2,000,000 gives 1,000,000, and NaN or
        // infinity gives 0, which is rejected.
        var magnitude = double.IsFinite(raw) ? (int)Math.Clamp(raw, 0.0, 1_000_000.0) : 0;
        if (magnitude <= 0)
        {
            PointsAdjustErr.Text = "Puan sıfırdan büyük olmalı.";
            return;
        }
        var reason = PointsAdjustReason.Text?.Trim() ?? "";
        // The reason is required and counted after trimming: 3 to 200 characters.
        if (reason.Length < 3 || reason.Length > 200)
        {
            PointsAdjustErr.Text = "Açıklama zorunludur (3–200 karakter).";
            PointsAdjustReason.Focus();
            return;
        }
        var isSubtract = PointsSubRadio.IsChecked == true;
        // Checked against the cached point count, e.g. with 50 points, subtracting 80 is refused
        // before any PIN prompt.
        if (isSubtract && magnitude > _selected.LoyaltyPoints)
        {
            PointsAdjustErr.Text = $"Puan bakiyesi negatife düşürülemez (mevcut: {_selected.LoyaltyPoints}).";
            return;
        }
        var approval = PinDialog.ResolveWalletApproval(this, Permissions, WalletAction.PointsAdjust,
            "Puan düzeltme için yönetici PIN'i");
        if (!approval.Proceed)
        {
            PointsAdjustErr.Text = approval.Refusal ?? "";
            return;
        }
        // The sign carries the direction, e.g. subtracting 30 sends `points = -30`.
        var delta = isSubtract ? -magnitude : magnitude;
        _busy = true;
        PointsAdjustConfirmBtn.IsEnabled = false;
        PointsAdjustErr.Text = "";
        try
        {
            var response = await _http.PostAsJsonAsync(
                $"/api/local/customers/{_selected.Id}/points",
                new
                {
                    points = delta,
                    reason,
                    managerPin = approval.ManagerPin,
                    idempotencyKey = _pointsAdjustIdempotencyKey ?? Guid.NewGuid().ToString("N"),
                },
                Json);
            if (!response.IsSuccessStatusCode)
            {
                PointsAdjustErr.Text = await ReadErrorAsync(response);
                return;
            }
            // The reload refreshes the points tile and summary through reselection before the
            // detail pane returns.
            await LoadCustomersAsync();
            ShowPane(DetailPane);
        }
        catch (Exception ex)
        {
            PointsAdjustErr.Text = "Puan düzeltme başarısız: " + ex.Message;
        }
        finally
        {
            _busy = false;
            PointsAdjustConfirmBtn.IsEnabled = true;
        }
    }

    // --- Pane / helpers ------------------------------------------------------

    private void ShowPane(System.Windows.UIElement pane)
    {
        // Exactly one of the five panes is visible after this call; passing any other element
        // hides them all.
        EmptyPane.Visibility = ReferenceEquals(pane, EmptyPane) ? Visibility.Visible : Visibility.Collapsed;
        DetailPane.Visibility = ReferenceEquals(pane, DetailPane) ? Visibility.Visible : Visibility.Collapsed;
        CreatePane.Visibility = ReferenceEquals(pane, CreatePane) ? Visibility.Visible : Visibility.Collapsed;
        TopUpPane.Visibility = ReferenceEquals(pane, TopUpPane) ? Visibility.Visible : Visibility.Collapsed;
        PointsAdjustPane.Visibility = ReferenceEquals(pane, PointsAdjustPane) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Prefers the server's `error` string, e.g. `{"error":"..."}` returns that text; otherwise the
    /// result is the generic message with the status code, such as "İşlem başarısız (409)."
    /// </summary>
    private static async Task<string> ReadErrorAsync(HttpResponseMessage response)
    {
        try
        {
            var body = await response.Content.ReadFromJsonAsync<JsonElement>(Json);
            if (body.ValueKind == JsonValueKind.Object && body.TryGetProperty("error", out var err))
            {
                // A JSON null `error` falls back to the status text; a non-string value throws and
                // is caught below.
                return err.GetString() ?? $"İşlem başarısız ({(int)response.StatusCode}).";
            }
        }
        catch
        {
            // ignore — fall back to the status code text below.
        }
        return $"İşlem başarısız ({(int)response.StatusCode}).";
    }

    /// <summary>
    /// Whitespace-only input becomes null and other input is trimmed, e.g. "  " gives null and " a
    /// " gives "a".
    /// </summary>
    private static string? Blank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
