/*
 * Loads two saved settings from the local service, a points program and a visit-count discount
 * program, and mirrors them into editable forms. Each save button is enabled only when the service
 * reports online, the saved copy was read, no save is running, and the form differs from the saved
 * copy. Every form edit re-runs UpdatePointsPreview or UpdateVisitForm, which parse a candidate
 * and recompute the dirty flag against the saved payload. A save goes through
 * SaveWithApprovalAsync, which marks the window busy, rechecks the connection, may try a save
 * without approval, and otherwise opens an approval dialog whose callback posts the request. The
 * result redisplays the saved program, reloads it on a revision conflict while keeping the form,
 * or shows an error; the per-program revision numbers are sent back as the base revision of the
 * next save.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>
/// Sadakat ayarları: (1) puan kazanma oranı ve puanın harcamadaki değeri,
/// (2) ziyaret sayısına göre indirim kademeleri. Kayıtlı değerler yerel kasa
/// servisinden okunur; kayıt internet bağlantısı ister ve gerekirse
/// onaylayanın kendi onay koduyla yapılır.
/// </summary>
public partial class LoyaltyWindow
{
    /// <summary>
    /// Base address shared by both HTTP clients; every request path below is relative to it.
    /// </summary>
    private const string LocalApi = "http://127.0.0.1:9477";

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching, and are used for
    /// every read and every POST body.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Decimals are shown with the Turkish comma separator, e.g. 0.01m is written as "0,01";
    /// LoyaltySettingsContract.TryParseNumber reads them back.
    /// </summary>
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Client for reads (status, programs, approvers); after 10 seconds a request fails with
    /// TaskCanceledException, which the load methods catch.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(LocalApi),
        Timeout = TimeSpan.FromSeconds(10),
    };

    /// <summary>
    /// Client for every POST, including approval-code changes, so a write waits up to 45 seconds
    /// before PostAsync reports the service as not reached.
    /// </summary>
    private readonly HttpClient _saveHttp = new()
    {
        BaseAddress = new Uri(LocalApi),
        Timeout = TimeSpan.FromSeconds(45),
    };

    /// <summary>
    /// Bound to VisitTiersItems; OnTierRowsChanged hooks each added row's PropertyChanged so that
    /// edits inside a row also refresh the visit form.
    /// </summary>
    private readonly ObservableCollection<VisitTierRow> _tierRows = [];

    /// <summary>
    /// Set only by RefreshOnlineAsync; false disables both save buttons.
    /// </summary>
    private bool _online;
    /// <summary>
    /// True while SaveWithApprovalAsync runs; it blocks a second save and disables both buttons.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// True only after the last GET of the points program succeeded; a failed read keeps the points
    /// save disabled until the window is reopened.
    /// </summary>
    private bool _pointsLoaded;
    private bool _visitLoaded;
    /// <summary>
    /// Revision the form is based on; 0 when the service returned no program. It is sent as the
    /// base revision with the next save.
    /// </summary>
    private int _pointsRevision;
    private int _visitRevision;
    /// <summary>
    /// Saved values after default filling, used as the baseline for the dirty check; null when the
    /// read failed.
    /// </summary>
    private LoyaltyProgramPayload? _savedPoints;
    private VisitDiscountProgramPayload? _savedVisit;
    /// <summary>
    /// Recomputed on every form update by comparing the parsed form with the saved payload.
    /// </summary>
    private bool _pointsDirty;
    private bool _visitDirty;

    public LoyaltyWindow()
    {
        // Checked and changed events can fire while the XAML is being built, before the named
        // controls exist, which is why the update methods return early when a control is still
        // null.
        InitializeComponent();
        WindowSizingHelper.FitToWorkArea(this);
        Language = XmlLanguage.GetLanguage("tr-TR");
        // The subscription below is made while the collection is still empty, so every row ever
        // added passes through OnTierRowsChanged and gets its change hook.
        VisitTiersItems.ItemsSource = _tierRows;
        _tierRows.CollectionChanged += OnTierRowsChanged;
        // StationToken is an init property set by the caller's object initializer, which runs
        // after this constructor, so the header and first loads wait for Loaded.
        Loaded += OnWindowLoaded;
        // Both clients live as long as the window and are disposed only when it closes.
        Closed += (_, _) =>
        {
            _http.Dispose();
            _saveHttp.Dispose();
        };
    }

    public string? StationToken { get; init; }

    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        // The auth header goes on both clients; removing it first keeps a single value if Loaded
        // fires again. Without a token no header is sent.
        if (!string.IsNullOrWhiteSpace(StationToken))
        {
            foreach (var client in new[] { _http, _saveHttp })
            {
                client.DefaultRequestHeaders.Remove("X-Edge-Auth");
                client.DefaultRequestHeaders.Add("X-Edge-Auth", StationToken);
            }
        }

        // Connection state is read first so that the button updates done by the two loads already
        // see the correct online flag; the loads run one after the other.
        await RefreshOnlineAsync();
        await LoadPointsAsync(replaceForm: true);
        await LoadVisitAsync(replaceForm: true);
    }

    // =====================================================================
    // İnternet
    // =====================================================================

    /// <summary>Bulut'un yerel yansıması ayar için gerekli; kapalıysa kaydet düğmeleri durur.</summary>
    private async Task RefreshOnlineAsync()
    {
        // Starts as online, so a status reply without a boolean "online" field counts as online.
        // Only an exception marks the window offline: unreachable service, timeout, non-success
        // status, or unreadable JSON.
        var online = true;
        try
        {
            var status = await _http.GetFromJsonAsync<JsonElement>("/api/local/status", Json);
            if (status.ValueKind == JsonValueKind.Object
                && status.TryGetProperty("online", out var value)
                && (value.ValueKind is JsonValueKind.True or JsonValueKind.False))
                online = value.GetBoolean();
        }
        catch
        {
            online = false;
        }
        _online = online;
        OfflineNotice.Visibility = online ? Visibility.Collapsed : Visibility.Visible;
        UpdateSaveButtons();
    }

    private async void OnRecheckConnection(object sender, RoutedEventArgs e)
    {
        // The button stays disabled during the check so repeated clicks cannot start overlapping
        // status requests.
        RecheckBtn.IsEnabled = false;
        try
        {
            await RefreshOnlineAsync();
            // Only success is reported here; the offline case is already shown by OfflineNotice.
            if (_online)
                SetStatus("Bağlantı var — ayarlar kaydedilebilir.", StatusKind.Success);
        }
        finally
        {
            RecheckBtn.IsEnabled = true;
        }
    }

    /// <summary>Kaydet düğmelerinin durumu; kapalıyken gerekçe düğmenin ipucunda.</summary>
    private void UpdateSaveButtons()
    {
        // Called from handlers that can run while the XAML is still loading, before the buttons
        // exist.
        if (PointsSaveBtn is null || VisitSaveBtn is null)
            return;
        PointsSaveBtn.IsEnabled = _online && _pointsLoaded && !_busy && _pointsDirty;
        VisitSaveBtn.IsEnabled = _online && _visitLoaded && !_busy && _visitDirty;
        // The tooltip explains a disabled button, but no reason exists for the busy state, so
        // during a save the disabled buttons show no tooltip.
        PointsSaveBtn.ToolTip = SaveButtonReason(_pointsLoaded, _pointsDirty);
        VisitSaveBtn.ToolTip = SaveButtonReason(_visitLoaded, _visitDirty);
    }

    private string? SaveButtonReason(bool loaded, bool dirty)
    {
        // Reasons are checked in order online, loaded, dirty; for example, when offline and
        // unread, only the connection message is shown.
        if (!_online) return "İnternet bağlantısı gerekli";
        if (!loaded) return "Kayıtlı ayar okunamadı — pencereyi yeniden açın";
        if (!dirty) return "Değişiklik yok — kayıtlı ayar formdakiyle aynı";
        return null;
    }

    // =====================================================================
    // Sadakat puanı
    // =====================================================================

    private async Task LoadPointsAsync(bool replaceForm)
    {
        // Any exception, including one thrown while filling the form, leads to the unread state,
        // in which saving stays disabled.
        try
        {
            var program = await _http.GetFromJsonAsync<LoyaltyProgramDto>("/api/local/loyalty/program", Json);
            ShowSavedPoints(program, replaceForm);
            // Set only after ShowSavedPoints, whose own button refresh still sees the old flag;
            // the UpdateSaveButtons call at the end applies the new value.
            _pointsLoaded = true;
        }
        catch
        {
            _pointsLoaded = false;
            // Clearing the baseline makes the dirty check run against null until a later read
            // succeeds.
            _savedPoints = null;
            SetStatusBadge(PointsStatusText, PointsStatusDot, "Okunamadı", "StWarn");
            PointsSavedText.Text = "Sadakat puanı ayarları alınamadı.";
            PointsSavedText.SetResourceReference(TextBlock.ForegroundProperty, "StWarn");
            UpdatePointsPreview();
        }
        UpdateSaveButtons();
    }

    private void ShowSavedPoints(LoyaltyProgramDto? program, bool replaceForm)
    {
        // A missing program or a non-positive value falls back to defaults: 1 point per currency
        // unit, 0.01 per point, minimum 100 points. For example, PointsPerCurrency 0 is shown and
        // compared as 1.
        var isActive = program?.IsActive ?? false;
        var perCurrency = program?.PointsPerCurrency is > 0m ? program.PointsPerCurrency : 1m;
        var pointValue = program?.PointValue is > 0m ? program.PointValue : 0.01m;
        var minPoints = program?.MinPointsToRedeem is > 0 ? program.MinPointsToRedeem : 100;
        _pointsRevision = program?.Revision ?? 0;
        // The baseline stores the values after default filling, the same ones written to the form,
        // so a freshly loaded form is not dirty.
        _savedPoints = new LoyaltyProgramPayload(perCurrency, pointValue, minPoints, isActive);

        SetStatusBadge(PointsStatusText, PointsStatusDot, isActive ? "Açık" : "Kapalı",
            isActive ? "StBusy" : "Ink3");
        PointsSavedText.SetResourceReference(TextBlock.ForegroundProperty, "Ink3");
        PointsSavedText.Text = $"Kayıtlı: {(isActive ? "açık" : "kapalı")} · "
                               + $"{LoyaltySettingsContract.RateText(perCurrency, pointValue)} · "
                               + $"en az {minPoints} puanda kullanılır";

        // With replaceForm false (after a conflict), only the badge, summary, baseline and
        // revision are refreshed; the user's edits stay in the inputs.
        if (replaceForm)
        {
            PointsActiveToggle.IsChecked = isActive;
            // "0.####" keeps at most four decimals and drops trailing zeros, so 2.50m becomes
            // "2,5".
            PointsPerCurrencyInput.Text = perCurrency.ToString("0.####", Turkish);
            PointValueInput.Text = pointValue.ToString("0.####", Turkish);
            // Minimum points are written without grouping, matching the invariant integer parse in
            // ReadPointsForm.
            MinPointsInput.Text = minPoints.ToString(CultureInfo.InvariantCulture);
            // Whatever RatePresetFor returns goes through SelectRateOption, which chooses a radio
            // button and shows or hides the custom rate panel.
            SelectRateOption(LoyaltySettingsContract.RatePresetFor(perCurrency, pointValue));
        }

        UpdatePointsPreview();
    }

    /// <summary>Kayıtlı orana uyan hazır seçenek işaretlenir; uymuyorsa özel oran alanları gösterilir.</summary>
    private void SelectRateOption(int? preset)
    {
        // Only 1, 3 and 5 have preset buttons; any other value, null included, selects the custom
        // option.
        var option = preset switch
        {
            1 => RatePreset1,
            3 => RatePreset3,
            5 => RatePreset5,
            _ => RateCustom,
        };
        option.IsChecked = true;
        CustomRatePanel.Visibility = option == RateCustom ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnRatePresetChecked(object sender, RoutedEventArgs e)
    {
        // This handler can fire during XAML loading before the inputs exist; those calls are
        // ignored.
        if (CustomRatePanel is null || PointsPerCurrencyInput is null || PointValueInput is null)
            return;
        // A button whose Tag parses as an integer is a preset; for example, Tag "3" writes 3
        // points and 0,01 into the inputs. Any other sender, such as the custom option, only shows
        // the panel and keeps the current values.
        if (sender is RadioButton button
            && button.Tag is string tag
            && int.TryParse(tag, NumberStyles.Integer, CultureInfo.InvariantCulture, out var per))
        {
            // Hazır seçenek her zaman 1 puanın değeri 0,01 TL ile eşleşir.
            PointsPerCurrencyInput.Text = per.ToString(CultureInfo.InvariantCulture);
            PointValueInput.Text = 0.01m.ToString("0.####", Turkish);
            CustomRatePanel.Visibility = Visibility.Collapsed;
        }
        else
        {
            CustomRatePanel.Visibility = Visibility.Visible;
        }
        UpdatePointsPreview();
    }

    private void OnPointsFormChanged(object sender, RoutedEventArgs e) => UpdatePointsPreview();

    /// <summary>
    /// Runs after every points edit: it updates the dimming and switch note, recomputes the dirty
    /// flag and buttons, and then shows either the validation error or a worked example of the
    /// rate.
    /// </summary>
    private void UpdatePointsPreview()
    {
        if (PointsExampleText is null || PointsBody is null || PointsClosedNote is null
            || PointsDirtyText is null)
            return;

        var isActive = PointsActiveToggle.IsChecked == true;
        // A disabled program only dims the body; its fields stay editable.
        PointsBody.Opacity = isActive ? 1 : 0.6;

        // The saved active state is null when the program could not be read; ProgramSwitchNote
        // returns null when no note should be shown, which hides the note.
        var closed = LoyaltySettingsContract.ProgramSwitchNote(
            _savedPoints?.IsActive, isActive, "Program kapalı — hesap kapanışında puan yazılmaz. Açmak için anahtarı açıp Kaydet'e basın.");
        PointsClosedNote.Text = closed ?? "";
        PointsClosedNote.Visibility = closed is null ? Visibility.Collapsed : Visibility.Visible;

        // The dirty flag is computed before validation, so a numeric form that fails validation
        // can still count as changed; unparsable text yields a null candidate.
        _pointsDirty = LoyaltySettingsContract.IsLoyaltyFormDirty(_savedPoints, TryReadPointsCandidate());
        PointsDirtyText.Visibility = _pointsDirty ? Visibility.Visible : Visibility.Collapsed;
        // Button state is refreshed before the early return below, so it stays current while the
        // preview shows an error; OnSavePoints validates again before sending.
        UpdateSaveButtons();

        var error = ReadPointsForm(out var candidate);
        if (error is not null)
        {
            PointsExampleText.Text = error;
            PointsExampleText.SetResourceReference(TextBlock.ForegroundProperty, "StWarn");
            return;
        }

        PointsExampleText.SetResourceReference(TextBlock.ForegroundProperty, "Primary");
        // candidate is non-null here because ReadPointsForm returned no error.
        PointsExampleText.Text = $"{LoyaltySettingsContract.ExampleText(candidate!.PointsPerCurrency, candidate.PointValue)}"
                                 + $" · en az {candidate.MinPointsToRedeem} puanda kullanılır";
    }

    /// <summary>Formu alan alan; hata varsa Türkçe sebep döner, payload null kalır.</summary>
    private string? ReadPointsForm(out LoyaltyProgramPayload? payload)
    {
        // Fields are checked in order and the first failure is returned. Minimum points must be a
        // plain integer, so "1.000" is rejected because NumberStyles.Integer allows no group
        // separators.
        payload = null;
        if (!LoyaltySettingsContract.TryParseNumber(PointsPerCurrencyInput.Text, out var perCurrency))
            return "\"1 TL harcamada kaç puan\" bir sayı olmalı (ör. 1).";
        if (!LoyaltySettingsContract.TryParseNumber(PointValueInput.Text, out var pointValue))
            return "\"1 puanın değeri\" bir sayı olmalı (ör. 0,01).";
        if (!int.TryParse(MinPointsInput.Text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var minPoints))
            return "\"En az kaç puanla kullanılır\" tam sayı olmalı (ör. 100).";

        var candidate = new LoyaltyProgramPayload(perCurrency, pointValue, minPoints, PointsActiveToggle.IsChecked == true);
        // Range rules come from ValidateLoyalty, the same check used before every save.
        var error = LoyaltySettingsContract.ValidateLoyalty(candidate);
        if (error is not null)
            return error;

        payload = candidate;
        return null;
    }

    /// <summary>Formda sayı varsa adayı döndürür (sayı değilse null) — 'kaydedildiği gibi' karşılaştırması için.</summary>
    private LoyaltyProgramPayload? TryReadPointsCandidate()
    {
        // Parses like ReadPointsForm but skips ValidateLoyalty, so out-of-range values such as a
        // negative minimum still produce a candidate for the dirty check.
        if (!LoyaltySettingsContract.TryParseNumber(PointsPerCurrencyInput.Text, out var perCurrency)
            || !LoyaltySettingsContract.TryParseNumber(PointValueInput.Text, out var pointValue)
            || !int.TryParse(MinPointsInput.Text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var minPoints))
            return null;
        return new LoyaltyProgramPayload(perCurrency, pointValue, minPoints, PointsActiveToggle.IsChecked == true);
    }

    private async void OnSavePoints(object sender, RoutedEventArgs e)
    {
        // The form is validated again at click time, because the button state depends only on the
        // dirty flag, not on validity.
        var error = ReadPointsForm(out var payload);
        if (error is not null)
        {
            SetStatus(error, StatusKind.Error);
            return;
        }

        // The revision is copied before any await, and the request builder closes over this copy,
        // so every attempt in this save sends the revision the form was based on.
        var baseRevision = _pointsRevision;
        var outcome = await SaveWithApprovalAsync(
            ApprovalPromptSite.LoyaltyProgramSave,
            title: "Sadakat puanı ayarı",
            subtitle: payload!.IsActive
                ? $"{LoyaltySettingsContract.ExampleText(payload.PointsPerCurrency, payload.PointValue)} — onaylayanı seçin, kendi onay kodunu girsin."
                : "Sadakat puanı KAPATILACAK — onaylayanı seçin, kendi onay kodunu girsin.",
            path: "/api/local/loyalty/program",
            buildRequest: (approval, operationId) =>
                new LoyaltyProgramSaveRequest(payload, baseRevision, approval, operationId));
        // Null means the save never completed: another save is running, the service is offline,
        // the approver list failed or was empty, or the dialog closed without a result. All of
        // these except the busy case have already set a status.
        if (outcome is null)
            return;

        switch (outcome.Kind)
        {
            case SaveKind.Saved:
            {
                var saved = TryReadProgram<LoyaltyProgramDto>(outcome.Program);
                // A returned program is used only if it holds positive values; otherwise the saved
                // state is read again from the service.
                if (saved is { PointsPerCurrency: > 0, PointValue: > 0 })
                    ShowSavedPoints(saved, replaceForm: true);
                else
                    await LoadPointsAsync(replaceForm: true);
                // ShowSavedPoints has just set the revision from the returned program;
                // NextBaseRevision then combines the reply's revision with that value, so this
                // line has to run after the display update.
                _pointsRevision = LoyaltySettingsContract.NextBaseRevision(outcome.Revision, _pointsRevision);
                SetStatus($"Sadakat puanı ayarı kaydedildi (onaylayan: {outcome.ApproverName}).", StatusKind.Success);
                break;
            }
            case SaveKind.Conflict:
                // On a conflict the service copy is reloaded without touching the inputs, so the
                // user can save again on top of the current revision. If that reload fails, saving
                // stays disabled.
                await LoadPointsAsync(replaceForm: false);
                _pointsRevision = LoyaltySettingsContract.NextBaseRevision(outcome.Revision, _pointsRevision);
                SetStatus("Bu ayar başka yerden değişmiş; güncel hali yüklendi, değişikliğiniz formda duruyor.", StatusKind.Warning);
                break;
            default:
                SetStatus(outcome.Error ?? "Sadakat puanı ayarı kaydedilmedi.", StatusKind.Error);
                break;
        }
    }

    // =====================================================================
    // Ziyaret indirimi
    // =====================================================================

    private async Task LoadVisitAsync(bool replaceForm)
    {
        // Mirrors LoadPointsAsync: a failure clears the baseline and disables saving, and the flag
        // is set after the display so that the final button refresh sees it.
        try
        {
            var program = await _http.GetFromJsonAsync<VisitDiscountProgramDto>("/api/local/visit-discount/program", Json);
            ShowSavedVisit(program, replaceForm);
            _visitLoaded = true;
        }
        catch
        {
            _visitLoaded = false;
            _savedVisit = null;
            SetStatusBadge(VisitStatusText, VisitStatusDot, "Okunamadı", "StWarn");
            VisitSavedText.Text = "Ziyaret indirimi ayarları alınamadı.";
            VisitSavedText.SetResourceReference(TextBlock.ForegroundProperty, "StWarn");
            UpdateVisitForm();
        }
        UpdateSaveButtons();
    }

    private void ShowSavedVisit(VisitDiscountProgramDto? program, bool replaceForm)
    {
        var isActive = program?.IsActive ?? false;
        // Tiers are sorted by visit number for display, baseline and form. For example, saved
        // tiers {3: 10%, 1: 5%} are summarized as "1. ziyaret %5 · 3. ziyaret %10".
        var tiers = (program?.Tiers ?? []).OrderBy(t => t.VisitNumber).ToList();
        _visitRevision = program?.Revision ?? 0;
        // A missing HoldLastTier counts as false in the baseline, the summary and the toggle
        // alike.
        _savedVisit = new VisitDiscountProgramPayload(
            isActive, program?.HoldLastTier ?? false,
            tiers.Select(t => new VisitDiscountTierPayload(t.VisitNumber, t.DiscountPercent)).ToList());

        SetStatusBadge(VisitStatusText, VisitStatusDot, isActive ? "Açık" : "Kapalı",
            isActive ? "StBusy" : "Ink3");
        VisitSavedText.SetResourceReference(TextBlock.ForegroundProperty, "Ink3");
        var rule = tiers.Count == 0
            ? "kademe yok"
            : string.Join(" · ", tiers.Select(t => $"{t.VisitNumber}. ziyaret %{t.DiscountPercent.ToString("0.##", Turkish)}"));
        VisitSavedText.Text = $"Kayıtlı: {(isActive ? "açık" : "kapalı")}"
                              + $"{(program?.HoldLastTier == true ? ", son kademede kalır" : "")} · "
                              + rule;

        if (replaceForm)
        {
            VisitActiveToggle.IsChecked = isActive;
            HoldLastTierToggle.IsChecked = program?.HoldLastTier ?? false;
            // The baseline is already set at this point, so the UpdateVisitForm calls triggered by
            // each Clear and Add compare against the new saved state.
            _tierRows.Clear();
            foreach (var tier in tiers)
                _tierRows.Add(new VisitTierRow
                {
                    VisitText = tier.VisitNumber.ToString(CultureInfo.InvariantCulture),
                    PercentText = tier.DiscountPercent.ToString("0.##", Turkish),
                });
        }

        UpdateVisitForm();
    }

    private void OnVisitFormChanged(object sender, RoutedEventArgs e) => UpdateVisitForm();

    private void OnTierRowsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Rows added later get the change hook, and removed rows lose it, so edits to a deleted
        // row no longer refresh the form.
        foreach (var row in e.NewItems?.OfType<VisitTierRow>() ?? [])
            row.PropertyChanged += OnTierRowChanged;
        foreach (var row in e.OldItems?.OfType<VisitTierRow>() ?? [])
            row.PropertyChanged -= OnTierRowChanged;
        UpdateVisitForm();
    }

    private void OnTierRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the two text fields affect the form; other property notifications are ignored.
        if (e.PropertyName == nameof(VisitTierRow.VisitText) || e.PropertyName == nameof(VisitTierRow.PercentText))
            UpdateVisitForm();
    }

    /// <summary>
    /// Runs after any visit edit, toggle, or row add or remove; it updates the dimming, switch
    /// note, empty-list hint, dirty flag and buttons, but performs no validation.
    /// </summary>
    private void UpdateVisitForm()
    {
        if (VisitBody is null || VisitClosedNote is null || VisitDirtyText is null || VisitEmptyText is null)
            return;

        var isActive = VisitActiveToggle.IsChecked == true;
        VisitBody.Opacity = isActive ? 1 : 0.6;

        var closed = LoyaltySettingsContract.ProgramSwitchNote(
            _savedVisit?.IsActive, isActive, "Program kapalı — ziyaret indirimi uygulanmaz.");
        VisitClosedNote.Text = closed ?? "";
        VisitClosedNote.Visibility = closed is null ? Visibility.Collapsed : Visibility.Visible;
        // The empty hint depends on the row count, so it stays hidden while only blank rows exist.
        VisitEmptyText.Visibility = _tierRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        _visitDirty = LoyaltySettingsContract.IsVisitFormDirty(_savedVisit, TryReadVisitCandidate());
        VisitDirtyText.Visibility = _visitDirty ? Visibility.Visible : Visibility.Collapsed;
        UpdateSaveButtons();
    }

    /// <summary>Formda okunabilen satırlarla aday program (kademe sayıları tutarsız olsa bile oluşur); sayı alanı bozuksa null.</summary>
    private VisitDiscountProgramPayload? TryReadVisitCandidate()
    {
        var tiers = new List<VisitDiscountTierPayload>();
        // Rows are read in form order and are not sorted; blank rows are skipped, so adding an
        // empty row alone does not make the form dirty.
        foreach (var row in _tierRows.Where(r => !r.IsBlank))
        {
            if (!row.TryRead(out var visit, out var percent))
                return null;
            tiers.Add(new VisitDiscountTierPayload(visit, percent));
        }
        return new VisitDiscountProgramPayload(
            VisitActiveToggle.IsChecked == true, HoldLastTierToggle.IsChecked == true, tiers);
    }

    private void OnAddTier(object sender, RoutedEventArgs e)
    {
        // Muhtemel sıradaki kademe: en yüksek numara + 1 (100 sınırında tutulur).
        var next = _tierRows.Select(r => r.TryRead(out var v, out _) ? v : 0).DefaultIfEmpty(0).Max() + 1;
        // With rows 1 and 3 the next number is 4; an unreadable row counts as 0, and an empty list
        // gives 1. When rows already reach 100 the cap writes 100 again, giving a second row with
        // the same number.
        _tierRows.Add(new VisitTierRow { VisitText = Math.Min(next, 100).ToString(CultureInfo.InvariantCulture) });
    }

    private void OnRemoveTier(object sender, RoutedEventArgs e)
    {
        // Each remove button carries its row in Tag; removing the row also unhooks it through
        // OnTierRowsChanged.
        if (sender is FrameworkElement { Tag: VisitTierRow row })
            _tierRows.Remove(row);
    }

    private string? ReadVisitForm(out VisitDiscountProgramPayload? payload)
    {
        // Same row reading as TryReadVisitCandidate, but it returns a message for an unreadable
        // row and then applies ValidateVisitDiscount, which only the save path runs.
        payload = null;
        var tiers = new List<VisitDiscountTierPayload>();
        foreach (var row in _tierRows.Where(r => !r.IsBlank))
        {
            if (!row.TryRead(out var visit, out var percent))
                return "Her kademede ziyaret numarası (tam sayı) ve indirim yüzdesi olmalı.";
            tiers.Add(new VisitDiscountTierPayload(visit, percent));
        }

        var candidate = new VisitDiscountProgramPayload(
            VisitActiveToggle.IsChecked == true, HoldLastTierToggle.IsChecked == true, tiers);
        var error = LoyaltySettingsContract.ValidateVisitDiscount(candidate);
        if (error is not null)
            return error;

        payload = candidate;
        return null;
    }

    private async void OnSaveVisit(object sender, RoutedEventArgs e)
    {
        var error = ReadVisitForm(out var payload);
        if (error is not null)
        {
            SetStatus(error, StatusKind.Error);
            return;
        }

        // The revision is captured before the await, for the same reason as in OnSavePoints.
        var baseRevision = _visitRevision;
        var tierCount = payload!.Tiers?.Count ?? 0;
        var outcome = await SaveWithApprovalAsync(
            ApprovalPromptSite.VisitDiscountProgramSave,
            title: "Ziyaret indirimi ayarı",
            subtitle: payload.IsActive
                ? $"{tierCount} kademe{(payload.HoldLastTier == true ? ", son kademede kalır" : "")} — onaylayanı seçin, kendi onay kodunu girsin."
                : "Ziyaret indirimi KAPATILACAK — onaylayanı seçin, kendi onay kodunu girsin.",
            path: "/api/local/visit-discount/program",
            buildRequest: (approval, operationId) =>
                new VisitDiscountProgramSaveRequest(payload, baseRevision, approval, operationId));
        if (outcome is null)
            return;

        switch (outcome.Kind)
        {
            case SaveKind.Saved:
            {
                var saved = TryReadProgram<VisitDiscountProgramDto>(outcome.Program);
                // Unlike the points path, any program that deserializes is accepted; only a
                // missing or malformed one triggers a fresh read.
                if (saved is not null)
                    ShowSavedVisit(saved, replaceForm: true);
                else
                    await LoadVisitAsync(replaceForm: true);
                // Must follow ShowSavedVisit, which has just set the revision from the returned
                // program.
                _visitRevision = LoyaltySettingsContract.NextBaseRevision(outcome.Revision, _visitRevision);
                SetStatus($"Ziyaret indirimi ayarı kaydedildi (onaylayan: {outcome.ApproverName}).", StatusKind.Success);
                break;
            }
            case SaveKind.Conflict:
                // The inputs are kept, and the baseline and revision move to the service's current
                // state.
                await LoadVisitAsync(replaceForm: false);
                _visitRevision = LoyaltySettingsContract.NextBaseRevision(outcome.Revision, _visitRevision);
                SetStatus("Bu ayar başka yerden değişmiş; güncel hali yüklendi, değişikliğiniz formda duruyor.", StatusKind.Warning);
                break;
            default:
                SetStatus(outcome.Error ?? "Ziyaret indirimi ayarı kaydedilmedi.", StatusKind.Error);
                break;
        }
    }

    // =====================================================================
    // Onaysız / onaylı kayıt ve onay penceresi
    // =====================================================================

    /// <summary>Onay sormadan kaydetmeyi dener; sunucu onay isterse null döner ve onaylı yola geçilir.</summary>
    private async Task<SaveOutcome?> SaveWithoutApprovalAsync(string path, Func<ProgramApproval, string, object> buildRequest)
    {
        // The request is built with approver id 0 and no code, under a fresh operation id that the
        // later approved attempts do not reuse.
        var reply = await PostAsync(_saveHttp, path, buildRequest(new ProgramApproval(0L, null), Guid.NewGuid().ToString("N")));
        // An unreached service is returned as a failure, so the caller stops here and no approval
        // dialog is opened.
        if (!reply.Reached)
            return new SaveOutcome(SaveKind.Failed,
                Error: "Kasa servisinden cevap alınamadı — ayar kaydedilmemiş olabilir. Kaydet'e yeniden basın.");

        var code = ReadString(reply.Body, "code");
        // Success is decided by status 200 alone; the program and revision fields may be missing,
        // in which case the caller reads the program again.
        if (reply.Status == 200)
            return new SaveOutcome(SaveKind.Saved, Program: ReadObject(reply.Body, "program"),
                Revision: ReadInt(reply.Body, "revision"), ApproverName: "onay sorulmadı — işletme ayarı");
        // Only the two approval codes return null; every other error ends the save here without
        // showing the dialog.
        switch (code)
        {
            case "revision_conflict":
                return new SaveOutcome(SaveKind.Conflict, Revision: ReadInt(reply.Body, "currentRevision"));
            case "APPROVAL_REQUIRED":
            case "APPROVAL_INVALID":
                // Onay gerekiyor — çağıran onaylı yola geçer.
                return null;
            default:
                return new SaveOutcome(SaveKind.Failed,
                    Error: ReadString(reply.Body, "error") ?? $"Ayar kaydedilmedi (HTTP {reply.Status}).");
        }
    }

    /// <summary>Aynı anda tek kayıt; meşgulken null döner, kayıt süresince kaydet düğmeleri kapalı.</summary>
    private async Task<SaveOutcome?> SaveWithApprovalAsync(
        ApprovalPromptSite site, string title, string subtitle,
        string path, Func<ProgramApproval, string, object> buildRequest)
    {
        // The busy check and set happen on the UI thread before any await, so a second click
        // cannot start a parallel save.
        if (_busy)
            return null;
        SetBusy(true);
        try
        {
            return await RunApprovedSaveAsync(site, title, subtitle, path, buildRequest);
        }
        finally
        {
            // The busy flag is cleared even when the save throws, so the buttons are re-enabled.
            SetBusy(false);
        }
    }

    private async Task<SaveOutcome?> RunApprovedSaveAsync(
        ApprovalPromptSite site, string title, string subtitle,
        string path, Func<ProgramApproval, string, object> buildRequest)
    {
        // The connection is checked again at save time, since the flag may be out of date since
        // the last check.
        await RefreshOnlineAsync();
        if (!_online)
        {
            SetStatus("İnternet bağlantısı gerekli — ayar kaydedilmedi, değişiklik formda duruyor.", StatusKind.Warning);
            return null;
        }

        // Whether the unapproved attempt is made depends on ApprovalPromptsContext; a non-null
        // result there, whether success, conflict or failure, ends the save.
        if (ApprovalPromptsContext.TriesWithoutApproval(site))
        {
            var unapproved = await SaveWithoutApprovalAsync(path, buildRequest);
            if (unapproved is not null)
                return unapproved;
        }

        // A null list has already reported its error; an empty list means no approver is defined,
        // and the dialog would have no one to offer.
        var approvers = await LoadApproversAsync();
        if (approvers is null)
            return null;
        if (approvers.Count == 0)
        {
            SetStatus("Bu kasada onay verebilecek yönetici tanımlı değil (kasa PIN'i olan yönetici/sahip gerekir).", StatusKind.Warning);
            return null;
        }

        // One operation id per dialog, reused by every Onayla attempt, so a retry after a lost
        // reply carries the same id as the first try.
        var operationId = Guid.NewGuid().ToString("N");
        var codeGuidance = new ApprovalCodeGuidance(approvers.Select(a => a.Id), true);
        SaveOutcome? outcome = null;
        RemoteApprovalDialog? dialog = null;

        // The callback sets outcome and returns true exactly when the save ended (saved, conflict,
        // or other error). Otherwise it returns false with a message and leaves outcome null, so
        // the user can try again in the same dialog.
        dialog = new RemoteApprovalDialog(title, subtitle, approvers,
            async (approverId, code) =>
            {
                // The approver's name is looked up for the success message, with a generic label
                // when the id is not in the list.
                var approverName = approvers.FirstOrDefault(a => a.Id == approverId)?.Name ?? "Onaylayan";
                var reply = await PostAsync(_saveHttp, path,
                    buildRequest(new ProgramApproval(approverId, code), operationId));
                if (!reply.Reached)
                    return new ApprovalAttempt(false,
                        "Kasa servisinden cevap alınamadı — ayar kaydedilmemiş olabilir. Onayla'ya yeniden basın; aynı işlem iki kez uygulanmaz.");

                var errorCode = ReadString(reply.Body, "code");
                var error = ReadString(reply.Body, "error");
                if (reply.Status == 200)
                {
                    outcome = new SaveOutcome(SaveKind.Saved, Program: ReadObject(reply.Body, "program"),
                        Revision: ReadInt(reply.Body, "revision"), ApproverName: approverName);
                    return new ApprovalAttempt(true);
                }
                switch (errorCode)
                {
                    case "revision_conflict":
                        outcome = new SaveOutcome(SaveKind.Conflict,
                            Revision: ReadInt(reply.Body, "currentRevision"));
                        return new ApprovalAttempt(true);
                    case "APPROVAL_INVALID":
                        return new ApprovalAttempt(false,
                            ReadInt(reply.Body, "remainingAttempts") is { } left ? $"{error} Kalan deneme: {left}." : error);
                    case "APPROVAL_LOCKED":
                        // retryAfterSeconds goes through WaitText, so 125 seconds is shown as "3
                        // dk".
                        return new ApprovalAttempt(false, ReadInt(reply.Body, "retryAfterSeconds") is { } wait
                            ? "Çok fazla hatalı onay denemesi. Yaklaşık " + WaitText(wait) + " sonra tekrar deneyin."
                            : error);
                    case "APPROVAL_CODE_NOT_SET":
                        // The message for an approver without a code comes from codeGuidance,
                        // which CodeWasSet updates after a code is set in this dialog.
                        return new ApprovalAttempt(false, codeGuidance.CodeNotSet(approverId, approverName));
                    case "APPROVAL_REQUIRED":
                        return new ApprovalAttempt(false, error);
                    case "offline":
                    case "CLOUD_ERROR":
                        return new ApprovalAttempt(false, error + " Bağlantı gelince Onayla'ya yeniden basın.");
                    default:
                        // Unknown error codes end the dialog as a failure rather than allowing a
                        // retry.
                        outcome = new SaveOutcome(SaveKind.Failed,
                            Error: error ?? $"Ayar kaydedilmedi (HTTP {reply.Status}).");
                        return new ApprovalAttempt(true);
                }
            },
            approver =>
            {
                // The closure runs only after the constructor has returned and dialog is assigned,
                // which is why dialog is declared earlier as null and used with the null-forgiving
                // operator.
                var notice = OpenApprovalCodeDialog(dialog!, approvers, approver);
                if (notice is not null)
                    codeGuidance.CodeWasSet(notice.PersonId);
                return notice;
            })
        { Owner = this };

        // ShowDialog blocks until the dialog closes; outcome holds whatever the last callback set.
        dialog.ShowDialog();
        if (outcome is null)
            SetStatus("Kayıt yapılmadı — değişiklik formda duruyor.", StatusKind.Info);
        return outcome;
    }

    /// <summary>Onay kodu belirleme penceresi; kod belirlenirse not döner, iptalde null.</summary>
    private ApprovalCodeSetNotice? OpenApprovalCodeDialog(
        Window owner, IReadOnlyList<ApproverOption> people, ApproverOption preselected)
    {
        // The callback posts the new code, the repeated code, the current code and a password for
        // the chosen user; a failure returns the server's message and the field it names.
        var dialog = new ApprovalCodeDialog(people, preselected,
            async (userId, password, currentCode, code, repeat) =>
            {
                var reply = await PostAsync(_saveHttp, "/api/local/approval-code",
                    new ApprovalCodeSetRequest(userId, password, code, repeat, currentCode));
                if (!reply.Reached)
                    return new ApprovalCodeAttempt(false, "Kasa servisinden cevap alınamadı — tekrar deneyin.");
                return reply.Status == 200
                    ? new ApprovalCodeAttempt(true)
                    : new ApprovalCodeAttempt(false,
                        ReadString(reply.Body, "error") ?? $"Onay kodu belirlenemedi (HTTP {reply.Status}).",
                        ReadString(reply.Body, "field"));
            })
        { Owner = owner };

        // A notice is returned only when the dialog closes with true and a person is selected;
        // cancelling returns null, and codeGuidance is not updated.
        return dialog.ShowDialog() == true && dialog.Person is { } person
            ? new ApprovalCodeSetNotice($"{person.Name}: onay kodu belirlendi. Yeni kodu girip Onayla'ya basın.", person.Id)
            : null;
    }

    /// <summary>Onay verebilecek kişiler okunur. null = liste alınamadı.</summary>
    private async Task<IReadOnlyList<ApproverOption>?> LoadApproversAsync()
    {
        try
        {
            // A reply of the wrong shape returns an empty list, which the caller reports as "no
            // approvers". Only the listed exception types return null; other exceptions propagate.
            var reply = await _http.GetFromJsonAsync<JsonElement>("/api/local/loyalty/approvers", Json);
            if (reply.ValueKind != JsonValueKind.Object
                || !reply.TryGetProperty("approvers", out var list)
                || list.ValueKind != JsonValueKind.Array)
                return Array.Empty<ApproverOption>();
            // Entries that are not objects, or whose id is missing or not positive, are dropped,
            // and a missing name becomes "—".
            return list.EnumerateArray()
                .Where(a => a.ValueKind == JsonValueKind.Object)
                .Select(a => new ApproverOption(
                    ReadLong(a, "id") ?? 0,
                    ReadString(a, "name") ?? "—",
                    ReadBool(a, "isCurrent")))
                .Where(a => a.Id > 0)
                .ToList();
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or JsonException)
        {
            SetStatus("Onaylayan listesi alınamadı: " + error.Message, StatusKind.Error);
            return null;
        }
    }

    // =====================================================================
    // Yerel servise POST (ham gövde)
    // =====================================================================

    private static async Task<LocalReply> PostAsync(HttpClient client, string path, object body)
    {
        try
        {
            // body is typed as object, so its runtime type is passed explicitly to serialize the
            // actual request record.
            using var response = await client.PostAsync(path, JsonContent.Create(body, body.GetType(), options: Json));
            JsonElement payload;
            try
            {
                // An empty or non-JSON body becomes a default element, on which every Read helper
                // returns null; the HTTP status is still reported.
                payload = await response.Content.ReadFromJsonAsync<JsonElement>(Json);
            }
            catch (Exception error) when (error is JsonException or NotSupportedException)
            {
                payload = default;
            }
            // Any HTTP status counts as reached; only transport failures and timeouts are reported
            // as unreached.
            return new LocalReply((int)response.StatusCode, payload, true);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
        {
            // Status 0 and a default body go with Reached false; callers check Reached before
            // reading either.
            return new LocalReply(0, default, false);
        }
    }

    // =====================================================================
    // JSON yardımcıları
    // =====================================================================

    private static string? ReadString(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object
        && body.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Only a JSON true gives true; a missing field, false, or a string "true" all give false.
    /// </summary>
    private static bool ReadBool(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object
        && body.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// A number that is fractional or outside the int range gives null, just like a missing field.
    /// </summary>
    private static int? ReadInt(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object
        && body.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt32(out var number)
            ? number
            : null;

    private static long? ReadLong(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object
        && body.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt64(out var number)
            ? number
            : null;

    /// <summary>
    /// Clone gives an element that does not depend on the reply's parsed document, so the program
    /// can be deserialized later.
    /// </summary>
    private static JsonElement? ReadObject(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object
        && body.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.Object
            ? value.Clone()
            : null;

    /// <summary>
    /// Returns null when there is no program or its JSON does not match T; both save paths then
    /// read the program again.
    /// </summary>
    private static T? TryReadProgram<T>(JsonElement? program) where T : class
    {
        if (program is not { } element)
            return null;
        try
        {
            return JsonSerializer.Deserialize<T>(element, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // =====================================================================
    // Durum satırı / meşguliyet
    // =====================================================================

    /// <summary>"Bekleyin N dk" — belirsiz zaman cümlesi yerine görünen sayı.</summary>
    private static string WaitText(int seconds)
    {
        // Minutes are rounded up: 60 seconds gives "1 dk", 61 gives "2 dk". Below a minute, zero
        // or a negative value is shown as "1 sn".
        if (seconds >= 60)
            return $"{(int)Math.Ceiling(seconds / 60.0)} dk";
        return $"{Math.Max(1, seconds)} sn";
    }

    private void SetBusy(bool busy)
    {
        // Every change of the busy flag refreshes both buttons at once.
        _busy = busy;
        UpdateSaveButtons();
    }

    /// <summary>Rozet metni ve noktası aynı fırça anahtarıyla boyanır.</summary>
    private static void SetStatusBadge(TextBlock text, System.Windows.Shapes.Ellipse dot, string label, string brushKey)
    {
        // Resource references follow the brush keys, so the badge recolors if the resource
        // changes.
        text.Text = label;
        text.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        dot.SetResourceReference(System.Windows.Shapes.Ellipse.FillProperty, brushKey);
    }

    private void SetStatus(string message, StatusKind kind)
    {
        StatusText.Text = message;
        // Info and any other value use the neutral brush.
        StatusText.SetResourceReference(TextBlock.ForegroundProperty, kind switch
        {
            StatusKind.Success => "StBusy",
            StatusKind.Warning => "StWarn",
            StatusKind.Error => "StExpired",
            _ => "Ink2",
        });
    }

    // =====================================================================
    // Son raporlar / hatırlatma
    // =====================================================================

    private void OnOpenLoyaltyReport(object sender, RoutedEventArgs e) => OpenPanel("/reports?tab=loyalty");

    private void OnOpenLoyaltyReminders(object sender, RoutedEventArgs e) => OpenPanel("/settings?tab=loyalty");

    private void OpenPanel(string path)
    {
        // The owner is read before Close; if it is not a MainWindow, the window just closes and no
        // panel opens.
        var owner = Owner as MainWindow;
        Close();
        owner?.OpenManagementPanel(path);
    }

    private void OnOpenCafeQr(object sender, RoutedEventArgs e)
    {
        // The token is passed on so the child window can authenticate its own requests.
        new CafeQrWindow { Owner = this, StationToken = StationToken }.ShowDialog();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    // =====================================================================
    // İç tipler
    // =====================================================================

    private sealed record SaveOutcome(
        SaveKind Kind,
        JsonElement? Program = null,
        int? Revision = null,
        string? Error = null,
        string? ApproverName = null);

    /// <summary>
    /// Reached false means no HTTP reply arrived, in which case Status is 0 and Body is default.
    /// </summary>
    private sealed record LocalReply(int Status, JsonElement Body, bool Reached);

    /// <summary>
    /// Conflict means the base revision was out of date; Failed covers every other unsuccessful
    /// reply.
    /// </summary>
    private enum SaveKind
    {
        Saved = 0,
        Conflict = 1,
        Failed = 2,
    }

    /// <summary>
    /// Decides which brush SetStatus uses for the status line.
    /// </summary>
    private enum StatusKind
    {
        Info = 0,
        Success = 1,
        Warning = 2,
        Error = 3,
    }
}
