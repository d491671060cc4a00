/*
 * Hosts the tariff edit form, the guarded exits that protect unsaved editor work, the row actions
 * (duplicate, activate or deactivate, archive) and the read-only weekly price grid. The form is
 * filled from a TariffFormDraft and read back into one. That second read is both the dirty-check
 * baseline and the save payload. Saving runs parse, confirm, send, then reload and reselect. While
 * a request is in flight, the shared _busy flag blocks other actions and the background poll.
 * Every path that leaves an editor calls ConfirmLeaveEditorsAsync first. Each close path ends in
 * CloseForm or ClosePlan, which apply any row update the poll held back.
 */
using System.Net;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalteTor.Edge.Shared;
using WpfApp = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfMessageBox = System.Windows.MessageBox;

namespace RalteTor.Edge.UI;

public partial class TariffsWindow
{
    // ---- Form ----

    /// <summary>Baseline of the open form for the dirty check; null when closed.</summary>
    private TariffFormDraft? _formOriginal;

    /// <summary>The tariff the form edits; null for a new tariff.</summary>
    private long? _formTariffId;

    /// <summary>
    /// The form counts as open only while its pane is the visible one, because ShowPane keeps
    /// exactly one pane visible.
    /// </summary>
    private bool IsFormOpen => FormPane.Visibility == Visibility.Visible;

    /// <summary>The form or the schedule plan editor is open (one editor at a time).</summary>
    private bool IsEditorOpen => IsFormOpen || IsPlanOpen;

    /// <summary>
    /// async void because it is an event handler. Exceptions from the awaited guard are not
    /// observed by a caller.
    /// </summary>
    private async void OnNewTariff(object sender, RoutedEventArgs e)
    {
        // With nothing open, no confirmation is needed. With an editor open, a Cancel answer or a
        // failed save keeps the current editor and aborts the new tariff.
        if (IsEditorOpen && !await ConfirmLeaveEditorsAsync()) return;

        // A null id makes TrySaveAsync POST a new tariff instead of PUT to an existing one.
        _formTariffId = null;
        FormTitle.Text = "Yeni Tarife";
        FormSub.Text = "Kaydedildiğinde bu cihazda hemen geçerli olur, ardından cloud'a gönderilir.";
        PopulateForm(TariffFormDraft.NewDefault());
        ShowPane(FormPane);
        FormName.Focus();
    }

    /// <summary>
    /// Opens the form only when a row is selected. The id is kept so the save goes to that tariff.
    /// </summary>
    private void OnEditTariff(object sender, RoutedEventArgs e)
    {
        if (_selected is not { } row) return;

        _formTariffId = row.Model.Id;
        FormTitle.Text = "Tarifeyi Düzenle";
        FormSub.Text = row.Model.Name;

        PopulateForm(TariffFormDraft.From(row.Model));
        ShowPane(FormPane);
        FormName.Focus();
    }

    /// <summary>
    /// Writes every control from the draft and resets the category picks and the error panel. It
    /// then records the dirty-check baseline.
    /// </summary>
    private void PopulateForm(TariffFormDraft draft)
    {
        // Setting the type combo below raises SelectionChanged. The flag stops OnFormTypeChanged
        // from clearing fields during this programmatic fill.
        _populatingForm = true;
        FormName.Text = draft.Name;
        // If the draft's type has no matching item, SelectByTag falls back to the first item in
        // the combo.
        SelectByTag(FormType, draft.Type);
        FormActive.IsChecked = draft.IsActive;
        FormRate.Text = draft.Rate;
        FormOpeningFee.Text = draft.OpeningFee;
        FormMinimumMinutes.Text = draft.MinimumMinutes;
        FormDuration.Text = draft.DurationMinutes;
        FormIncrementMinutes.Text = draft.IncrementMinutes;
        FormIncrementPrice.Text = draft.IncrementPrice;
        FormMinCharge.Text = draft.MinCharge;
        SelectByTag(FormRoundingType, draft.RoundingType);
        FormRoundingStep.Text = draft.RoundingStep;

        // The category list is rebuilt from the loaded categories on each fill. A draft id that is
        // not among _categories produces no entry and is lost on save.
        FormCategories.ItemsSource = _categories.Select(c => new CategoryPickVm
        {
            Id = c.Id,
            Name = c.Name,
            IsSelected = draft.CategoryIds.Contains(c.Id),
        }).ToList();
        FormCategoriesEmpty.Visibility = _categories.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        ClearFormErrors();
        // Visibility is applied here directly because the type-change handler was suppressed
        // above.
        ApplyTypeVisibility(draft.Type);
        _populatingForm = false;
        // The baseline is read back from the controls rather than taken from the draft. Any
        // normalisation the controls apply (combo fallback, category filtering) is then already in
        // it, so an untouched form compares equal.
        _formOriginal = ReadForm(); // baseline for the dirty check
    }

    /// <summary>
    /// Runs only for operator changes of the tariff type.
    /// </summary>
    private void OnFormTypeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_populatingForm) return;

        // With no tagged item selected, the type defaults to "hourly". ReadForm uses the same
        // default, so both agree.
        var type = SelectedTag(FormType, "hourly");
        var visible = TariffFormDraft.VisibleFieldsFor(type);
        // ReadForm reads every box whether it is shown or not. Clearing a field the new type hides
        // keeps its old value out of the draft and out of the save.
        if (!visible.ShowDuration) FormDuration.Text = string.Empty;
        if (!visible.ShowIncrement)
        {
            FormIncrementMinutes.Text = string.Empty;
            FormIncrementPrice.Text = string.Empty;
        }
        ApplyTypeVisibility(type);
    }

    /// <summary>
    /// Sets the rate label and shows or hides the duration and increment blocks for the type. It
    /// does not change field values.
    /// </summary>
    private void ApplyTypeVisibility(string type)
    {
        var visible = TariffFormDraft.VisibleFieldsFor(type);
        FormRateLabel.Text = visible.RateLabel + " *";
        DurationBlock.Visibility = visible.ShowDuration ? Visibility.Visible : Visibility.Collapsed;
        IncrementBlock.Visibility = visible.ShowIncrement ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Builds a draft from the current controls, turning null text into empty strings. Only
    /// categories whose checkbox is ticked are included. If the picker has no item source, the list
    /// is empty.
    /// </summary>
    private TariffFormDraft ReadForm() => new()
    {
        Name = FormName.Text ?? string.Empty,
        Type = SelectedTag(FormType, "hourly"),
        IsActive = FormActive.IsChecked == true,
        Rate = FormRate.Text ?? string.Empty,
        OpeningFee = FormOpeningFee.Text ?? string.Empty,
        MinimumMinutes = FormMinimumMinutes.Text ?? string.Empty,
        DurationMinutes = FormDuration.Text ?? string.Empty,
        IncrementMinutes = FormIncrementMinutes.Text ?? string.Empty,
        IncrementPrice = FormIncrementPrice.Text ?? string.Empty,
        MinCharge = FormMinCharge.Text ?? string.Empty,
        RoundingType = SelectedTag(FormRoundingType, "up"),
        RoundingStep = FormRoundingStep.Text ?? string.Empty,
        CategoryIds = (FormCategories.ItemsSource as IEnumerable<CategoryPickVm>)
                      ?.Where(c => c.IsSelected).Select(c => c.Id).ToList() ?? new List<long>(),
    };

    /// <summary>
    /// Dirty means the form is open, has a baseline, and the current controls differ from it by
    /// SameAs. With a closed form or no baseline, the result is false.
    /// </summary>
    private bool IsFormDirty() => IsFormOpen && _formOriginal is { } original && !ReadForm().SameAs(original);

    /// <summary>
    /// Resets form state but leaves pane visibility alone. Callers choose the next pane themselves.
    /// </summary>
    private void CloseForm()
    {
        _formOriginal = null;
        _formTariffId = null;
        ClearFormErrors();
        // Reconcile defers updates to the selected row while an editor is open, so closing the
        // form is when that held-back update is applied.
        FlushDeferredRowUpdate();
    }

    /// <summary>
    /// Applies a poll update that was held back while an editor was open on
    /// that row.
    /// </summary>
    private void FlushDeferredRowUpdate()
    {
        // Takes the pending update and clears it before applying, so the same update is never
        // applied twice.
        if (_deferredRowUpdate is not { } pending) return;
        _deferredRowUpdate = null;
        pending.Row.Update(pending.Model);
    }

    /// <summary>
    /// Hides the error panel and clears its text.
    /// </summary>
    private void ClearFormErrors()
    {
        FormErrorText.Text = string.Empty;
        FormErrorPanel.Visibility = Visibility.Collapsed;
    }

    private void ShowFormError(string message)
    {
        FormErrorText.Text = message;
        FormErrorPanel.Visibility = Visibility.Visible;
        // Each error shown to the operator is also logged, wrapped in an InvalidOperationException
        // so it carries the message.
        UiLog.Error(nameof(TariffsWindow) + ".FormError", new InvalidOperationException(message));
    }

    /// <summary>
    /// Asks for confirmation only when the form is dirty. A clean form closes at once.
    /// </summary>
    private void OnCancelForm(object sender, RoutedEventArgs e)
    {
        if (IsFormDirty()
            && WpfMessageBox.Show("Kaydedilmemiş değişiklikler var.\n\nDeğişiklikleri atmak istediğinize emin misiniz?",
                                  "Değişiklikleri at", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        CloseForm();
        // Falls back to the selected tariff's view, or the empty pane when no tariff is selected
        // (for example after a new-tariff form).
        if (_selected is not null) RenderView(_selected); else ShowPane(EmptyPane);
    }

    /// <summary>
    /// The returned bool is only used by the guarded exits, so the button handler discards it.
    /// </summary>
    private async void OnSaveForm(object sender, RoutedEventArgs e) => await TrySaveAsync();

    /// <summary>
    /// Validate → save → refresh → select: one cycle shared by the save button
    /// and the "save and continue" branch of guarded exits.
    /// </summary>
    private async Task<bool> TrySaveAsync()
    {
        // Refuses to start while another request is in flight. This prevents double submits from
        // repeated clicks.
        if (_busy) return false;

        var parsed = ReadForm().Parse();
        if (!parsed.Ok)
        {
            // Show every problem; focus the first one's field.
            ShowFormError(string.Join("\n", parsed.Errors.Select(err => err.Message).Distinct()));
            // Only the first error's field gets focus. FocusField ignores fields without an input.
            FocusField(parsed.Errors[0].Field);
            return false;
        }

        var draft = parsed.Draft!;
        // With a baseline, the draft decides whether the opening fee change needs confirmation.
        // Without one, any positive opening fee asks. For example, a fee of 5 with no baseline
        // prompts, while a fee of 0 does not.
        if (_formOriginal?.NeedsOpeningFeeConfirmation(draft) ?? draft.OpeningFee > 0)
        {
            if (WpfMessageBox.Show(
                    "Açılış ücreti her hesaba EK biner — taban ücreti mi kastettiniz?\n\nDevam edilsin mi?",
                    "Açılış ücreti", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return false;
            }
        }

        // Set only after validation and confirmations pass. The finally block below restores it on
        // every path from here, including early returns.
        _busy = true;
        BtnSave.IsEnabled = false;
        // The original button content is kept so the finally block can put it back after the
        // temporary saving text.
        var savedContent = BtnSave.Content;
        BtnSave.Content = "Kaydediliyor…";
        ClearFormErrors();

        try
        {
            // An existing id means PUT to that tariff. A null id means POST to create a new one.
            var response = _formTariffId is { } id
                ? await _http.PutAsJsonAsync($"/api/local/tariffs/{id}", draft, Json)
                : await _http.PostAsJsonAsync("/api/local/tariffs", draft, Json);

            if (!response.IsSuccessStatusCode)
            {
                // A non-success response keeps the form open with the Core's message, so the
                // operator can correct it and retry.
                ShowFormError(await ReadErrorAsync(response));
                return false;
            }

            // The response body may deserialize to null. ReloadAndSelectAsync then only reloads
            // the list and selects nothing.
            var saved = await response.Content.ReadFromJsonAsync<TariffManageView?>(Json);
            // The form is closed before the reload, so the baseline is cleared and any deferred
            // row update is applied before rows are rebuilt.
            CloseForm();
            await ReloadAndSelectAsync(saved);
            return true;
        }
        catch (Exception ex)
        {
            // Covers connection failures, timeouts and unreadable JSON. The form and its content
            // stay as they were.
            UiLog.Error(nameof(TariffsWindow) + ".Save", ex);
            ShowFormError("Kaydedilemedi — Core çalışıyor mu?");
            return false;
        }
        finally
        {
            _busy = false;
            BtnSave.IsEnabled = true;
            BtnSave.Content = savedContent;
        }
    }

    /// <summary>
    /// Focuses the input control belonging to <paramref name="field"/>. A
    /// field without an input lands in the error panel only.
    /// </summary>
    private void FocusField(string field)
    {
        // The keys match the field names parse errors report. Any other key maps to null and
        // nothing is focused.
        var target = field switch
        {
            "name" => FormName,
            "rate" => FormRate,
            "openingFee" => FormOpeningFee,
            "minimumMinutes" => FormMinimumMinutes,
            "durationMinutes" => FormDuration,
            "incrementMinutes" => FormIncrementMinutes,
            "incrementPrice" => FormIncrementPrice,
            "minCharge" => FormMinCharge,
            "roundingStep" => FormRoundingStep,
            _ => null,
        };
        target?.Focus();
    }

    /// <summary>
    /// Reloads everything, then re-selects the saved tariff. It matches by row key first and falls
    /// back to the local id, so a row is found even if its key changed.
    /// </summary>
    private async Task ReloadAndSelectAsync(TariffManageView? saved)
    {
        await LoadAllAsync();

        // With no saved model, the reload still runs but the selection and pane are left as they
        // were.
        if (saved is null) return;
        var key = TariffRowKey.Of(saved);
        var row = _rows.FirstOrDefault(r => r.Key == key)
                  ?? _rows.FirstOrDefault(r => r.Model.Id == saved.Id);
        if (row is null) return;

        _selected = row;
        // RestoreSelection sets the list selection under the _syncingSelection guard, so
        // OnTariffSelected does not react. RenderView then draws the pane directly.
        RestoreSelection(row);
        RenderView(row);
    }

    // ---- duplicate / active-archive ----

    private async void OnDuplicateTariff(object sender, RoutedEventArgs e)
    {
        // Does nothing without a selection or while a request is in flight.
        if (_selected is not { } row || _busy) return;

        // The dialog starts from the current name and suggests it with a copy suffix. Only a true
        // dialog result continues.
        var dialog = new TariffNameDialog(row.Model.Name, row.Model.Name + " - Kopya") { Owner = this };
        if (dialog.ShowDialog() != true) return;

        await PostActionAsync($"/api/local/tariffs/{row.Model.Id}/duplicate",
                              new { name = dialog.TariffName });
    }

    /// <summary>
    /// Deactivating asks for confirmation. Activating proceeds directly.
    /// </summary>
    private async void OnToggleActive(object sender, RoutedEventArgs e)
    {
        if (_selected is not { } row || _busy) return;

        var model = row.Model;
        if (model.IsActive
            && WpfMessageBox.Show(
                $"'{model.Name}' tarifesi pasife alınacak.\n\nYeni oturumlarda artık sunulmayacak. AÇIK masaların fiyatı DEĞİŞMEZ — onlar açılışta belirlenen fiyatla kapanır.\n\nDevam edilsin mi?",
                "Tarifeyi pasife al", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // The endpoint follows the current state: an active tariff is deactivated, an inactive one
        // activated.
        var action = model.IsActive ? "deactivate" : "activate";
        await PostActionAsync($"/api/local/tariffs/{model.Id}/{action}", null);
    }

    /// <summary>
    /// Archiving always asks for confirmation, whatever the tariff's state.
    /// </summary>
    private async void OnArchiveTariff(object sender, RoutedEventArgs e)
    {
        if (_selected is not { } row || _busy) return;

        var model = row.Model;

        // Archive is one-way; say so in the dialog itself.
        var confirmed = WpfMessageBox.Show(
            $"'{model.Name}' tarifesi ARŞİVLENECEK.\n\nTarife listelerden kalkar ve bir daha düzenlenemez. Geçmiş hesaplar ve raporlar bozulmaz; açık masalar etkilenmez.\n\nBu işlem geri alınamaz. Devam edilsin mi?",
            "Tarifeyi arşivle", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirmed != MessageBoxResult.Yes) return;

        await PostActionAsync($"/api/local/tariffs/{model.Id}/archive", null);
    }

    /// <summary>
    /// Sends a POST for a row action and, on success, reloads and re-selects the returned tariff.
    /// Unlike the form save, errors appear in a message box because no editor pane is open.
    /// </summary>
    private async Task PostActionAsync(string url, object? body)
    {
        // Holding _busy keeps the poll and other actions out until the request and reload finish.
        // The finally block always clears it.
        _busy = true;
        try
        {
            // A null body sends a POST without content. Otherwise the object is sent as JSON with
            // the shared options.
            HttpResponseMessage response = body is null
                ? await _http.PostAsync(url, content: null)
                : await _http.PostAsJsonAsync(url, body, Json);

            if (!response.IsSuccessStatusCode)
            {
                WpfMessageBox.Show(await ReadErrorAsync(response), "İşlem tamamlanamadı",
                                   MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var saved = await response.Content.ReadFromJsonAsync<TariffManageView?>(Json);
            await ReloadAndSelectAsync(saved);
        }
        catch (Exception ex)
        {
            UiLog.Error(nameof(TariffsWindow) + ".Action", ex);
            WpfMessageBox.Show("İşlem tamamlanamadı — Core çalışıyor mu?", "Bağlantı yok",
                               MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>Pulls the Core's typed error string out of the response.</summary>
    private static async Task<string> ReadErrorAsync(HttpResponseMessage response)
    {
        // True only when the body is a JSON object whose "error" property holds a non-empty
        // string. GetString throws if the property is not a string; that exception lands in the
        // caller's catch.
        static bool HasUsableMessage(System.Text.Json.JsonElement body, out string message)
        {
            message = string.Empty;
            return body.ValueKind == System.Text.Json.JsonValueKind.Object
                && body.TryGetProperty("error", out var error)
                && (message = error.GetString() ?? string.Empty).Length > 0;
        }

        // A 403 returns a fixed permission message without reading the body.
        if (response.StatusCode == HttpStatusCode.Forbidden) return "Bu işlem için yetkiniz yok.";

        try
        {
            // For example, {"error":"x"} returns "x". Bodies such as {"error":""}, an array, or
            // non-JSON fall through to the generic text.
            var body = await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>(Json);
            if (HasUsableMessage(body, out var message)) return message;
        }
        catch
        {
            // An unreadable body falls through to the generic text.
        }
        return "İşlem tamamlanamadı. Lütfen tekrar deneyin.";
    }

    // ---- guards ----

    /// <summary>
    /// One guard for every action that would orphan an open editor: switching
    /// the selection, a new tariff, window close. Returns true when the editor
    /// is closed and the caller may proceed.
    /// </summary>
    private async Task<bool> ConfirmLeaveEditorsAsync()
        => IsPlanOpen
            ? await ConfirmLeavePlanAsync()
            : await ConfirmLeaveFormAsync();

    /// <summary>
    /// A clean form closes at once and lets the caller continue. For a dirty one, Yes saves and
    /// continues only if the save succeeds, No discards, and Cancel stays in the form.
    /// </summary>
    private async Task<bool> ConfirmLeaveFormAsync()
    {
        // This also runs when no editor is open, since ConfirmLeaveEditorsAsync sends that case
        // here. CloseForm on a closed form only resets state.
        if (!IsFormDirty())
        {
            CloseForm();
            return true;
        }

        var answer = WpfMessageBox.Show(
            "Kaydedilmemiş değişiklikler var.\n\nEvet: kaydet ve devam et\nHayır: değişiklikleri at\nİptal: formda kal",
            "Kaydedilmemiş değişiklikler", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);

        if (answer == MessageBoxResult.Cancel) return false;
        if (answer == MessageBoxResult.No)
        {
            CloseForm();
            return true;
        }
        // A failed validation or request returns false, so the caller stays and the form keeps the
        // operator's input.
        return await TrySaveAsync();
    }

    /// <summary>
    /// Same three-way choice as for the form, applied to the plan editor and its save.
    /// </summary>
    private async Task<bool> ConfirmLeavePlanAsync()
    {
        if (!IsPlanDirty())
        {
            ClosePlan();
            return true;
        }

        var answer = WpfMessageBox.Show(
            "Zam planında kaydedilmemiş değişiklikler var.\n\nEvet: kaydet ve devam et\nHayır: değişiklikleri at\nİptal: planda kal",
            "Kaydedilmemiş değişiklikler", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);

        if (answer == MessageBoxResult.Cancel) return false;
        if (answer == MessageBoxResult.No)
        {
            ClosePlan();
            return true;
        }
        return await TrySavePlanAsync();
    }

    /// <summary>
    /// async void closing handler. WPF reads Cancel when the handler returns at its first await, so
    /// Cancel must be set before any await.
    /// </summary>
    private async void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Reads as _closeApproved or (neither editor dirty). Only this path, which lets the close
        // proceed, stops the timers.
        if (_closeApproved || !IsFormDirty() && !IsPlanDirty())
        {
            _refresh.Stop();
            _searchDebounce.Stop();
            return;
        }

        // The close is cancelled here and repeated once the editor is settled.
        e.Cancel = true;
        // A Cancel answer or a failed save leaves the window open.
        if (!await ConfirmLeaveEditorsAsync()) return;

        // The flag makes the re-entered OnWindowClosing take the first branch, so the second close
        // is not intercepted again.
        _closeApproved = true;
        Close();
    }

    // ---- combo helpers ----

    private static string SelectedTag(ComboBox combo, string fallback)
    {
        // Reads the selected ComboBoxItem's Tag as text. A missing item or empty tag returns the
        // fallback.
        var tag = (combo.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        return string.IsNullOrEmpty(tag) ? fallback : tag;
    }

    /// <summary>
    /// An empty tag maps to an empty string, which Enum.TryParse rejects, so the fallback is
    /// returned.
    /// </summary>
    private static TEnum SelectedEnum<TEnum>(ComboBox combo, TEnum fallback) where TEnum : struct, Enum
        => Enum.TryParse<TEnum>(SelectedTag(combo, string.Empty), out var value) ? value : fallback;

    /// <summary>
    /// Selects the first item whose Tag text equals the value exactly (ordinal). When no item
    /// matches, the combo falls back to index 0.
    /// </summary>
    private static void SelectByTag(ComboBox combo, string tag)
    {
        foreach (var item in combo.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag?.ToString(), tag, StringComparison.Ordinal))
            {
                combo.SelectedItem = item;
                return;
            }
        }
        combo.SelectedIndex = 0;
    }

    // ---- schedule legend ----

    private void BuildLegend()
    {
        // The opacities match the cell painting: 0.28 and 0.88 are the ends of the surcharge ramp,
        // and 0.42 is the fixed discount opacity.
        LegendPanel.Children.Clear();
        LegendPanel.Children.Add(LegendItem("Surface2", 1.0, "Baz ücret"));
        LegendPanel.Children.Add(LegendItem("Primary", 0.28, "Hafif zam"));
        LegendPanel.Children.Add(LegendItem("Primary", 0.88, "Yüksek zam"));
        LegendPanel.Children.Add(LegendItem("Teal", 0.42, "İndirim"));
    }

    /// <summary>
    /// Resource references instead of fixed brushes let the swatch and label follow later changes
    /// to the named theme resources.
    /// </summary>
    private static StackPanel LegendItem(string brushKey, double opacity, string label,
                                         string borderKey = "Stroke", double borderThickness = 1)
    {
        var swatch = new Border
        {
            Width = 14,
            Height = 14,
            CornerRadius = new CornerRadius(3),
            BorderThickness = new Thickness(borderThickness),
            Opacity = opacity,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        };
        swatch.SetResourceReference(BackgroundProperty, brushKey);
        swatch.SetResourceReference(BorderBrushProperty, borderKey);

        var text = new TextBlock { Text = label, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        text.SetResourceReference(TextBlock.ForegroundProperty, "Ink3");

        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 16, 0) };
        row.Children.Add(swatch);
        row.Children.Add(text);
        return row;
    }

    // ---- week grid ----

    private void BuildWeekGrid(TariffVm? tariff)
    {
        // The grid is always cleared first, so a null tariff leaves it empty.
        WeekHost.Children.Clear();
        WeekHost.ColumnDefinitions.Clear();
        WeekHost.RowDefinitions.Clear();
        if (tariff is null) return;

        // Column 0 holds the day labels. The 24 star columns share the remaining width, each at
        // least 20 pixels wide.
        WeekHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
        for (var h = 0; h < 24; h++)
        {
            WeekHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 20 });
        }
        WeekHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // One 30-pixel row per entry in the tariff's week, below an auto-height header row.
        for (var d = 0; d < tariff.Week.Count; d++)
        {
            WeekHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });
        }

        for (var h = 0; h < 24; h++)
        {
            var head = new TextBlock
            {
                Text = h.ToString("00", Tr),
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4),
            };
            head.SetResourceReference(TextBlock.ForegroundProperty, "Ink3");
            Grid.SetRow(head, 0);
            Grid.SetColumn(head, h + 1);
            WeekHost.Children.Add(head);
        }

        for (var r = 0; r < tariff.Week.Count; r++)
        {
            var day = tariff.Week[r];
            var label = new TextBlock
            {
                Text = day.DayName,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, "Ink2");
            Grid.SetRow(label, r + 1);
            Grid.SetColumn(label, 0);
            WeekHost.Children.Add(label);

            // Each cell is placed by its own Hour. Hours missing from a day's Cells leave that
            // grid slot empty.
            foreach (var cell in day.Cells)
            {
                var box = BuildCell(day, cell, tariff);
                Grid.SetRow(box, r + 1);
                Grid.SetColumn(box, cell.Hour + 1);
                WeekHost.Children.Add(box);
            }
        }
    }

    /// <summary>
    /// Colour shows the price direction: surcharge cells ramp with the size of the markup, discount
    /// cells use a fixed teal, and everything else shows the base surface.
    /// </summary>
    private static Border BuildCell(TariffDayVm day, TariffCellVm cell, TariffVm tariff)
    {
        var box = new Border
        {
            CornerRadius = new CornerRadius(3),
            Margin = new Thickness(1),
            BorderThickness = new Thickness(1),
            ToolTip = CellTooltip(day, cell, tariff),
        };
        box.SetResourceReference(Border.BorderBrushProperty, "Stroke");

        if (cell.IsSurcharge)
        {
            box.SetResourceReference(BackgroundProperty, "Primary");
            box.Opacity = Ramp(cell.Price, tariff.HourlyRate, 0.28, 0.88);
        }
        else if (cell.IsDiscount)
        {
            box.SetResourceReference(BackgroundProperty, "Teal");
            box.Opacity = 0.42;
        }
        else
        {
            box.SetResourceReference(BackgroundProperty, "Surface2");
        }
        return box;
    }

    /// <summary>
    /// Linear opacity from the base rate up to twice the base. For example, base 100 and price 150
    /// give t=0.5, so opacity is 0.28+0.60×0.5=0.58. A price of 200 or more gives 0.88. A
    /// non-positive base returns the upper end and avoids decimal division by zero.
    /// </summary>
    private static double Ramp(decimal price, decimal baseRate, double from, double to)
    {
        if (baseRate <= 0) return to;
        var t = Math.Clamp((double)((price - baseRate) / baseRate), 0, 1);
        return from + (to - from) * t;
    }

    private static string CellTooltip(TariffDayVm day, TariffCellVm cell, TariffVm tariff)
    {
        // The slot end wraps, so the 23:00 slot reads 23:00–00:00.
        var nextHour = (cell.Hour + 1) % 24;
        // Only hourly tariffs label the price as per hour.
        var suffix = tariff.IsHourly ? "/saat" : string.Empty;
        var parts = new List<string>
        {
            $"{day.DayName} {cell.Hour:00}:00–{nextHour:00}:00",
            Money(cell.Price) + suffix,
        };
        // An opening fee appears only when positive.
        if (cell.OpeningFee > 0) parts.Add("açılış " + Money(cell.OpeningFee));

        // A slot's own floor overrides the tariff's; without one the tooltip
        // says which floor applies.
        parts.Add(MinChargeText(cell.MinCharge, tariff.MinCharge));

        parts.Add(cell.FromSchedule ? "zam planı dilimi" : "baz ücret");
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Own floor first. Otherwise the tariff floor is shown when positive, or "none". For example,
    /// own null with a tariff floor of 50 gives the tariff wording with 50.
    /// </summary>
    internal static string MinChargeText(decimal? own, decimal tariffMinCharge) =>
        own switch
        {
            { } floor => "taban " + Money(floor),
            _ when tariffMinCharge > 0 => "taban: tarife (" + Money(tariffMinCharge) + ")",
            _ => "taban yok",
        };

}
