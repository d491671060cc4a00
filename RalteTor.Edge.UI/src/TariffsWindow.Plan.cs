/*
 * Runs the weekly schedule plan editor. It is a grid of one row per displayed weekday by 24 hours,
 * where the operator selects cells by click, Ctrl-click, drag or a day/hour header, then applies
 * or clears price, opening-fee and floor overrides. TariffWeekPlanEditor holds the overrides and
 * selection. This code keeps a snapshot of the tariff's base values and revision taken at open,
 * repaints cells, and keeps the three input boxes in step with the first selected cell. Saving
 * asks the needed confirmations, checks the revision against a fresh read from the Core, then PUTs
 * the schedule rows. ClosePlan resets the state shared with the form code's guards and deferred
 * updates.
 */
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RalteTor.Edge.Shared;
using WpfApp = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfMessageBox = System.Windows.MessageBox;

namespace RalteTor.Edge.UI;

public partial class TariffsWindow
{
    // ---- schedule plan editor ----

    private TariffWeekPlanEditor? _plan;
    /// <summary>
    /// Indexed by display row and hour, not by day number. TariffWeekPlanEditor.RowOf turns a day
    /// into its row.
    /// </summary>
    private Border[,]? _planCells;
    /// <summary>
    /// The tariff being planned. A null value makes TrySavePlanAsync refuse to save.
    /// </summary>
    private long? _planTariffId;
    /// <summary>
    /// Together with the local id, this finds the same tariff in the freshness check.
    /// </summary>
    private string? _planPublicId;
    private decimal _planBaseRate;
    private decimal _planBaseOpeningFee;
    private decimal _planBaseMinCharge;
    private bool _planHourly;
    /// <summary>
    /// Revision at open time. The save is refused if the Core reports a different one.
    /// </summary>
    private int _planRevision;
    /// <summary>
    /// Start cell of a drag. A non-null value means a drag is in progress.
    /// </summary>
    private (int Day, int Hour)? _dragAnchor;
    /// <summary>
    /// Last cell a drag reached, used to skip repeated mouse moves within one cell.
    /// </summary>
    private (int Day, int Hour)? _dragLast;

    private bool IsPlanOpen => PlanPane.Visibility == Visibility.Visible;
    /// <summary>
    /// Dirty only while the plan pane is visible and the editor reports changes.
    /// </summary>
    private bool IsPlanDirty() => IsPlanOpen && _plan is { IsDirty: true };

    /// <summary>
    /// Same swatches as the read-only legend, plus the selection outline and the slot-floor
    /// underline that the plan cells use.
    /// </summary>
    private void BuildPlanLegend()
    {
        PlanLegendPanel.Children.Clear();
        PlanLegendPanel.Children.Add(LegendItem("Surface2", 1.0, "Baz ücret"));
        PlanLegendPanel.Children.Add(LegendItem("Primary", 0.28, "Hafif zam"));
        PlanLegendPanel.Children.Add(LegendItem("Primary", 0.88, "Yüksek zam"));
        PlanLegendPanel.Children.Add(LegendItem("Teal", 0.42, "İndirim"));
        // Primary border at thickness 2 matches the outline PaintPlanCell gives selected cells.
        PlanLegendPanel.Children.Add(LegendItem("Surface2", 1.0, "Seçili", "Primary", 2));
        PlanLegendPanel.Children.Add(MinChargeLegendItem());
    }

    /// <summary>
    /// Legend entry for a slot's own minimum charge: a bottom border under the
    /// cell, independent of the colour that carries the price direction.
    /// </summary>
    private static StackPanel MinChargeLegendItem()
    {
        // Only the bottom edge has thickness. That matches the underline PaintPlanCell draws on
        // cells with their own floor.
        var swatch = new Border
        {
            Width = 14,
            Height = 14,
            CornerRadius = new CornerRadius(3),
            BorderThickness = new Thickness(0, 0, 0, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        };
        swatch.SetResourceReference(BackgroundProperty, "Surface2");
        swatch.SetResourceReference(BorderBrushProperty, "Ink");

        var text = new TextBlock { Text = "Dilim tabanı", FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        text.SetResourceReference(TextBlock.ForegroundProperty, "Ink3");

        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 16, 0) };
        row.Children.Add(swatch);
        row.Children.Add(text);
        return row;
    }

    /// <summary>
    /// Opens the editor on the selected tariff, unless a request is in flight.
    /// </summary>
    private void OnEditPlan(object sender, RoutedEventArgs e)
    {
        if (_selected is not { } row || _busy) return;

        // Opening the plan editor dismisses the hint for good.
        UiPreferences.TariffPlanHintSeen = true;
        PlanHintBanner.Visibility = Visibility.Collapsed;

        var model = row.Model;
        // The editor is loaded before any window state changes, so declining the rounding prompt
        // leaves a previously shown pane and fields untouched.
        var editor = new TariffWeekPlanEditor();
        editor.Load(model.Schedules);
        // Lossy means the stored schedule does not sit on whole hours and will be rounded if
        // saved.
        if (editor.IsLossy)
        {
            if (WpfMessageBox.Show(
                    "Bu tarifenin zam planı saat hizasında değil:\n\n"
                    + string.Join("\n", editor.LossyReasons.Select(reason => "• " + reason))
                    + "\n\nDüzenleyip kaydederseniz plan saat hizasına yuvarlanır.\n\nDevam edilsin mi?",
                    "Zam planı yuvarlanacak", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // Snapshot of the base values used for painting, tooltips and the input boxes, and of the
        // revision used for the freshness check.
        _plan = editor;
        _planTariffId = model.Id;
        _planPublicId = model.PublicId;
        _planRevision = model.Revision;
        _planBaseRate = model.HourlyRate;
        _planBaseOpeningFee = model.OpeningFee;
        _planBaseMinCharge = model.MinCharge;
        _planHourly = model.Type == "hourly";

        PlanSub.Text = model.Name + " · baz ücret " + TariffFormats.RateText(model)
                       + (model.MinCharge > 0 ? " · tarife tabanı " + Money(model.MinCharge) : " · tarifenin tabanı yok");

        // A null coordinate fills the boxes with the tariff's base values.
        FillPlanBoxesFrom(null);
        ClearPlanError();
        // The grid is built after the snapshot because painting compares each override with
        // _planBaseRate.
        BuildPlanGrid();
        UpdatePlanFooter();
        ShowPane(PlanPane);
        PlanPrice.Focus();
    }

    /// <summary>
    /// Resets editor state but not pane visibility. Callers choose the next pane.
    /// </summary>
    private void ClosePlan()
    {
        // Releases a capture left by an unfinished drag. Otherwise PlanHost would keep receiving
        // mouse input after the editor closes.
        if (PlanHost.IsMouseCaptured) PlanHost.ReleaseMouseCapture();
        _plan = null;
        _planCells = null;
        _planTariffId = null;
        _planPublicId = null;
        _planRevision = 0;
        _dragAnchor = null;
        _dragLast = null;
        ClearPlanError();
        // Applies a poll update that Reconcile held back while the plan was open.
        FlushDeferredRowUpdate();
    }

    /// <summary>
    /// Grid that lays the seven weekday rows out as their own row with 24
    /// hour columns, and one clickable cell per day per hour: header rows and
    /// columns with selection clicks, drag selection, and modifier-click
    /// toggle.
    /// </summary>
    private void BuildPlanGrid()
    {
        PlanHost.Children.Clear();
        PlanHost.ColumnDefinitions.Clear();
        PlanHost.RowDefinitions.Clear();
        // Cleared first so that an early return with no editor leaves no array pointing at removed
        // cells.
        _planCells = null;
        if (_plan is null) return;

        var display = TariffWeekPlanEditor.DisplayOrder;
        PlanHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
        for (var h = 0; h < 24; h++)
        {
            PlanHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 20 });
        }
        PlanHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        foreach (var _ in display)
        {
            PlanHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });
        }

        for (var h = 0; h < 24; h++)
        {
            var head = PlanHeaderButton(h.ToString("00", Tr), 10.5, HorizontalAlignment.Center);
            // Header tags are plain ints, while cells carry a (day, hour) tuple. Handlers and
            // CoordAt tell them apart by that shape.
            head.Tag = h;
            head.ToolTip = $"{h:00}:00–{(h + 1) % 24:00}:00 · haftanın yedi günü seçilir";
            head.MouseLeftButtonDown += OnPlanHourHeadDown;
            Grid.SetRow(head, 0);
            Grid.SetColumn(head, h + 1);
            PlanHost.Children.Add(head);
        }

        // Rows follow DisplayOrder. Cell [r, h] belongs to display[r] at hour h.
        var cells = new Border[display.Length, 24];
        for (var r = 0; r < display.Length; r++)
        {
            var day = display[r];
            var label = PlanHeaderButton(TariffWeekPlanEditor.DayName(day), 12.5, HorizontalAlignment.Left);
            label.Tag = day;
            label.ToolTip = TariffWeekPlanEditor.DayName(day) + " · günün 24 saati seçilir";
            label.MouseLeftButtonDown += OnPlanDayLabelDown;
            Grid.SetRow(label, r + 1);
            Grid.SetColumn(label, 0);
            PlanHost.Children.Add(label);

            for (var h = 0; h < 24; h++)
            {
                var cell = BuildPlanCell(day, h);
                cells[r, h] = cell;
                Grid.SetRow(cell, r + 1);
                Grid.SetColumn(cell, h + 1);
                PlanHost.Children.Add(cell);
            }
        }
        // Published before painting, because PaintPlanCell returns early while _planCells is null.
        _planCells = cells;

        for (var r = 0; r < display.Length; r++)
        {
            for (var h = 0; h < 24; h++) PaintPlanCell(display[r], h);
        }
    }

    private static Border PlanHeaderButton(string text, double fontSize, HorizontalAlignment alignment)
    {
        var header = new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = alignment,
            VerticalAlignment = VerticalAlignment.Center,
        };
        header.SetResourceReference(TextBlock.ForegroundProperty, "Ink2");

        // Transparent background so the whole padded area (and not just the
        // text glyphs) is hittable; Tag is caller-provided.
        return new Border
        {
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            Padding = new Thickness(0, 0, 0, 4),
            Child = header,
        };
    }

    /// <summary>
    /// The outer border carries the selection outline. The inner border carries the fill, its
    /// opacity and the floor underline, so fading the fill does not fade the outline.
    /// </summary>
    private Border BuildPlanCell(int day, int hour)
    {
        var inner = new Border { CornerRadius = new CornerRadius(2) };
        var cell = new Border
        {
            CornerRadius = new CornerRadius(3),
            Margin = new Thickness(1),
            Cursor = Cursors.Hand,
            Tag = (day, hour),
            Child = inner,
        };
        // A click on the inner border bubbles to this outer handler, whose Tag identifies the
        // cell.
        cell.MouseLeftButtonDown += OnPlanCellDown;
        return cell;
    }

    /// <summary>
    /// Repaints one cell from the editor's current override and selection. Every visual property is
    /// set on each call because cells are repainted in place.
    /// </summary>
    private void PaintPlanCell(int day, int hour)
    {
        if (_plan is null || _planCells is null) return;
        var row = TariffWeekPlanEditor.RowOf(day);
        // Ignores days outside the display order and hours outside 0–23.
        if (row < 0 || hour is < 0 or > 23) return;

        var cell = _planCells[row, hour];
        var inner = (Border)cell.Child;
        var overlay = _plan.CellAt(day, hour);
        // Below the base rate counts as a discount and gets fixed teal.
        if (overlay is { Price: var price } && price < _planBaseRate)
        {
            inner.SetResourceReference(BackgroundProperty, "Teal");
            inner.Opacity = 0.42;
        }
        else if (overlay is { } priceAbove)
        {
            inner.SetResourceReference(BackgroundProperty, "Primary");
            inner.Opacity = Ramp(priceAbove.Price, _planBaseRate, 0.28, 0.88);
        }
        else
        {
            inner.SetResourceReference(BackgroundProperty, "Surface2");
            // Opacity is reset because the same inner border may have been faded by an earlier
            // paint.
            inner.Opacity = 1;
        }

        // The underline appears only for a slot with its own floor. A slot that inherits the
        // tariff floor has none.
        inner.BorderThickness = new Thickness(0, 0, 0, overlay?.MinCharge is not null ? 2 : 0);
        inner.SetResourceReference(BorderBrushProperty, "Ink");

        var selected = _plan.IsSelected(day, hour);
        cell.BorderThickness = new Thickness(selected ? 2 : 1);
        cell.SetResourceReference(BorderBrushProperty, selected ? "Primary" : "Stroke");
        cell.ToolTip = PlanCellTooltip(day, hour, overlay);
    }

    /// <summary>
    /// An override shows its own price, fee and floor. A cell without one shows the base rate and
    /// the tariff's floor.
    /// </summary>
    private string PlanCellTooltip(int day, int hour, TariffPlanCell? cell)
    {
        var nextHour = (hour + 1) % 24;
        var when = $"{TariffWeekPlanEditor.DayName(day)} {hour:00}:00–{nextHour:00}:00";
        var suffix = _planHourly ? "/saat" : string.Empty;

        var parts = new List<string> { when };
        if (cell is { } overlay)
        {
            parts.Add(Money(overlay.Price) + suffix);
            if (overlay.OpeningFee > 0) parts.Add("açılış " + Money(overlay.OpeningFee));
            parts.Add(MinChargeText(overlay.MinCharge, _planBaseMinCharge));
        }
        else
        {
            parts.Add(Money(_planBaseRate) + suffix);
            parts.Add(MinChargeText(null, _planBaseMinCharge));
            parts.Add("baz ücret");
        }
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Fills the three boxes with one coordinate's price, opening fee and own
    /// floor. Without an override (or with <c>null</c>) the tariff's base
    /// values are shown.
    /// </summary>
    private void FillPlanBoxesFrom((int Day, int Hour)? coord)
    {
        // No coordinate, no editor, or a cell without an override all give null, and then base
        // values are used.
        var cell = coord is { } target ? _plan?.CellAt(target.Day, target.Hour) : null;

        PlanPrice.Text = TariffFormDraft.MoneyField(cell?.Price ?? _planBaseRate);
        // The opening fee falls back to the tariff's base fee when the cell has none.
        PlanOpeningFee.Text = TariffFormDraft.MoneyField(cell?.OpeningFee ?? _planBaseOpeningFee);
        // Only the slot's own floor; an empty box means the tariff's floor applies.
        PlanMinCharge.Text = cell?.MinCharge is { } floor ? TariffFormDraft.MoneyField(floor) : string.Empty;
    }

    /// <summary>
    /// The top-left selected cell in grid order: display row first, then hour.
    /// </summary>
    private (int Day, int Hour)? FirstSelectedCell() => _plan is null || _plan.SelectedCount == 0
        ? null
        : _plan.Selection.OrderBy(coord => TariffWeekPlanEditor.RowOf(coord.Day)).ThenBy(coord => coord.Hour).First();

    /// <summary>
    /// Mutates the selection through <paramref name="change"/>, then repaints
    /// only the cells that left or entered the selection.
    /// </summary>
    private void MutateSelection(Action change)
    {
        // The selection is copied before the change so the old and new sets can be compared.
        if (_plan is null) return;
        var before = new HashSet<(int Day, int Hour)>(_plan.Selection);
        change();
        // The boxes are refilled before repainting so they already show the new first selected
        // cell.
        SyncPlanBoxesToSelection();
        // Cells in both sets keep their look and are skipped. For example, narrowing a full-day
        // selection to one of its cells repaints the other 23.
        foreach (var coord in before)
        {
            if (!_plan.IsSelected(coord.Day, coord.Hour)) PaintPlanCell(coord.Day, coord.Hour);
        }
        foreach (var coord in _plan.Selection)
        {
            if (!before.Contains(coord)) PaintPlanCell(coord.Day, coord.Hour);
        }
        UpdatePlanFooter();
    }

    /// <summary>
    /// Re-fills the three boxes from the first selected cell so Uygula and
    /// Temizle both act on what the operator sees.
    /// </summary>
    private void SyncPlanBoxesToSelection()
    {
        // An empty selection leaves the boxes as they were.
        if (FirstSelectedCell() is { } coord) FillPlanBoxesFrom(coord);
    }

    /// <summary>
    /// Used after Apply or Clear, where only selected cells can have changed.
    /// </summary>
    private void RepaintSelectedCells()
    {
        if (_plan is null) return;
        foreach (var (day, hour) in _plan.Selection) PaintPlanCell(day, hour);
    }

    /// <summary>
    /// Used after clearing the whole plan, where any cell may have changed.
    /// </summary>
    private void RepaintWholePlan()
    {
        foreach (var day in TariffWeekPlanEditor.DisplayOrder)
        {
            for (var h = 0; h < 24; h++) PaintPlanCell(day, h);
        }
    }

    /// <summary>
    /// Apply and Clear Cells are enabled only while at least one cell is selected.
    /// </summary>
    private void UpdatePlanFooter()
    {
        var count = _plan?.SelectedCount ?? 0;
        PlanSelectionText.Text = count == 0
            ? "Hücre seçilmedi — ızgarada sürükleyerek ya da gün/saat başlığına tıklayarak alan seçin."
            : $"Seçili: {count} hücre · Uygula bu {count} hücreyi değiştirir";
        BtnPlanApply.IsEnabled = count > 0;
        BtnPlanClearCells.IsEnabled = count > 0;
    }

    private void OnPlanCellDown(object sender, MouseButtonEventArgs e)
    {
        // Handles only outer cell borders, recognised by their (day, hour) tag.
        if (_plan is null || sender is not Border { Tag: (int day, int hour) }) return;
        // Marked handled so the press does not bubble further.
        e.Handled = true;

        // Ctrl-click adds or removes one cell and does not start a drag.
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            MutateSelection(() => _plan.ToggleCell(day, hour));
            return;
        }

        MutateSelection(() => _plan.SelectSingle(day, hour));
        _dragAnchor = (day, hour);
        _dragLast = (day, hour);
        // Capturing on PlanHost keeps move and release events coming even when the pointer leaves
        // the grid during the drag.
        PlanHost.CaptureMouse();
    }

    private void OnPlanMouseMove(object sender, MouseEventArgs e)
    {
        // Reacts only during a drag started by a plain cell press, and only while the left button
        // is still down.
        if (_plan is null ||
            _dragAnchor is not { } anchor ||
            e.LeftButton != MouseButtonState.Pressed) return;

        // Points over headers, gaps or outside the cells give no coordinate and are ignored.
        if (CoordAt(e.GetPosition(PlanHost)) is not { } coord) return;
        if (_dragLast == coord) return; // ignore repeated events on the same cell

        _dragLast = coord;
        // The selection becomes the rectangle between the anchor and the current cell, replacing
        // the previous drag rectangle.
        MutateSelection(() => _plan.DragRect(anchor, coord));
    }

    /// <summary>
    /// Button release can land anywhere inside the window, not only on a
    /// cell; drag and capture always end here or on
    /// <see cref="OnPlanMouseLeave"/>.
    /// </summary>
    private void OnPlanMouseUp(object sender, MouseButtonEventArgs e) => EndPlanDrag();

    /// <summary>
    /// While captured, leaving the grid keeps the drag alive. Only an uncaptured leave ends it.
    /// </summary>
    private void OnPlanMouseLeave(object sender, MouseEventArgs e)
    {
        if (!PlanHost.IsMouseCaptured) EndPlanDrag();
    }

    /// <summary>
    /// Clears the drag state and releases capture if it is still held. Calling it with no drag in
    /// progress is harmless.
    /// </summary>
    private void EndPlanDrag()
    {
        _dragAnchor = null;
        _dragLast = null;
        if (PlanHost.IsMouseCaptured) PlanHost.ReleaseMouseCapture();
    }

    /// <summary>Which plan cell is under a point in the grid's own coordinates.</summary>
    private (int Day, int Hour)? CoordAt(Point point)
    {
        // Walks up from the element under the point. A hit on the inner border reaches its parent
        // cell, and the walk stops at PlanHost.
        for (DependencyObject? hit = PlanHost.InputHitTest(point) as DependencyObject;
             hit is not null;
             hit = VisualTreeHelper.GetParent(hit))
        {
            if (hit is Border { Tag: (int day, int hour) }) return (day, hour);
            if (ReferenceEquals(hit, PlanHost)) break;
        }
        return null;
    }

    private void OnPlanHourHeadDown(object sender, MouseButtonEventArgs e)
    {
        // The pattern returns when _plan is null. A header press selects all seven days at that
        // hour.
        if (_plan is not (not null) || sender is not Border { Tag: int hour }) return;
        MutateSelection(() => _plan.SelectHour(hour));
        e.Handled = true;
    }

    private void OnPlanDayLabelDown(object sender, MouseButtonEventArgs e)
    {
        // The pattern returns when _plan is null. A day label press selects all 24 hours of that
        // day.
        if (_plan is not (not null) || sender is not Border { Tag: int day }) return;
        MutateSelection(() => _plan.SelectDay(day));
        e.Handled = true;
    }

    /// <summary>
    /// Preview handler, so it runs before focused controls. Escape is consumed only when it clears
    /// a non-empty plan selection; otherwise it passes on.
    /// </summary>
    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || !IsPlanOpen || _plan is not { SelectedCount: > 0 }) return;
        MutateSelection(() => _plan.ClearSelection());
        e.Handled = true;
    }

    private void OnPlanApply(object sender, RoutedEventArgs e)
    {
        if (_plan is null) return;
        // Each box is validated in turn. The first invalid one shows its message, gets focus and
        // stops the apply.
        if (!TariffFormDraft.TryMoney(PlanPrice.Text, out var price))
        {
            ShowPlanError("Saatlik ücret için geçerli bir tutar girin.");
            PlanPrice.Focus();
            return;
        }
        if (!TariffFormDraft.TryMoney(PlanOpeningFee.Text, out var openingFee))
        {
            ShowPlanError("Açılış ücreti için geçerli bir tutar girin.");
            PlanOpeningFee.Focus();
            return;
        }
        if (!TariffFormDraft.TryMoney(PlanMinCharge.Text, out var minCharge))
        {
            ShowPlanError("Taban ücret için geçerli bir tutar girin.");
            PlanMinCharge.Focus();
            return;
        }

        // A blank box is passed as null instead of its parsed value. ApplyPrice decides what an
        // omitted value means for the selected cells.
        var editedPrice = string.IsNullOrWhiteSpace(PlanPrice.Text) ? (decimal?)null : price;
        var editedOpeningFee = string.IsNullOrWhiteSpace(PlanOpeningFee.Text) ? (decimal?)null : openingFee;
        var editedMinCharge = string.IsNullOrWhiteSpace(PlanMinCharge.Text) ? (decimal?)null : minCharge;

        var result = _plan.ApplyPrice(editedPrice, editedOpeningFee, editedMinCharge);
        // When the apply fails and no price was entered, the price box gets focus.
        if (!result.Ok && editedPrice is null) PlanPrice.Focus();
        ApplyPlanResult(result);
    }

    private void OnPlanClearCells(object sender, RoutedEventArgs e)
    {
        if (_plan is null) return;
        ApplyPlanResult(_plan.ClearSelectedCells());
    }

    /// <summary>
    /// A failure shows the editor's message, or a generic text when it gives none.
    /// </summary>
    private void ApplyPlanResult(TariffPlanEditResult result)
    {
        if (!result.Ok)
        {
            ShowPlanError(result.Message ?? "İşlem tamamlanamadı.");
            return;
        }
        ClearPlanError();

        // Only the selected cells can change: repaint them in place.
        RepaintSelectedCells();
        // The boxes are refilled so they show the stored values of the first selected cell after
        // the change.
        SyncPlanBoxesToSelection();
    }

    private void OnPlanClearAll(object sender, RoutedEventArgs e)
    {
        if (_plan is null) return;
        if (WpfMessageBox.Show(
                "Haftalık zam planının TAMAMI silinecek.\n\nTüm saatlerde tarifenin baz ücreti geçerli olur. AÇIK masaların fiyatı DEĞİŞMEZ — onlar açılışta belirlenen fiyatla kapanır.\n\nDevam edilsin mi?",
                "Planı temizle", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // Every cell may change, so the whole grid is repainted, not just the selection.
        _plan.ClearAll();
        ClearPlanError();
        RepaintWholePlan();
        SyncPlanBoxesToSelection();
    }

    private void OnPlanCancel(object sender, RoutedEventArgs e)
    {
        // Asks only when the plan is dirty.
        if (IsPlanDirty()
            && WpfMessageBox.Show("Zam planında kaydedilmemiş değişiklikler var.\n\nDeğişiklikleri atmak istediğinize emin misiniz?",
                                  "Değişiklikleri at", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        ClosePlan();
        if (_selected is not null) RenderView(_selected); else ShowPane(EmptyPane);
    }

    private async void OnPlanSave(object sender, RoutedEventArgs e) => await TrySavePlanAsync();

    /// <summary>Save the plan; the clearing, rounding and opening-fee confirmations happen BEFORE save.</summary>
    private async Task<bool> TrySavePlanAsync()
    {
        // Refuses while a request is in flight, or when no editor or tariff id is set.
        if (_busy || _plan is not { } plan || _planTariffId is not { } tariffId) return false;

        // With no override left, the save is sent as a clear.
        var clearsPlan = !plan.HasAnyOverride;
        // A confirmation is needed only when the loaded plan had overrides. Saving an already
        // empty plan as empty does not ask.
        if (clearsPlan && plan.LoadedHasAnyOverride
            && WpfMessageBox.Show(
                "Zam planında hiçbir özel fiyat kalmadı.\n\nKaydederseniz bu tarifenin haftalık zam planı TAMAMEN silinir ve tüm saatlerde baz ücret geçerli olur. AÇIK masaların fiyatı DEĞİŞMEZ — onlar açılışta belirlenen fiyatla kapanır.\n\nDevam edilsin mi?",
                "Zam planı silinecek", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return false;
        }

        // Non-empty reasons mean the saved plan will differ from the stored one by rounding, so
        // the operator confirms first.
        var rounding = plan.SaveRoundingReasons;
        if (rounding is { Count: > 0 })
        {
            if (WpfMessageBox.Show(
                    string.Join("\n", rounding.Select(reason => "• " + reason)) + "\n\nDevam edilsin mi?",
                    "Zam planı yuvarlanacak", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return false;
            }
        }

        if (plan.ChangesOpeningFee
            && WpfMessageBox.Show(
                "Açılış ücreti her hesaba EK biner — taban ücreti mi kastettiniz?\n\nDevam edilsin mi?",
                "Açılış ücreti", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return false;
        }

        _busy = true;
        BtnPlanSave.IsEnabled = false;
        var savedContent = BtnPlanSave.Content;
        BtnPlanSave.Content = "Kaydediliyor…";
        ClearPlanError();

        try
        {
            // Checked inside the try so the finally block restores the button and _busy even when
            // the check fails.
            if (!await PlanIsStillFreshAsync()) return false;

            var response = await _http.PutAsJsonAsync(
                $"/api/local/tariffs/{tariffId}/schedules",
                new { schedules = plan.ToScheduleRows(), clear = clearsPlan },
                Json);

            if (!response.IsSuccessStatusCode)
            {
                ShowPlanError(await ReadErrorAsync(response));
                return false;
            }

            var saved = await response.Content.ReadFromJsonAsync<TariffManageView?>(Json);
            // The plan is closed before the reload, so its deferred row update is applied first.
            ClosePlan();
            await ReloadAndSelectAsync(saved);
            // The plan pane is still visible only if ReloadAndSelectAsync did not render a row. In
            // that case it is replaced with the view or empty pane.
            if (IsPlanOpen) ShowPane(_selected is null ? EmptyPane : ViewPane);
            return true;
        }
        catch (Exception ex)
        {
            UiLog.Error(nameof(TariffsWindow) + ".SavePlan", ex);
            ShowPlanError("Kaydedilemedi — Core çalışıyor mu?");
            return false;
        }
        finally
        {
            _busy = false;
            BtnPlanSave.IsEnabled = true;
            BtnPlanSave.Content = savedContent;
        }
    }

    /// <summary>
    /// The reloaded tariff's revision must equal the plan-open revision;
    /// otherwise the plan was changed elsewhere while it was being edited.
    /// </summary>
    private async Task<bool> PlanIsStillFreshAsync()
    {
        // With no tariff id there is nothing to compare, and the check fails.
        if (_planTariffId is not { } id) return false;

        List<TariffManageView>? manage;
        try
        {
            // Reads the current tariff list from the Core right before the save, so an edit made
            // elsewhere since open is detected.
            manage = await _http.GetFromJsonAsync<List<TariffManageView>>(
                "/api/local/tariffs/manage", Json);
        }
        catch (Exception ex)
        {
            UiLog.Error(nameof(TariffsWindow) + ".PlanFreshness", ex);
            ShowPlanError("Kaydedilemedi — Core çalışıyor mu?");
            return false;
        }

        // A null list is treated as empty. FindSame then finds nothing and IsStale decides how a
        // missing tariff counts.
        var current = TariffPlanGuard.FindSame(manage ?? Enumerable.Empty<TariffManageView>(), id, _planPublicId);
        if (!TariffPlanGuard.IsStale(_planRevision, current)) return true;

        ShowPlanError("Bu plan siz düzenlerken panelden değiştirildi. Yeniden yükleyip tekrar deneyin.");
        // The reload button is shown only for staleness. ClearPlanError hides it again.
        BtnPlanReload.Visibility = Visibility.Visible;
        return false;
    }

    private async void OnPlanReload(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // The model is taken before ClosePlan so the reload can re-select the same tariff.
        var model = _selected?.Model;
        ClosePlan();
        await ReloadAndSelectAsync(model);
        // If no row was rendered, the plan pane is swapped for the view or empty pane, as after a
        // save. The editor is not reopened.
        if (IsPlanOpen) ShowPane(_selected is null ? EmptyPane : ViewPane);
    }

    /// <summary>
    /// Also hides the reload button, so it appears only with the staleness error.
    /// </summary>
    private void ClearPlanError()
    {
        PlanErrorText.Text = string.Empty;
        PlanErrorPanel.Visibility = Visibility.Collapsed;
        BtnPlanReload.Visibility = Visibility.Collapsed;
    }

    private void ShowPlanError(string message)
    {
        PlanErrorText.Text = message;
        PlanErrorPanel.Visibility = Visibility.Visible;
        UiLog.Error(nameof(TariffsWindow) + ".PlanError", new InvalidOperationException(message));
    }

}
