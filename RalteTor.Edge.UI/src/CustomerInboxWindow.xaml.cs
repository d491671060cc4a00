using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;
using RalteTor.Edge.Shared;
using Wpf.Ui.Controls;
using WpfApplication = System.Windows.Application;
using WpfMessageBox = System.Windows.MessageBox;

namespace RalteTor.Edge.UI;

public partial class CustomerInboxWindow : FluentWindow
{
    /// <summary>
    /// Base address of the local service that every request in this window goes to; all endpoint
    /// paths below are relative to it.
    /// </summary>
    private const string LocalApi = "http://127.0.0.1:9477";

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and are shared by
    /// every request and response in the window.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// One client per window, disposed when the window closes; hitting the 15-second timeout raises
    /// TaskCanceledException, which the reload and action handlers report as the service being
    /// unreachable.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(LocalApi),
        Timeout = TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// Bound as the list's item source in the constructor; ReloadAsync clears and refills it, so
    /// card view models never survive a reload.
    /// </summary>
    private readonly ObservableCollection<CustomerInboxCardVm> _cards = new();
    /// <summary>
    /// Polling interval; the timer starts only after the first load finishes and stops on close.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Set once in OnWindowClosed and checked after awaits, so work that resumes after the client
    /// is disposed stops quietly.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// True only while ExecuteActionAsync runs; the action, tab, refresh and timer handlers return
    /// early while it is set, so one mutation runs at a time.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Chooses which snapshot list fills the cards: false for Items, true for Delivered.
    /// </summary>
    private bool _showDelivered;

    /// <summary>
    /// Sent as the X-Edge-Auth header when the window loads; being init-only, it must be set in the
    /// object initializer before the window is shown.
    /// </summary>
    public string? StationToken { get; init; }

    /// <summary>
    /// Optional callback fired after any successful card mutation.
    /// </summary>
    public Func<Task>? OnMutated { get; init; }

    public CustomerInboxWindow()
    {
        InitializeComponent();
        WindowSizingHelper.FitToWorkArea(this);
        // Turkish culture for the formatting that bindings apply to dates and numbers in the XAML.
        Language = XmlLanguage.GetLanguage("tr-TR");
        CardsList.ItemsSource = _cards;
        // The handler is attached here, but the timer isn't started until OnWindowLoaded.
        _timer.Tick += OnTimerTick;
        Loaded += OnWindowLoaded;
        Closed += OnWindowClosed;
    }

    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(StationToken))
        {
            // Removing before adding keeps a single header value even if the handler runs again.
            _http.DefaultRequestHeaders.Remove("X-Edge-Auth");
            _http.DefaultRequestHeaders.Add("X-Edge-Auth", StationToken);
        }

        // The first load is awaited before the timer starts, so a tick can't overlap the initial
        // reload.
        await ReloadAsync();
        // The window may have closed while the first load was awaited, and starting the timer then
        // would keep polling a closed window.
        if (_closed)
            return;
        _timer.Start();
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        _closed = true;
        _timer.Stop();
        // After disposal, an in-flight request throws ObjectDisposedException, which the catch
        // filters on _closed swallow.
        _http.Dispose();
    }

    private async void OnTimerTick(object? sender, EventArgs e)
    {
        if (_closed)
        {
            // Stopping here as well covers a tick that was already queued when the window closed.
            _timer.Stop();
            return;
        }

        // A refresh rebuilds every card, so it must not wipe a reject reason being typed.
        if (_busy || _cards.Any(c => c.IsRejectOpen))
        {
            return;
        }

        await ReloadAsync();
    }

    private async void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        // Ignored during an action, because ExecuteActionAsync reloads after a success anyway.
        if (_busy)
            return;
        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        if (_closed)
            return;
        try
        {
            // The banner check runs first and swallows its own failures, so a diag error never
            // blocks the inbox fetch.
            await RefreshConnectivityBannerAsync();
            var snapshot = await _http.GetFromJsonAsync<CustomerInboxListResponse>("/api/local/customer-inbox", Json);
            // A JSON null body leaves the current cards and labels untouched.
            if (snapshot is null)
                return;

            HeaderCountText.Text = snapshot.PendingCount == 0 ? "0 bekleyen" : $"{snapshot.PendingCount} bekleyen";
            PendingTabBtn.Content = $"Bekleyenler ({snapshot.PendingCount})";
            // Both tab captions come from one snapshot whichever tab is active; for example,
            // PendingCount 4 and two delivered entries give "Bekleyenler (4)" and "Tamamlananlar
            // (2)".
            DeliveredTabBtn.Content = $"Tamamlananlar ({snapshot.Delivered.Count})";
            EmptyTitleText.Text = _showDelivered
                ? "Henüz tamamlanan kayıt yok"
                : "Bekleyen müşteri isteği yok";
            EmptyBodyText.Text = _showDelivered
                ? "Son 12 saatte masaya teslim edilen siparişler ve görülen garson/hesap istekleri burada görünür."
                : "Müşteri uygulamasından gelen sipariş, garson, hesap, masa açma ve turnuva katılım istekleri burada görünür.";

            // The clear happens only after the fetch and parse succeed, so on a failure the
            // previous cards stay on screen; the rebuild drops per-card state such as an open
            // reject form.
            _cards.Clear();
            foreach (var dto in _showDelivered ? snapshot.Delivered : snapshot.Items)
            {
                _cards.Add(new CustomerInboxCardVm(dto, snapshot.CallLabel));
            }

            // The empty-state card and the scroll view are shown mutually exclusively.
            EmptyStateCard.Visibility = _cards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            CardsScroll.Visibility = _cards.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
        catch (ObjectDisposedException) when (_closed)
        {
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            SetStatus("Kasa servisine ulaşılamadı.", StatusKind.Error);
        }
    }

    private async void OnPendingTabClick(object sender, RoutedEventArgs e)
    {
        await SelectTabAsync(false);
    }

    private async void OnDeliveredTabClick(object sender, RoutedEventArgs e)
    {
        await SelectTabAsync(true);
    }

    private async Task SelectTabAsync(bool showDelivered)
    {
        // Clicking the tab that is already active does nothing, and switching is blocked while an
        // action runs.
        if (_busy || _showDelivered == showDelivered)
            return;
        _showDelivered = showDelivered;
        PendingTabBtn.Appearance = showDelivered ? ControlAppearance.Secondary : ControlAppearance.Primary;
        DeliveredTabBtn.Appearance = showDelivered ? ControlAppearance.Primary : ControlAppearance.Secondary;
        await ReloadAsync();
    }

    /// <summary>
    /// Refreshes the offline banner from the diag endpoint. Failures leave the banner as it is.
    /// </summary>
    private async Task RefreshConnectivityBannerAsync()
    {
        try
        {
            // The response is read as a loose JsonElement, so missing or wrongly typed fields are
            // checked by hand instead of failing deserialization.
            var diag = await _http.GetFromJsonAsync<JsonElement>("/api/local/diag", Json);
            if (diag.ValueKind == JsonValueKind.Object
                && diag.TryGetProperty("cloud", out var cloud)
                && cloud.ValueKind == JsonValueKind.Object)
            {
                var mode = cloud.TryGetProperty("mode", out var modeEl) && modeEl.ValueKind == JsonValueKind.String
                    ? modeEl.GetString()
                    : null;
                // Online counts as true only when the property exists, is a JSON boolean and is
                // true; anything else reads as false.
                var online = cloud.TryGetProperty("online", out var onlineEl)
                    && onlineEl.ValueKind is JsonValueKind.True or JsonValueKind.False
                    && onlineEl.GetBoolean();
                // Mode "offline-mock" keeps the banner hidden even when online is false, while any
                // other mode with online false or missing shows it; if "cloud" is not an object,
                // the banner keeps its previous state.
                OfflineBanner.Visibility = (mode != "offline-mock" && !online) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        catch
        {
        }
    }

    private async void OnApproveOrderClick(object sender, RoutedEventArgs e)
    {
        // Each button carries its card in Tag; a click from any other sender, or during an action,
        // is ignored.
        if (sender is not FrameworkElement { Tag: CustomerInboxCardVm card } || _busy)
            return;
        await ExecuteActionAsync(
            () => _http.PostAsJsonAsync($"/api/local/customer-inbox/{card.Id}/approve", new { }, Json),
            $"{card.TableName}: sipariş \'Hazırlanıyor\' durumuna alındı (adisyona henüz yazılmadı).");
    }

    private async void OnCompleteItemClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: CustomerInboxCardVm card } || _busy)
            return;
        // The endpoint is the same for every kind; only the message differs, and "order" cards
        // report the item as added to the bill and taken from stock.
        var message = string.Equals(card.Model.Kind, "order", StringComparison.Ordinal)
            ? $"{card.TableName}: sipariş adisyona eklendi ve stoktan düşüldü."
            : $"{card.TableName}: talep kapatıldı.";
        await ExecuteActionAsync(
            () => _http.PostAsJsonAsync($"/api/local/customer-inbox/{card.Id}/done", new { }, Json),
            message);
    }

    private async void OnOpenTableClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: CustomerInboxCardVm card } || _busy)
            return;

        // Opening a table needs an open shift, and EnsureShiftOpenAsync has already set the status
        // when it returns false.
        if (!await EnsureShiftOpenAsync())
            return;

        var request = new CustomerInboxOpenRequest(null, null, 1);
        await ExecuteActionAsync(
            () => _http.PostAsJsonAsync($"/api/local/customer-inbox/{card.Id}/open", request, Json),
            $"{card.TableName}: masa açıldı.");
    }

    private async void OnApproveTournamentCashClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: CustomerInboxCardVm card } || _busy)
            return;
        // Cash approval goes through the shift check, while the free approval below does not.
        if (!await EnsureShiftOpenAsync())
            return;
        var request = new CustomerInboxTournamentApproveRequest("cash");
        await ExecuteActionAsync(
            () => _http.PostAsJsonAsync($"/api/local/customer-inbox/{card.Id}/tournament-approve", request, Json),
            $"{card.TableName}: turnuva katılımı onaylandı (nakit).");
    }

    private async void OnApproveTournamentFreeClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: CustomerInboxCardVm card } || _busy)
            return;
        var request = new CustomerInboxTournamentApproveRequest("free");
        await ExecuteActionAsync(
            () => _http.PostAsJsonAsync($"/api/local/customer-inbox/{card.Id}/tournament-approve", request, Json),
            $"{card.TableName}: turnuva katılımı onaylandı (ücretsiz).");
    }

    private void OnBeginRejectClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: CustomerInboxCardVm card } || _busy)
            return;
        // Only one reject form is open at a time; the others close but keep their typed reasons.
        foreach (var other in _cards)
        {
            if (!ReferenceEquals(other, card))
                other.IsRejectOpen = false;
        }
        card.IsRejectOpen = true;
    }

    private void OnCancelRejectClick(object sender, RoutedEventArgs e)
    {
        // This handler is not gated by _busy, so cancelling still works while an action runs.
        if (sender is not FrameworkElement { Tag: CustomerInboxCardVm card })
            return;
        card.RejectReason = string.Empty;
        card.IsRejectOpen = false;
    }

    private async void OnConfirmRejectClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: CustomerInboxCardVm card } || _busy)
            return;
        var reason = card.RejectReason?.Trim();
        var isTournamentJoin = string.Equals(card.Model.Kind, "tournament_join", StringComparison.Ordinal);
        // A reason is required unless the card is a tournament join, which falls back to a fixed
        // text; a whitespace-only reason counts as blank because it is trimmed.
        if (!isTournamentJoin && string.IsNullOrWhiteSpace(reason))
        {
            SetStatus("Red nedeni zorunludur.", StatusKind.Warning);
            return;
        }

        var effectiveReason = isTournamentJoin && string.IsNullOrWhiteSpace(reason)
            ? "Kafe isteği reddetti."
            : reason!;
        var request = new CustomerInboxRejectRequest(effectiveReason);
        await ExecuteActionAsync(
            () => _http.PostAsJsonAsync($"/api/local/customer-inbox/{card.Id}/reject", request, Json),
            $"{card.TableName}: istek reddedildi ({effectiveReason}).");
    }

    /// <summary>
    /// Runs a card mutation, reports the outcome and reloads the list after a success.
    /// </summary>
    private async Task ExecuteActionAsync(Func<Task<HttpResponseMessage>> action, string successMessage)
    {
        _busy = true;
        RefreshBtn.IsEnabled = false;
        try
        {
            // The response is disposed once its status and any error body have been read.
            using var resp = await action();
            if (!resp.IsSuccessStatusCode)
            {
                // On failure, the cards are not reloaded and OnMutated is not called.
                SetStatus(await ReadErrorAsync(resp), StatusKind.Error);
                return;
            }

            SetStatus(successMessage, StatusKind.Success);
            // The reload runs before OnMutated so this window shows the change first, and _busy
            // stays true through both, so ticks and tab switches wait.
            await ReloadAsync();
            if (OnMutated is not null)
                await OnMutated();
        }
        catch (ObjectDisposedException) when (_closed)
        {
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            SetStatus("Kasa servisine ulaşılamadı.", StatusKind.Error);
        }
        finally
        {
            // Resetting in finally means a failed or throwing action never leaves the window
            // locked.
            _busy = false;
            RefreshBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Prefers a string "error" field in a JSON object body, so {"error":"x"} yields "x"; a body
    /// that fails to parse, or has no such field, yields the generic text with the status code,
    /// such as "(HTTP 409)".
    /// </summary>
    private static async Task<string> ReadErrorAsync(HttpResponseMessage response)
    {
        try
        {
            var payload = await response.Content.ReadFromJsonAsync<JsonElement>(Json);
            if (payload.ValueKind == JsonValueKind.Object
                && payload.TryGetProperty("error", out var errorEl)
                && errorEl.ValueKind == JsonValueKind.String)
            {
                return errorEl.GetString() ?? "İşlem tamamlanamadı.";
            }
        }
        catch (JsonException)
        {
        }

        return $"İşlem tamamlanamadı (HTTP {(int)response.StatusCode}).";
    }

    private enum StatusKind
    {
        Info,
        Success,
        Warning,
        Error
    }

    private void SetStatus(string message, StatusKind kind)
    {
        StatusText.Text = message;
        // The colour is a dynamic resource reference, so it follows theme changes; Info and any
        // unlisted kind use "Ink2".
        StatusText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, kind switch
        {
            StatusKind.Success => "StBusy",
            StatusKind.Warning => "StWarn",
            StatusKind.Error => "StExpired",
            _ => "Ink2",
        });
    }

    private async Task<bool> EnsureShiftOpenAsync()
    {
        // When hosted by MainWindow, the shift check is delegated to it; otherwise ShiftGate
        // checks through this window's client and is given a callback that shows an open-shift
        // dialog.
        if (Owner is MainWindow mainWindow)
        {
            var opened = await mainWindow.EnsureShiftOpenForWindowAsync(this);
            if (!opened)
            {
                SetStatus("Vardiya açılmadan işlem yapılamaz.", StatusKind.Warning);
            }
            return opened;
        }

        var standalone = await ShiftGate.EnsureShiftOpenAsync(_http, () =>
        {
            // The dialog is owned by this window only once it has loaded; before that, it is
            // parented to this window's own owner.
            var dialog = new OpenShiftDialog(_http) { Owner = IsLoaded ? this : Owner };
            // ShowDialog returns true only when the dialog sets DialogResult to true, and any
            // other way of closing it counts as the shift not being opened.
            return dialog.ShowDialog() == true;
        });
        if (!standalone)
        {
            SetStatus("Vardiya açılmadan işlem yapılamaz.", StatusKind.Warning);
        }
        return standalone;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        // Closing raises Closed, which stops the timer and disposes the client.
        Close();
    }
}
