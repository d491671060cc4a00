/*
 * Runs a tournament management window against a local HTTP API on the loopback address: it lists
 * tournaments, loads the selected one's detail, and draws KPIs, the participant list, a bracket
 * built from code-made controls and a TV summary from that one detail object. On load it attaches
 * the station token header, fetches tables and then tournaments, and only then starts a
 * five-second timer whose silent refresh compares raw JSON text with the last cached copy and
 * redraws only on change. The flags _busy, _refreshing and _prizePaymentInFlight keep the silent
 * refresh from running alongside a full list load, another refresh or a prize payment. Each action
 * handler posts to the API and then reloads the detail, and often the list, so the screen reflects
 * the server's result. The four modals share one overlay, and _selectedMatchForAction carries the
 * clicked match from a bracket card button to the assign-table or score save handler.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>
/// Turnuva yönetimi penceresi: fikstür, katılımcılar, masa atama, skor ve TV görünümü.
/// </summary>
public partial class TournamentsWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// When not blank, this token is sent as the X-Edge-Auth header on every request, set once in
    /// OnWindowLoaded.
    /// </summary>
    public string? StationToken { get; init; }
    public StationPermissions? Permissions { get; init; }

    /// <summary>
    /// Every request path in this class is relative to this base address.
    /// </summary>
    private const string LocalApi = "http://127.0.0.1:9477";

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; the same options
    /// are used for every deserialize and every PostAsJsonAsync call.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One client serves the whole window; with the 10-second timeout a stalled call throws, and
    /// the surrounding catch either keeps the screen as it is (silent refresh) or shows a message.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(LocalApi),
        Timeout = TimeSpan.FromSeconds(10),
    };

    /// <summary>
    /// Bound to the tournament picker; rebuilt completely by both the silent refresh and
    /// LoadTournamentsAsync.
    /// </summary>
    private readonly ObservableCollection<TournamentPickerItem> _tournaments = [];
    /// <summary>
    /// Master list of participant rows; ApplyParticipantFilter may bind the list view to a filtered
    /// snapshot of it instead.
    /// </summary>
    private readonly ObservableCollection<ParticipantVm> _participants = [];
    /// <summary>
    /// Filled once by LoadTablesAsync; it is a plain list, so the picker only shows changes when
    /// ItemsSource is assigned again.
    /// </summary>
    private readonly List<TablePickerItem> _tables = [];

    /// <summary>
    /// Sessiz otomatik yenileme aynı JSON gelirse UI'ı yeniden yazmaz (bracket titremez / yatay kaymaz).
    /// </summary>
    private readonly DispatcherTimer _refreshTimer;
    /// <summary>
    /// Last rendered detail; action handlers read its Id and return early while it is null, which
    /// ClearView sets.
    /// </summary>
    private TournamentDetailDto? _currentDetail;
    /// <summary>
    /// Set when a card opens the assign-table or score dialog and cleared by HideModals, so a save
    /// after closing does nothing.
    /// </summary>
    private TournamentMatchDto? _selectedMatchForAction;
    /// <summary>
    /// True only while LoadTournamentsAsync runs; it blocks a second list load and makes the silent
    /// refresh skip.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Guards against overlapping timer ticks, since each await in SilentRefreshAsync hands the UI
    /// thread back to the dispatcher.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Raised while the silent refresh rebuilds the picker, so clearing and reselecting items does
    /// not start an extra detail load in OnTournamentSelectionChanged.
    /// </summary>
    private bool _suppressSelectionChanged;
    /// <summary>
    /// Aynı anda iki ödül ödeme komutu göndermeyi önler; ödeme sürerken sessiz yenileme de beklemeye alınır.
    /// </summary>
    private bool _prizePaymentInFlight;
    /// <summary>
    /// Raw list JSON from the last rebuild; identical text on the next tick means the picker is
    /// left untouched.
    /// </summary>
    private string? _lastListJson;
    /// <summary>
    /// Raw detail JSON last rendered, compared as text to decide whether to redraw.
    /// </summary>
    private string? _lastDetailJson;
    /// <summary>
    /// Id of the tournament the cached detail JSON belongs to, so switching tournaments forces a
    /// redraw even if the JSON text happened to match.
    /// </summary>
    private long? _lastDetailId;

    public TournamentsWindow()
    {
        // The collections are bound here once; later updates go through them rather than through
        // new ItemsSource values.
        InitializeComponent();
        TournamentPicker.ItemsSource = _tournaments;
        ParticipantsListView.ItemsSource = _participants;

        // A DispatcherTimer ticks on the UI thread, so the tick handler can touch controls
        // directly; it is created here but started only after the first load.
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _refreshTimer.Tick += OnRefreshTimerTick;

        // Loading waits for Loaded so the named controls exist and StationToken, an init property
        // set after construction, is available.
        Loaded += OnWindowLoaded;
        Closed += OnWindowClosed;
    }

    /// <summary>
    /// The order matters: the header is set before any request, tables load before tournaments, and
    /// the timer starts last so the first tick finds the caches already filled.
    /// </summary>
    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(StationToken))
        {
            // Remove first because Add appends a further value to an existing header name rather
            // than replacing it.
            _http.DefaultRequestHeaders.Remove("X-Edge-Auth");
            _http.DefaultRequestHeaders.Add("X-Edge-Auth", StationToken);
        }

        // ConfigureAwait(true) keeps the continuation on the UI thread, which every method here
        // needs because it updates controls after awaiting.
        await LoadTablesAsync().ConfigureAwait(true);
        await LoadTournamentsAsync().ConfigureAwait(true);

        _refreshTimer.Start();
    }

    /// <summary>
    /// Stopping the timer keeps ticks from calling the API after the window has closed.
    /// </summary>
    private void OnWindowClosed(object? sender, EventArgs e) => _refreshTimer.Stop();

    /// <summary>
    /// PreviewKeyDown tunnels, so Enter is seen before the focused control; marking it handled
    /// keeps it from also pressing a button, and the modal closes without saving.
    /// </summary>
    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter tuşuna basılınca ve modal açıkken modalı kapat
        if (e.Key == Key.Enter && OverlayContainer.Visibility == Visibility.Visible)
        {
            HideModals();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Any failure inside SilentRefreshAsync is caught there, so this async void handler does not
    /// throw onto the dispatcher.
    /// </summary>
    private async void OnRefreshTimerTick(object? sender, EventArgs e)
    {
        await SilentRefreshAsync().ConfigureAwait(true);
    }

    /// <summary>Görünürlük ve açık modal kontrolünü atlayarak anında sessiz yenileme yapar.</summary>
    public Task RefreshNowAsync() => SilentRefreshAsync(force: true);

    /// <summary>
    /// Fetches the list and then the selected detail, rebuilding the picker or redrawing only when
    /// the raw JSON differs from the cached copy, so an unchanged server state causes no flicker or
    /// scroll jump.
    /// </summary>
    private async Task SilentRefreshAsync(bool force = false)
    {
        // Modal açıkken arka plan yenilemesi seçimi değiştirebiliyordu (Enter → başka turnuva).
        if (!force && (!IsVisible || OverlayContainer.Visibility == Visibility.Visible))
        {
            return;
        }

        // Returns when a full list load, another refresh or a prize payment is in progress, so two
        // writers never rebuild the same collections at once.
        if (_busy || _refreshing || _prizePaymentInFlight)
        {
            return;
        }

        _refreshing = true;
        try
        {
            // A non-success status returns without clearing anything, so the screen keeps the last
            // good data.
            var listRes = await _http.GetAsync("/api/local/tournaments").ConfigureAwait(true);
            if (!listRes.IsSuccessStatusCode)
            {
                return;
            }

            var listJson = await listRes.Content.ReadAsStringAsync().ConfigureAwait(true);
            // The selected id is read before the picker is cleared, because clearing drops the
            // selection; _currentDetail supplies it when the picker has none.
            var selectedId = (TournamentPicker.SelectedItem as TournamentPickerItem)?.Id ?? _currentDetail?.Id;

            // Example: the server returns the same list text on each five-second tick, so this
            // block is skipped and the picker keeps its selection and dropdown state.
            if (listJson != _lastListJson)
            {
                var remote = JsonSerializer.Deserialize<List<TournamentSummaryDto>>(listJson, Json);
                // The cache is updated before the rebuild, so if deserializing gave null the next
                // identical response is not processed again.
                _lastListJson = listJson;
                _suppressSelectionChanged = true;
                try
                {
                    _tournaments.Clear();
                    if (remote is not null)
                    {
                        foreach (var item in remote)
                        {
                            _tournaments.Add(new TournamentPickerItem(
                                item.Id,
                                item.Name,
                                item.Game,
                                item.Status,
                                $"{item.Name} ({item.Game}) - {StatusTitle(item.Status)}"));
                        }
                    }

                    // Reselects the previous tournament by id, or the first one if it disappeared,
                    // and updates selectedId so the detail request matches what the picker now
                    // shows.
                    if (_tournaments.Count > 0)
                    {
                        var match = selectedId.HasValue
                            ? _tournaments.FirstOrDefault(x => x.Id == selectedId.Value)
                            : null;
                        TournamentPicker.SelectedItem = match ?? _tournaments[0];
                        selectedId = (TournamentPicker.SelectedItem as TournamentPickerItem)?.Id;
                    }
                    else
                    {
                        // Clearing the detail caches means the first tournament to appear later is
                        // rendered even if its JSON equals an earlier one; the finally block still
                        // lowers the suppress flag on this return.
                        _lastDetailId = null;
                        _lastDetailJson = null;
                        ClearView();
                        return;
                    }
                }
                finally
                {
                    _suppressSelectionChanged = false;
                }
            }

            // Checked again because a modal may have opened while the list request was awaited.
            if (selectedId is null || (!force && OverlayContainer.Visibility == Visibility.Visible))
            {
                return;
            }

            var detailRes = await _http.GetAsync($"/api/local/tournaments/{selectedId.Value}").ConfigureAwait(true);
            if (!detailRes.IsSuccessStatusCode)
            {
                return;
            }

            var detailJson = await detailRes.Content.ReadAsStringAsync().ConfigureAwait(true);
            // Example: with id 7 cached and identical JSON nothing is redrawn; after the user
            // picks id 9, 7 differs from 9 and the detail is rendered even if its text matches.
            if (_lastDetailId != selectedId.Value || detailJson != _lastDetailJson)
            {
                var detail = JsonSerializer.Deserialize<TournamentDetailDto>(detailJson, Json);
                if (detail is not null)
                {
                    _lastDetailId = selectedId.Value;
                    _lastDetailJson = detailJson;
                    _currentDetail = detail;
                    RenderTournament(detail);
                }
            }
        }
        catch
        {
            // Ağ geçici hatası — ekrandakini muhafaza et
        }
        finally
        {
            // Cleared in finally so a failed request does not block every later tick.
            _refreshing = false;
        }
    }

    /// <summary>
    /// Two decimals in the current culture plus the lira sign, e.g. 1234.5 gives "1.234,50 ₺" under
    /// tr-TR and "1,234.50 ₺" under en-US.
    /// </summary>
    private static string Money(decimal val) => val.ToString("N2", CultureInfo.CurrentCulture) + " ₺";

    /// <summary>
    /// Reads the table list with JsonDocument instead of a DTO: id and name are required, a null
    /// name becomes "Masa {id}", a missing type becomes "console" and a missing occupied flag means
    /// false. Any failure is swallowed, which leaves the picker without items, and
    /// OnSaveAssignTable then warns that no table is selected.
    /// </summary>
    private async Task LoadTablesAsync()
    {
        try
        {
            var res = await _http.GetAsync("/api/local/tables").ConfigureAwait(true);
            if (res.IsSuccessStatusCode)
            {
                var stream = await res.Content.ReadAsStreamAsync().ConfigureAwait(true);
                using var doc = await JsonDocument.ParseAsync(stream).ConfigureAwait(true);
                // Cleared before filling so that loading again does not duplicate entries.
                _tables.Clear();
                foreach (var el in doc.RootElement.EnumerateArray())
                {
                    var id = el.GetProperty("id").GetInt64();
                    var name = el.GetProperty("name").GetString() ?? $"Masa {id}";
                    var type = el.TryGetProperty("type", out var tp) ? tp.GetString() : "console";
                    var occupied = el.TryGetProperty("occupied", out var op) && op.GetBoolean();
                    _tables.Add(new TablePickerItem(id, name, type ?? "console", occupied));
                }

                TablePicker.ItemsSource = _tables;
                if (_tables.Count > 0)
                {
                    // Preselecting the first table means the assign dialog opens with a usable
                    // choice.
                    TablePicker.SelectedIndex = 0;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Unlike the silent refresh, this reloads the list unconditionally and reports errors in
    /// message boxes; callers pass a tournament id to select after a create or an update, otherwise
    /// the current selection or the first item is kept.
    /// </summary>
    private async Task LoadTournamentsAsync(long? selectTournamentId = null)
    {
        // A second call while one is running returns at once instead of queuing.
        if (_busy)
        {
            return;
        }

        _busy = true;
        try
        {
            var response = await _http.GetAsync("/api/local/tournaments").ConfigureAwait(true);
            if (!response.IsSuccessStatusCode)
            {
                MessageBox.Show("Turnuvalar yüklenemedi. Kod: " + response.StatusCode,
                    "Hata", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(true);
            // Caching the text here lets the next silent tick see an unchanged list and skip its
            // own rebuild.
            _lastListJson = json;
            var list = JsonSerializer.Deserialize<List<TournamentSummaryDto>>(json, Json);
            // The suppress flag is not set here, so the selection changes caused by clearing and
            // reselecting reach OnTournamentSelectionChanged, which loads the detail for the
            // chosen item.
            _tournaments.Clear();
            if (list is not null)
            {
                foreach (var item in list)
                {
                    _tournaments.Add(new TournamentPickerItem(
                        item.Id,
                        item.Name,
                        item.Game,
                        item.Status,
                        $"{item.Name} ({item.Game}) - {StatusTitle(item.Status)}"));
                }
            }

            if (_tournaments.Count > 0)
            {
                // A requested id that is not in the list falls back to the first tournament.
                if (selectTournamentId.HasValue)
                {
                    var match = _tournaments.FirstOrDefault(x => x.Id == selectTournamentId.Value);
                    TournamentPicker.SelectedItem = match ?? _tournaments[0];
                }
                else if (TournamentPicker.SelectedItem is null)
                {
                    TournamentPicker.SelectedIndex = 0;
                }
            }
            else
            {
                // With no tournaments the caches are reset so that the next non-empty response is
                // rendered.
                _lastDetailId = null;
                _lastDetailJson = null;
                ClearView();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Turnuva listesi alınırken hata oluştu: " + ex.Message,
                "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Fires for user picks and for programmatic selection in LoadTournamentsAsync; it is skipped
    /// only while the silent refresh rebuilds the picker.
    /// </summary>
    private async void OnTournamentSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressSelectionChanged)
        {
            return;
        }

        // A null selection, as after the picker is cleared, loads nothing.
        if (TournamentPicker.SelectedItem is TournamentPickerItem item)
        {
            await LoadTournamentDetailAsync(item.Id).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Fetches and renders one tournament with no _busy guard; a non-success status is ignored
    /// silently, and the caches are updated so the next silent tick does not redraw the same JSON.
    /// </summary>
    private async Task LoadTournamentDetailAsync(long id)
    {
        try
        {
            var response = await _http.GetAsync($"/api/local/tournaments/{id}").ConfigureAwait(true);
            if (!response.IsSuccessStatusCode)
            {
                return;
            }

            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(true);
            var detail = JsonSerializer.Deserialize<TournamentDetailDto>(json, Json);
            if (detail is null)
            {
                return;
            }

            _lastDetailId = id;
            _lastDetailJson = json;
            _currentDetail = detail;
            RenderTournament(detail);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Turnuva detayı yüklenemedi: " + ex.Message,
                "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ==========================================
    // ARAYÜZ GÜNCELLEME VE BRACKET BİLGİ RENDERİNG
    // ==========================================

    private void RenderTournament(TournamentDetailDto d)
    {
        // Yeniden çizimde bracket'in kaymaması için mevcut kaydırma konumunu sakla
        var previousHorizontalOffset = BracketScrollViewer.HorizontalOffset;
        // The offsets taken here are reapplied after RenderBracketTree rebuilds the columns.
        var previousVerticalOffset = BracketScrollViewer.VerticalOffset;

        // 1. KPI ve İstatistikleri Kaydet
        GameNameLabel.Text = d.Game;
        // UpdateStatusBadge on the next line replaces this text with its own longer label for the
        // four known statuses.
        StatusLabel.Text = StatusTitle(d.Status);
        UpdateStatusBadge(d.Status);

        KpiParticipants.Text = $"{d.Participants.Count} Oyuncu";
        KpiEntryFee.Text = Money(d.EntryFee);
        KpiPrizePool.Text = Money(d.PrizePool);
        // The cut is shown without decimals, e.g. house earnings 200 and cut 20 give "200,00 ₺
        // (%20)" under tr-TR.
        KpiHouseShare.Text = $"{Money(d.HouseEarnings)} (%{d.HouseCutPercent:0})";

        var totalMatches = d.Matches.Count;
        // Progress counts matches whose status is exactly "completed", e.g. 3 of 7 in an
        // eight-player bracket.
        var completedMatches = d.Matches.Count(m => m.Status == "completed");
        KpiMatches.Text = $"{completedMatches} / {totalMatches} Tamamlandı";

        // 2. Buton durumlarını güncelle
        BtnGenerateBracket.IsEnabled = d.Status == "registration" && d.Participants.Count >= 2;
        BtnGenerateBracket.Visibility = d.Status == "registration" ? Visibility.Visible : Visibility.Collapsed;
        BtnAddParticipant.IsEnabled = d.Status == "registration";
        // Cancelling is offered only while the tournament is in registration or in progress.
        BtnCancelTournament.Visibility = d.Status is "registration" or "in_progress" ? Visibility.Visible : Visibility.Collapsed;

        // 3. Oyuncu Listesi (Katılımcılar)
        _participants.Clear();
        foreach (var p in d.Participants)
        {
            _participants.Add(new ParticipantVm(
                p.Id,
                p.Seed,
                p.Name,
                p.Phone ?? "—",
                p.PaidFee,
                p.PaymentMethod,
                p.Eliminated,
                p.FinalRank,
                p.PrizeAmount,
                canRemove: d.Status == "registration",
                prizePaid: p.PrizePaid,
                customerId: p.CustomerId));
        }

        ParticipantCountBadge.Text = _participants.Count.ToString();
        // Reapplying the filter after the rebuild keeps the current search text in effect on the
        // new rows.
        ApplyParticipantFilter();

        // 4. Bracket Haritasını İnşa Et
        RenderBracketTree(d);

        // Restoring the saved offsets keeps the bracket from jumping back to the top left after
        // the rebuild.
        BracketScrollViewer.ScrollToHorizontalOffset(previousHorizontalOffset);
        BracketScrollViewer.ScrollToVerticalOffset(previousVerticalOffset);

        // 5. TV Canlı Yayın Ekranını Güncelle
        RenderTvScreen(d);
    }

    /// <summary>
    /// Builds one vertical column per round, ordered by Round ascending, each headed by a title and
    /// holding its match cards ordered by MatchIndex, and adds the columns left to right.
    /// </summary>
    private void RenderBracketTree(TournamentDetailDto d)
    {
        BracketRoundsContainer.Children.Clear();

        // A tournament still in registration has no matches, so the empty panel replaces the
        // scroll viewer.
        if (d.Matches.Count == 0)
        {
            BracketEmptyPanel.Visibility = Visibility.Visible;
            BracketScrollViewer.Visibility = Visibility.Collapsed;
            return;
        }

        BracketEmptyPanel.Visibility = Visibility.Collapsed;
        BracketScrollViewer.Visibility = Visibility.Visible;

        // Turları grupla: Round 1, Round 2, Round 3...
        var roundsGrouped = d.Matches.GroupBy(m => m.Round).OrderBy(g => g.Key).ToList();

        foreach (var roundGroup in roundsGrouped)
        {
            // The column title is the RoundName of the group's first match.
            var roundName = roundGroup.First().RoundName;

            // Tur Sütunu
            var roundColumn = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(0, 0, 16, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };

            // Tur Başlığı
            var roundTitleBox = new Border
            {
                Background = (Brush)FindResource("Surface2"),
                BorderBrush = (Brush)FindResource("Stroke"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 0, 0, 12),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };

            var roundTitleText = new TextBlock
            {
                Text = roundName,
                FontWeight = FontWeights.Bold,
                FontSize = 13,
                Foreground = (Brush)FindResource("Ink"),
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            roundTitleBox.Child = roundTitleText;
            roundColumn.Children.Add(roundTitleBox);

            // Tur Maçları
            var sortedMatches = roundGroup.OrderBy(m => m.MatchIndex).ToList();
            // Each card is built from the DTO of this render; its buttons keep that instance until
            // the next redraw.
            foreach (var match in sortedMatches)
            {
                var matchCard = CreateMatchCard(match, d.Status);
                roundColumn.Children.Add(matchCard);
            }

            // Columns are appended in round order, so the first round is leftmost.
            BracketRoundsContainer.Children.Add(roundColumn);
        }
    }

    /// <summary>
    /// Composes a card from a header row (match number and table badge), two player slots around a
    /// VS line, and either action buttons or a winner badge; resources are looked up with
    /// FindResource, which throws when a key is missing.
    /// </summary>
    private FrameworkElement CreateMatchCard(TournamentMatchDto m, string tournamentStatus)
    {
        var card = new Border { Style = (Style)FindResource("MatchCardBorder") };

        var cardStack = new StackPanel();

        // Maç Başlığı (Masa Bilgisi vs)
        var topGrid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Maç Numarası
        var matchIndexText = new TextBlock
        {
            Text = $"Maç #{m.MatchIndex + 1}",
            FontWeight = FontWeights.Bold,
            FontSize = 11,
            Foreground = (Brush)FindResource("Ink3"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(matchIndexText, 0);
        topGrid.Children.Add(matchIndexText);

        // Masa Rozeti
        var tableBadge = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(6, 2, 6, 2),
            Background = !string.IsNullOrEmpty(m.TableName) ? (Brush)FindResource("PrimaryTint") : (Brush)FindResource("Surface2"),
            BorderBrush = !string.IsNullOrEmpty(m.TableName) ? (Brush)FindResource("PrimaryLine") : (Brush)FindResource("Stroke"),
            BorderThickness = new Thickness(1),
        };
        // Shows the table name when one is assigned; otherwise a completed match reads as finished
        // and an open one as having no table.
        var tableText = new TextBlock
        {
            Text = !string.IsNullOrEmpty(m.TableName) ? $"🎮 {m.TableName}" : (m.Status == "completed" ? "✓ Bitti" : "Masa Yok"),
            FontSize = 10.5,
            FontWeight = FontWeights.Bold,
            Foreground = !string.IsNullOrEmpty(m.TableName) ? (Brush)FindResource("Primary") : (Brush)FindResource("Ink2"),
        };
        tableBadge.Child = tableText;
        Grid.SetColumn(tableBadge, 1);
        topGrid.Children.Add(tableBadge);

        cardStack.Children.Add(topGrid);

        // Oyuncu 1 Yuvası
        FrameworkElement p1Slot = CreatePlayerSlot(m.Participant1Name, m.Score1, m.WinnerParticipantId == m.Participant1Id && m.Participant1Id != null);
        cardStack.Children.Add(p1Slot);

        // VS Satırı
        var vsText = new TextBlock
        {
            Text = "VS",
            FontSize = 10,
            FontWeight = FontWeights.Black,
            Foreground = (Brush)FindResource("Ink3"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 2),
        };
        cardStack.Children.Add(vsText);

        // Oyuncu 2 Yuvası
        FrameworkElement p2Slot = CreatePlayerSlot(m.Participant2Name, m.Score2, m.WinnerParticipantId == m.Participant2Id && m.Participant2Id != null);
        cardStack.Children.Add(p2Slot);

        // Eylem Butonları (Sadece bitmemiş ve iki oyuncusu belli maçlarda)
        if (m.Status != "completed" && m.Participant1Id != null && m.Participant2Id != null)
        {
            var actionsGrid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            actionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            actionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Masa Ata Butonu
            var btnAssignTable = new Wpf.Ui.Controls.Button
            {
                Content = "Masa Ata",
                FontSize = 11,
                Height = 28,
                Margin = new Thickness(0, 0, 4, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Appearance = Wpf.Ui.Controls.ControlAppearance.Secondary,
            };
            // The lambda captures this card's match DTO, which the dialog stores in
            // _selectedMatchForAction.
            btnAssignTable.Click += (_, _) =>
            {
                OpenAssignTableDialog(m);
            };
            Grid.SetColumn(btnAssignTable, 0);
            actionsGrid.Children.Add(btnAssignTable);

            // Skor Gir Butonu
            var btnScoreEntry = new Wpf.Ui.Controls.Button
            {
                Content = "Skor Gir",
                FontSize = 11,
                Height = 28,
                Margin = new Thickness(4, 0, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Appearance = Wpf.Ui.Controls.ControlAppearance.Primary,
            };
            btnScoreEntry.Click += (_, _) =>
            {
                OpenScoreEntryDialog(m);
            };
            Grid.SetColumn(btnScoreEntry, 1);
            actionsGrid.Children.Add(btnScoreEntry);

            cardStack.Children.Add(actionsGrid);
        }
        else if (m.Status == "completed" && !string.IsNullOrEmpty(m.WinnerName))
        {
            var winnerBadge = new Border
            {
                Background = (Brush)FindResource("PrimaryTint"),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6, 4, 6, 4),
                Margin = new Thickness(0, 8, 0, 0),
            };
            var winnerText = new TextBlock
            {
                Text = $"🏆 Kazanan: {m.WinnerName}",
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = (Brush)FindResource("Primary"),
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            winnerBadge.Child = winnerText;
            cardStack.Children.Add(winnerBadge);
        }

        card.Child = cardStack;
        return card;
    }

    /// <summary>
    /// Builds one name and score row; an empty name shows a dimmed placeholder, a null score shows
    /// "-", and the winner gets the tinted background and bold text.
    /// </summary>
    private FrameworkElement CreatePlayerSlot(string? name, int? score, bool isWinner)
    {
        var slot = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 5, 8, 5),
            Background = isWinner ? (Brush)FindResource("PrimaryTint") : (Brush)FindResource("Surface2"),
            BorderBrush = isWinner ? (Brush)FindResource("PrimaryLine") : System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(1),
        };

        var slotGrid = new Grid();
        slotGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        slotGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var nameText = new TextBlock
        {
            Text = !string.IsNullOrEmpty(name) ? name : "Bekleniyor (TBD)",
            FontWeight = isWinner ? FontWeights.Bold : FontWeights.SemiBold,
            FontSize = 12,
            Foreground = !string.IsNullOrEmpty(name) ? (Brush)FindResource("Ink") : (Brush)FindResource("Ink3"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(nameText, 0);
        slotGrid.Children.Add(nameText);

        var scoreText = new TextBlock
        {
            Text = score.HasValue ? score.Value.ToString() : "-",
            FontWeight = FontWeights.Black,
            FontSize = 13,
            Foreground = isWinner ? (Brush)FindResource("Primary") : (Brush)FindResource("Ink2"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        };
        Grid.SetColumn(scoreText, 1);
        slotGrid.Children.Add(scoreText);

        slot.Child = slotGrid;
        return slot;
    }

    /// <summary>
    /// Fills the TV tab from the same detail: names, prize pool, podium names with a placeholder
    /// until known, and the list of live matches.
    /// </summary>
    private void RenderTvScreen(TournamentDetailDto d)
    {
        TvGameName.Text = d.Game.ToUpperInvariant();
        TvTournamentName.Text = d.Name;
        TvPrizePool.Text = Money(d.PrizePool);

        // Kazanan Podyum Bilgilerini Güncelle
        TvWinner.Text = !string.IsNullOrEmpty(d.WinnerName) ? d.WinnerName! : "Belirleniyor...";
        TvRunnerUp.Text = !string.IsNullOrEmpty(d.RunnerUpName) ? d.RunnerUpName! : "Belirleniyor...";
        TvThird.Text = !string.IsNullOrEmpty(d.ThirdName) ? d.ThirdName! : "Belirleniyor...";

        // Ödül Hesaplaması: %70 - %20 - %10
        decimal winnerPrize = d.PrizePool * 0.70m;
        decimal runnerUpPrize = d.PrizePool * 0.20m;
        decimal thirdPrize = d.PrizePool * 0.10m;

        TvWinnerPrize.Text = "1.lik Ödülü: " + Money(winnerPrize);
        TvRunnerUpPrize.Text = "2.lik Ödülü: " + Money(runnerUpPrize);
        TvThirdPrize.Text = "3.lük Ödülü: " + Money(thirdPrize);

        // Canlı Maçlar
        var liveMatches = d.Matches
            .Where(m => m.Status != "completed" && m.Participant1Id.HasValue && m.Participant2Id.HasValue)
            .Select(m => new
            {
                RoundName = m.RoundName,
                Vs = m.Participant1Name + " vs " + m.Participant2Name,
                TableName = !string.IsNullOrEmpty(m.TableName) ? $"🎮 {m.TableName}" : "Masa Bekleniyor",
                Score = (m.Score1.HasValue && m.Score2.HasValue) ? $"{m.Score1} - {m.Score2}" : "0 - 0"
            })
            .ToList();

        // Live means not completed with both participants set; the score reads "0 - 0" unless both
        // scores exist, so Score1 2 with Score2 null still shows "0 - 0".
        TvLiveMatchesContainer.ItemsSource = liveMatches;
    }

    /// <summary>
    /// Sets the dot colour and the long status label; an unknown status is shown as its raw text in
    /// a neutral colour.
    /// </summary>
    private void UpdateStatusBadge(string status)
    {
        switch (status)
        {
            case "registration": // Kayıt Açık
                StatusDot.Foreground = (Brush)FindResource("StBusy");
                StatusLabel.Text = "Kayıtlar Açık";
                break;
            case "in_progress": // Devam Ediyor
                StatusDot.Foreground = (Brush)FindResource("Primary");
                StatusLabel.Text = "Turnuva Devam Ediyor";
                break;
            case "completed": // Tamamlandı
                StatusDot.Foreground = (Brush)FindResource("StBusy");
                StatusLabel.Text = "Tamamlandı (Şampiyon Belli)";
                break;
            case "cancelled": // İptal
                StatusDot.Foreground = (Brush)FindResource("Ink3");
                StatusLabel.Text = "İptal Edildi";
                break;
            default:
                StatusDot.Foreground = (Brush)FindResource("Ink3");
                StatusLabel.Text = status;
                break;
        }
    }

    /// <summary>
    /// Shorter labels used in picker entries; an unknown status passes through unchanged.
    /// </summary>
    private static string StatusTitle(string s) => s switch
    {
        "registration" => "Kayıt Açık",
        "in_progress" => "Oynanıyor",
        "completed" => "Tamamlandı",
        "cancelled" => "İptal Edildi",
        _ => s,
    };

    /// <summary>
    /// Resets the detail area when no tournament exists; with _currentDetail null, the action
    /// handlers that read it return early.
    /// </summary>
    private void ClearView()
    {
        _currentDetail = null;
        _participants.Clear();
        BracketRoundsContainer.Children.Clear();
        BracketEmptyPanel.Visibility = Visibility.Visible;
        BracketScrollViewer.Visibility = Visibility.Collapsed;

        StatusLabel.Text = "Turnuva Yok";
        GameNameLabel.Text = "—";
        KpiParticipants.Text = "0 Oyuncu";
        KpiEntryFee.Text = "0,00 ₺";
        KpiPrizePool.Text = "0,00 ₺";
        KpiHouseShare.Text = "0,00 ₺";
        KpiMatches.Text = "0 / 0";
    }

    // ==========================================
    // EYLEMLER (COMMANDS)
    // ==========================================

    private async void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        // With a selection only the detail is reloaded; without one the whole list is loaded,
        // which then selects a tournament.
        if (TournamentPicker.SelectedItem is TournamentPickerItem selected)
        {
            await LoadTournamentDetailAsync(selected.Id).ConfigureAwait(true);
        }
        else
        {
            await LoadTournamentsAsync().ConfigureAwait(true);
        }
    }

    private void OnTvModeClick(object sender, RoutedEventArgs e)
    {
        // Index 2 is the TV tab, as the next comment notes.
        MainTabs.SelectedIndex = 2; // TV Ekranı sekmesini aç
    }

    /// <summary>
    /// After confirmation it posts with no body; on failure the raw response text is shown, and on
    /// success both the detail and the list are reloaded so the picker label shows the new status.
    /// </summary>
    private async void OnGenerateBracketClick(object sender, RoutedEventArgs e)
    {
        // The count in the confirmation text comes from the last rendered detail, not from a fresh
        // request.
        if (_currentDetail is null) return;

        var res = MessageBox.Show(
            $"{_currentDetail.Participants.Count} kayıtlı oyuncu ile fikstür oluşturulup turnuva başlatılacak. Onaylıyor musunuz?",
            "Fikstürü Başlat", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (res != MessageBoxResult.Yes) return;

        try
        {
            var response = await _http.PostAsync($"/api/local/tournaments/{_currentDetail.Id}/generate-bracket", null).ConfigureAwait(true);
            if (!response.IsSuccessStatusCode)
            {
                MessageBox.Show("Fikstür oluşturulamadı: " + await response.Content.ReadAsStringAsync(),
                    "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            await LoadTournamentDetailAsync(_currentDetail.Id).ConfigureAwait(true);
            // Passing the current id keeps the same tournament selected after the list is rebuilt.
            await LoadTournamentsAsync(_currentDetail.Id).ConfigureAwait(true);
            MainTabs.SelectedIndex = 0; // Bracket sekmesine geç
        }
        catch (Exception ex)
        {
            MessageBox.Show("Fikstür başlatılırken hata: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void OnCancelTournamentClick(object sender, RoutedEventArgs e)
    {
        // Same pattern as bracket generation: confirm, post with no body, show the raw response
        // text on failure, then reload the detail and the list.
        if (_currentDetail is null) return;

        var res = MessageBox.Show(
            $"\"{_currentDetail.Name}\" iptal edilecek. Müşteri uygulamasında artık görünmez, bekleyen katılım istekleri reddedilir. Onaylıyor musunuz?",
            "Turnuvayı İptal Et", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (res != MessageBoxResult.Yes) return;

        try
        {
            var response = await _http.PostAsync($"/api/local/tournaments/{_currentDetail.Id}/cancel", null).ConfigureAwait(true);
            if (!response.IsSuccessStatusCode)
            {
                MessageBox.Show("Turnuva iptal edilemedi: " + await response.Content.ReadAsStringAsync(),
                    "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            await LoadTournamentDetailAsync(_currentDetail.Id).ConfigureAwait(true);
            await LoadTournamentsAsync(_currentDetail.Id).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Turnuva iptal edilirken hata: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // --- Turnuva Oluşturma Modalları ---
    private void OnOpenCreateTournament(object sender, RoutedEventArgs e)
    {
        // The date always uses tr-TR day and full month name, whatever the current culture is,
        // after the app name taken from BrandContext.
        NewTourName.Text = BrandContext.Current.AppName + " " + DateTime.Now.ToString("dd MMMM", new System.Globalization.CultureInfo("tr-TR")) + " E-Spor Turnuvası";
        // Defaults: 20 percent house cut and an entry fee of 100.
        NewTourCut.Value = 20;
        NewTourFee.Value = 100;
        NewTourGame.SelectedIndex = 0;
        ShowModal(ModalNewTournament);
    }

    private async void OnSaveNewTournament(object sender, RoutedEventArgs e)
    {
        // Errors from a previous attempt are cleared before validation, so only the current
        // problem is shown.
        ClearModalErrors();

        var name = NewTourName.Text?.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            ShowModalError(NewTourErrorText, "Lütfen turnuva adı giriniz.");
            return;
        }

        // The game falls back to a fixed title when no ComboBoxItem is selected; a null NumberBox
        // value falls back to the same defaults as when the dialog opened.
        var game = (NewTourGame.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "EA Sports FC 25";
        decimal fee = (decimal)(NewTourFee.Value ?? 100);
        decimal cut = (decimal)(NewTourCut.Value ?? 20);

        // The format is always single elimination, and the last argument is sent as null.
        var request = new CreateTournamentRequest(name, game, "single_elimination", fee, cut, null);

        try
        {
            var res = await _http.PostAsJsonAsync("/api/local/tournaments", request, Json).ConfigureAwait(true);
            if (!res.IsSuccessStatusCode)
            {
                // The server's "error" or "message" text is shown inside the modal instead of in a
                // message box.
                ShowModalError(NewTourErrorText, await ReadModalErrorAsync(res).ConfigureAwait(true));
                return;
            }

            var created = await res.Content.ReadFromJsonAsync<TournamentSummaryDto>(Json).ConfigureAwait(true);
            HideModals();
            // The id in the response selects the new tournament; a null body makes
            // LoadTournamentsAsync use the current or first item.
            await LoadTournamentsAsync(created?.Id).ConfigureAwait(true);
        }
        catch
        {
            ShowModalError(NewTourErrorText, "İşlem yapılamadı.");
        }
    }

    // --- Oyuncu Kaydı ---
    private void OnOpenAddParticipant(object sender, RoutedEventArgs e)
    {
        // Opens only with a loaded tournament and preloads the fee field with its entry fee.
        if (_currentDetail is null) return;

        PartNameBox.Text = string.Empty;
        PartPhoneBox.Text = string.Empty;
        PartFeeBox.Value = (double)_currentDetail.EntryFee;
        PartPayMethodBox.SelectedIndex = 0;

        ShowModal(ModalAddParticipant);
    }

    private async void OnSaveParticipant(object sender, RoutedEventArgs e)
    {
        ClearModalErrors();

        if (_currentDetail is null) return;

        var name = PartNameBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            ShowModalError(PartErrorText, "Lütfen oyuncu adı giriniz.");
            return;
        }

        var phone = PartPhoneBox.Text?.Trim();
        // The payment method comes from the item's Tag with "cash" as fallback; "free" forces the
        // fee to zero, so an entry fee of 100 is sent as 0.
        decimal fee = (decimal)(PartFeeBox.Value ?? (double)_currentDetail.EntryFee);
        var method = (PartPayMethodBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "cash";
        if (method == "free") fee = 0;

        // An empty phone is sent as null rather than as an empty string.
        var request = new RegisterParticipantRequest(name, string.IsNullOrEmpty(phone) ? null : phone, null, method, fee);

        try
        {
            var res = await _http.PostAsJsonAsync($"/api/local/tournaments/{_currentDetail.Id}/participants", request, Json).ConfigureAwait(true);
            if (!res.IsSuccessStatusCode)
            {
                ShowModalError(PartErrorText, await ReadModalErrorAsync(res).ConfigureAwait(true));
                return;
            }

            HideModals();
            // Only the detail is reloaded; the participant count and the prize pool KPIs update
            // from it.
            await LoadTournamentDetailAsync(_currentDetail.Id).ConfigureAwait(true);
        }
        catch
        {
            ShowModalError(PartErrorText, "İşlem yapılamadı.");
        }
    }

    // --- Modal hata mesajı yardımcıları ---
    private static void ShowModalError(TextBlock target, string message)
    {
        // Sets the text and makes the error line visible inside the open modal.
        target.Text = message;
        target.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Resets the error lines of both forms; called by ShowModal, HideModals and the save handlers
    /// before validation.
    /// </summary>
    private void ClearModalErrors()
    {
        NewTourErrorText.Text = string.Empty;
        NewTourErrorText.Visibility = Visibility.Collapsed;
        PartErrorText.Text = string.Empty;
        PartErrorText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Prefers a non-blank string "error" property, then "message"; a body that is not a JSON
    /// object or fails to parse gives the generic text.
    /// </summary>
    private static async Task<string> ReadModalErrorAsync(HttpResponseMessage res)
    {
        try
        {
            var payload = await res.Content.ReadFromJsonAsync<JsonElement>(Json).ConfigureAwait(true);
            if (payload.ValueKind == JsonValueKind.Object)
            {
                if (payload.TryGetProperty("error", out var err)
                    && err.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(err.GetString()))
                {
                    return err.GetString()!;
                }

                if (payload.TryGetProperty("message", out var msg)
                    && msg.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(msg.GetString()))
                {
                    return msg.GetString()!;
                }
            }
        }
        catch
        {
        }

        return "İşlem yapılamadı.";
    }

    private async void OnRemoveParticipantClick(object sender, RoutedEventArgs e)
    {
        // The participant comes from the clicked element's DataContext; any other sender returns
        // without action.
        if (sender is not FrameworkElement element || element.DataContext is not ParticipantVm vm || _currentDetail is null) return;

        var res = MessageBox.Show($"{vm.Name} adlı katılımcıyı turnuvadan çıkarmak istediğinize emin misiniz?",
                                   "Katılımcı Çıkar", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (res != MessageBoxResult.Yes) return;

        try
        {
            // A non-success status is ignored without a message and the list stays as it was.
            var response = await _http.DeleteAsync($"/api/local/tournaments/participants/{vm.Id}").ConfigureAwait(true);
            if (response.IsSuccessStatusCode)
            {
                await LoadTournamentDetailAsync(_currentDetail.Id).ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Katılımcı silinemedi: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Pays a participant's prize after confirmation, holding _prizePaymentInFlight for the whole
    /// request so neither a second click nor a silent refresh runs during it.
    /// </summary>
    private async void OnPayPrizeClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not ParticipantVm vm || _currentDetail is null)
            return;

        // `is not > 0` returns for null, zero or negative amounts, e.g. null or 0 stops here while
        // 150 continues.
        if (vm.PrizeAmount is not > 0) return;
        if (_prizePaymentInFlight) return;

        var confirm = MessageBox.Show(
            TournamentCashierText.PrizeConfirm(vm.Name, vm.PrizeAmountDisplay),
            "Ödül ödemesi",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        // The flag and the disabled button are set before the await, so a second click during the
        // network wait does nothing.
        _prizePaymentInFlight = true;
        element.IsEnabled = false;
        try
        {
            var response = await _http
                .PostAsync($"/api/local/tournaments/participants/{vm.Id}/pay-prize", null)
                .ConfigureAwait(true);

            if (response.IsSuccessStatusCode)
            {
                await LoadTournamentDetailAsync(_currentDetail.Id).ConfigureAwait(true);
                return;
            }

            // The API's "code" value, or null when unreadable, selects the failure text from
            // TournamentCashierText.
            var code = await ReadErrorCodeAsync(response).ConfigureAwait(true);
            MessageBox.Show(
                TournamentCashierText.PrizePayFailure(code),
                "Hata",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        catch (Exception)
        {
            // Bağlantı kaybı: ödemenin sonucu bilinmiyor
            MessageBox.Show(
                "Bağlantı hatası nedeniyle ödemenin tamamlanıp tamamlanmadığı bilinmiyor. Tekrar denemeden önce kasa hareketini kontrol edin.",
                "Hata",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // Reset in finally on success, on failure and on exceptions, so the button and the
            // silent refresh work again.
            _prizePaymentInFlight = false;
            element.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns the "code" property of a JSON object body, or null when the body has no such
    /// property, is not JSON or has an unsupported content type; other exceptions reach the
    /// caller's catch.
    /// </summary>
    private static async Task<string?> ReadErrorCodeAsync(HttpResponseMessage res)
    {
        try
        {
            var payload = await res.Content.ReadFromJsonAsync<JsonElement>(Json).ConfigureAwait(true);
            return payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("code", out var code)
                ? code.GetString()
                : null;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return null;
        }
    }

    // --- Masa Ataması ---
    private void OpenAssignTableDialog(TournamentMatchDto match)
    {
        // The match is kept for OnSaveAssignTable; the table picker keeps its last selection
        // between openings.
        _selectedMatchForAction = match;
        AssignMatchInfo.Text = $"{match.RoundName} · {match.Participant1Name} vs {match.Participant2Name}";
        // Automatic session start is cleared on each opening, so it has to be ticked again each
        // time.
        AutoStartSessionCheck.IsChecked = false;
        ShowModal(ModalAssignTable);
    }

    private async void OnSaveAssignTable(object sender, RoutedEventArgs e)
    {
        if (_selectedMatchForAction is null || _currentDetail is null) return;

        // The table list comes from LoadTablesAsync and is not reloaded here, so occupancy
        // reflects the moment the window loaded.
        var tbl = TablePicker.SelectedItem as TablePickerItem;
        if (tbl is null)
        {
            MessageBox.Show("Lütfen bir salon masası seçiniz.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // IsChecked is nullable, so the comparison with true sends false for both unchecked and
        // indeterminate.
        var req = new AssignMatchTableRequest(tbl.Id, AutoStartSessionCheck.IsChecked == true);

        try
        {
            var res = await _http.PostAsJsonAsync($"/api/local/tournaments/matches/{_selectedMatchForAction.Id}/assign-table", req, Json).ConfigureAwait(true);
            if (!res.IsSuccessStatusCode)
            {
                MessageBox.Show("Masa atanamadı: " + await res.Content.ReadAsStringAsync(), "Hata", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            HideModals();
            await LoadTournamentDetailAsync(_currentDetail.Id).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Masa atama hatası: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // --- Sonuç / Skor Kayıt ---
    private void OpenScoreEntryDialog(TournamentMatchDto match)
    {
        // Header and names fall back to placeholders; score boxes start from the recorded scores
        // or 0.
        _selectedMatchForAction = match;
        ScoreMatchHeader.Text = match.RoundName + " · " + (match.TableName ?? "Masa Atanmadı");
        ScoreP1Name.Text = match.Participant1Name ?? "1. Oyuncu";
        ScoreP2Name.Text = match.Participant2Name ?? "2. Oyuncu";
        ScoreP1Box.Value = match.Score1 ?? 0;
        ScoreP2Box.Value = match.Score2 ?? 0;

        ShowModal(ModalScoreEntry);
    }

    private async void OnSaveScore(object sender, RoutedEventArgs e)
    {
        if (_selectedMatchForAction is null || _currentDetail is null) return;

        // NumberBox values are doubles and the cast truncates, e.g. 2.7 becomes 2; a null value
        // becomes 0.
        int s1 = (int)(ScoreP1Box.Value ?? 0);
        int s2 = (int)(ScoreP2Box.Value ?? 0);

        // Ties are rejected before any request because an elimination match needs a winner, e.g.
        // 1-1 is blocked while 2-1 is sent.
        if (s1 == s2)
        {
            MessageBox.Show("Eleme turnuvalarında skor eşit olamaz. Lütfen uzatma veya penaltı sonucunu belirleyiniz.",
                            "Beraberlik Olamaz", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var req = new RecordMatchScoreRequest(s1, s2);

        try
        {
            var res = await _http.PostAsJsonAsync($"/api/local/tournaments/matches/{_selectedMatchForAction.Id}/score", req, Json).ConfigureAwait(true);
            if (!res.IsSuccessStatusCode)
            {
                MessageBox.Show("Skor kaydedilemedi: " + await res.Content.ReadAsStringAsync(), "Hata", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            HideModals();
            await LoadTournamentDetailAsync(_currentDetail.Id).ConfigureAwait(true);
            // The list is reloaded as well because a final score can change the tournament status
            // shown in the picker label.
            await LoadTournamentsAsync(_currentDetail.Id).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Skor kaydetme hatası: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // --- Modal Kapatma / Açma Altyapısı ---
    private void OnCloseModals(object sender, RoutedEventArgs e)
    {
        // Closes without saving; the same path runs when Enter is pressed with a modal open.
        HideModals();
    }

    private void ShowModal(Border modal)
    {
        // Collapsing all four modals first means only the requested one is visible inside the
        // overlay.
        ClearModalErrors();
        ModalNewTournament.Visibility = Visibility.Collapsed;
        ModalAddParticipant.Visibility = Visibility.Collapsed;
        ModalAssignTable.Visibility = Visibility.Collapsed;
        ModalScoreEntry.Visibility = Visibility.Collapsed;

        modal.Visibility = Visibility.Visible;
        // A visible overlay is also what makes the silent refresh and the Enter key handler treat
        // a modal as open.
        OverlayContainer.Visibility = Visibility.Visible;
    }

    private void HideModals()
    {
        ClearModalErrors();
        // Only the overlay is hidden; the inner modal stays visible but unseen until the next
        // ShowModal collapses it, and clearing the match makes later saves return early.
        OverlayContainer.Visibility = Visibility.Collapsed;
        _selectedMatchForAction = null;
    }

    private void OnParticipantSearchChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Reapplies the filter on each keystroke.
        ApplyParticipantFilter();
    }

    private void ApplyParticipantFilter()
    {
        // The query is trimmed and lowercased; an empty query rebinds the live
        // ObservableCollection so later rebuilds show directly.
        var q = ParticipantSearchBox.Text?.Trim().ToLowerInvariant() ?? "";
        if (string.IsNullOrEmpty(q))
        {
            ParticipantsListView.ItemsSource = _participants;
            return;
        }
        // Names match case-insensitively while phones are searched for the lowercased query as
        // written; the result is a snapshot list, so RenderTournament calls this method again
        // after each rebuild.
        ParticipantsListView.ItemsSource = _participants.Where(p =>
            p.Name.ToLowerInvariant().Contains(q) || p.Phone.Contains(q)).ToList();
    }
}
