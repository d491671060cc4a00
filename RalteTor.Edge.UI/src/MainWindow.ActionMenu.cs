using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

public partial class MainWindow
{
    // Why the effective edge is what it is, for the responsiveness check.
    // Null before the first evaluation.
    internal ActionMenuDecision? ActionMenuLastDecision => _actionMenuDecision;

    // The floor area below the card grid houses the action rail.
    internal Grid FloorHost => (Grid)QuickActionBar.Parent;
    internal RowDefinition FloorFooterRow => FloorHost.RowDefinitions[3];
    internal ActionMenuPosition ActionMenuEffective => _actionMenuEffective;

    private void InitActionMenu()
    {
        _railOrder.AddRange(QuickRailStack.Children.Cast<UIElement>());
        SeedActionMenuRules();

        ActionStripItems.MoreButton = BtnStripMore;
        // Captured before any layout move, while BtnFloorView still holds the
        // template's own form.
        _floorViewRailLook = new FloorViewButtonLook(
            BtnFloorView.Height,
            BtnFloorView.Margin,
            BtnFloorView.Padding,
            BtnFloorView.HorizontalAlignment,
            BtnFloorView.VerticalAlignment);

        FloorViewPopup.PlacementTarget = BtnFloorView;

        var preferred = UiPreferences.ActionMenuPosition;
        // An Auto preference that fell back in an earlier run starts in StayStart, so the strip
        // isn't shown and then pulled away on the first evaluation.
        ApplyActionMenuLayout(preferred == ActionMenuPosition.Auto && UiPreferences.ActionMenuFellBack
            ? ActionMenuPosition.StayStart
            : preferred);

        // The hook needs the window's HWND, which doesn't exist during
        // construction.
        SourceInitialized += (_, _) =>
            (PresentationSource.FromVisual(this) as HwndSource)?.AddHook(ActionMenuWindowHook);

        StateChanged += (_, _) => RequestActionMenuEvaluation();
        DpiChanged += (_, _) => RequestActionMenuEvaluation();
        Activated += (_, _) => RequestActionMenuEvaluation(onlyIfPending: true);
        FloorHost.SizeChanged += (_, _) => RequestActionMenuEvaluation();

        // A decision deferred while the popup was open is taken once it closes.
        FloorViewPopup.Closed += (_, _) => RequestActionMenuEvaluation(onlyIfPending: true);
    }

    // WM_ENTERSIZEMOVE / WM_EXITSIZEMOVE bracket every size and move loop;
    // evaluation waits until the loop has ended.
    private nint ActionMenuWindowHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WmEnterSizeMove)
        {
            _actionMenuSizing = true;
        }
        else if (msg == WmExitSizeMove)
        {
            _actionMenuSizing = false;
            RequestActionMenuEvaluation(onlyIfPending: true);
        }

        // Never handled: this hook observes, it does not route.
        return nint.Zero;
    }

    private void RequestActionMenuEvaluation(bool onlyIfPending = false)
    {
        // Activation, popup close and the end of a size loop only retry a deferred request. They
        // never start a new one, so focus changes alone never move the buttons.
        if (onlyIfPending && !_actionMenuEvaluationPending)
        {
            return;
        }

        _actionMenuEvaluationPending = true;
        // Deferred to Loaded priority so the measure runs after the current layout pass, and
        // several triggers in one burst collapse into one evaluation, because the pending flag is
        // cleared only when a measure succeeds.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, EvaluateActionMenuIfPending);
    }

    private void OnTablesRefreshedForActionMenu()
    {
        if (_actionMenuTableCount != _tables.Count)
        {
            _actionMenuTableCount = _tables.Count;
            // A change in table count changes the card grid's needs, so it forces an evaluation
            // even if no size event arrived.
            _actionMenuEvaluationPending = true;
        }

        EvaluateActionMenuIfPending();
        // Runs after the evaluation, so the notice sees the edge that was just decided.
        TryShowLayoutNotice();
    }

    // Taken only when nothing on screen still stands in the way of a stable
    // measure — see CanChangeActionMenuLayoutNow.
    private void EvaluateActionMenuIfPending()
    {
        if (!_actionMenuEvaluationPending || !CanChangeActionMenuLayoutNow())
        {
            return;
        }

        EvaluateActionMenuNow();
    }

    private bool CanChangeActionMenuLayoutNow()
    {
        if (_actionMenuSizing)
        {
            return false;
        }

        if (FloorViewPopup.IsOpen || SelMorePopup.IsOpen || ExpiredPopup.IsOpen)
        {
            return false;
        }

        if (CmdK.Visibility == Visibility.Visible || TourOverlay?.Visibility == Visibility.Visible)
        {
            return false;
        }

        // A pressed button or held capture means a drag or click is in progress. Moving its target
        // out from under the pointer would break it.
        if (Mouse.LeftButton == MouseButtonState.Pressed || Mouse.Captured != null)
        {
            return false;
        }

        // The width is not taken while a table is lifted or while a marquee
        // strip is up.
        if (_marqueeItems != null || _tables.Any(t => t.DragOpacity < 1))
        {
            return false;
        }

        // No decision while a dialog is open over the window.
        return new WindowInteropHelper(this).Handle == nint.Zero || !IsAnyDialogOpen();
    }

    // Evaluates without the idle guard.
    internal void EvaluateActionMenuNow()
    {
        var preferred = UiPreferences.ActionMenuPosition;
        ActionMenuFitInput input;

        if (ActionMenuFitInputFromLayout() is { } measured)
        {
            input = measured;
        }
        else
        {
            // The measure needs a width only a completed layout pass gives;
            // keep the request pending until then.
            _actionMenuEvaluationPending = true;
            return;
        }

        // Cleared only after a measure succeeded. Every earlier return leaves the request pending,
        // so a later trigger retries it.
        _actionMenuEvaluationPending = false;

        var decision = ActionMenuLayout.Decide(preferred, input);
        _actionMenuDecision = decision;

        // Recorded only for Auto — a forced preference never falls back.
        if (preferred == ActionMenuPosition.Auto)
        {
            UiPreferences.ActionMenuFellBack = decision.FellBack;
        }

        // Re-parenting is skipped when the edge is unchanged, but the setting display is rendered
        // either way.
        if (decision.Effective != _actionMenuEffective)
        {
            ApplyActionMenuLayout(decision.Effective);
        }

        RenderActionMenuSetting();
    }

    // The feed can arrive at any time and take height from the floor, so the
    // strip may no longer fit.
    private void OnExpiredBarShownForActionMenu()
    {
        // Only the strip (Auto) can stop fitting when the floor loses height. The rail has nothing
        // to re-check.
        if (_actionMenuEffective == ActionMenuPosition.Auto)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, FallBackAfterFloorShrank);
        }
    }

    // Only ever from Auto; the bar can come and go, so the check runs again
    // each time it shows.
    internal void FallBackAfterFloorShrank()
    {
        if (_actionMenuEffective != ActionMenuPosition.Auto)
        {
            return;
        }

        // Deferred rather than evaluated while the layout cannot be measured
        // reliably.
        if (!CanChangeActionMenuLayoutNow()
            || ActionMenuFitInputFromLayout() is not { } input)
        {
            _actionMenuEvaluationPending = true;
            return;
        }

        // A null result means the strip still fits after the floor shrank, so the current layout
        // and the saved fall-back flag stay as they are.
        if (ActionMenuLayout.DecideAfterFloorShrank(
                _actionMenuEffective,
                UiPreferences.ActionMenuPosition,
                input) is not { } decision)
        {
            return;
        }

        _actionMenuDecision = decision;
        if (decision.Preferred == ActionMenuPosition.Auto)
        {
            UiPreferences.ActionMenuFellBack = decision.FellBack;
        }
        // Unlike EvaluateActionMenuNow there is no equality check here. This path is entered only
        // while in Auto and acts only on a returned decision.
        ApplyActionMenuLayout(decision.Effective);
    }

    private ActionMenuFitInput? ActionMenuFitInputFromLayout()
    {
        // Null when the floor isn't the active view or hasn't been laid out yet. Zero sizes would
        // make every fit test fail and force a fall-back.
        if (_active != "masalar" || FloorHost.ActualWidth <= 0 || FloorHost.ActualHeight <= 0)
        {
            return null;
        }

        var hasCategories = HasCategoryList;
        // The floor without its footer row; the height the feed takes stays taken.
        var floorForMeasure = FloorHost.ActualHeight - FloorFooterRow.ActualHeight;

        // While StayStart hosts the category chips the strip has been laid
        // out once: use that count instead of estimating it from the names.
        var categoryHeight = _actionMenuEffective == ActionMenuPosition.StayStart
            && CategoryStrip.ActualHeight > 0
            ? CategoryStrip.ActualHeight
            : ActionMenuLayout.CategoryStripHeight(hasCategories);

        // Example: a floor 900 high with a 40 footer row gives 900 - 40 = 860 as the measured
        // height, whether or not the feed is shown.
        return new ActionMenuFitInput(
            FloorHost.ActualWidth,
            floorForMeasure,
            categoryHeight,
            hasCategories,
            _tables.Count,
            _cardLayout.ClassicMode);
    }

    /// <summary>
    /// The tab panel always holds one child more than the list, so more than one means at least one
    /// real category.
    /// </summary>
    private bool HasCategoryList => CategoryTabs.Children.Count > 1;

    private void ApplyActionMenuLayout(ActionMenuPosition effective)
    {
        _actionMenuEffective = effective;

        if (effective == ActionMenuPosition.Auto)
        {
            MoveActionsToStrip();
        }
        else
        {
            MoveActionsToRail();
        }

        ApplyActionMenuHosts();
        RefreshQuickActionBar();
        ApplyActionMenuUserHides();
        RelayoutFloor();
        RenderActionMenuSetting();
    }

    private void MoveActionsToStrip()
    {
        var elements = EffectiveRailElements();
        // Nothing moves when the buttons already sit in the strip in the wanted order. Clearing
        // and re-adding would reset focus and overflow state on every evaluation.
        if (ReferenceEquals(BtnQuickOpen.Parent, ActionStripItems) && StripOrderMatches(elements))
        {
            return;
        }

        var stripStyle = (Style)FindResource("QuickStripButton");

        // BtnFloorView may sit among the strip items. Taken out first, it isn't lost with the
        // Clear below; ApplyActionMenuHosts gives it a home again afterwards.
        if (ReferenceEquals(BtnFloorView.Parent, ActionStripItems))
        {
            ActionStripItems.Children.Remove(BtnFloorView);
        }

        // Both panels are cleared before re-adding, because a WPF element can have only one
        // logical parent.
        QuickRailStack.Children.Clear();
        ActionStripItems.Children.Clear();
        foreach (var element in elements)
        {
            if (element is Button button)
            {
                button.Style = stripStyle;
                // Set before Children.Add, so the panel sorts the child right
                // when it joins.
                ActionStripPanel.SetOverflowOrder(button, OverflowOrderOf(button));
                ActionStripItems.Children.Add(button);
            }
            else
            {
                // The rail's dividers are sized for the rail; the strip gets a
                // thin vertical rule of its own.
                var rule = new System.Windows.Shapes.Rectangle
                {
                    Width = 1,
                    Margin = new Thickness(5, 10, 5, 10)
                };
                rule.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Stroke");
                ActionStripItems.Children.Add(rule);
            }
        }
        // The More button always goes last, after every action and rule.
        ActionStripItems.Children.Add(BtnStripMore);

        // BtnQuickSale lives in the dock, not the item panel. It is moved only when it isn't there
        // already, because Insert(0) would fail on a child that is already present.
        if (!ReferenceEquals(BtnQuickSale.Parent, ActionStripDock))
        {
            QuickRailDock.Children.Remove(BtnQuickSale);
            BtnQuickSale.Style = stripStyle;
            DockPanel.SetDock(BtnQuickSale, Dock.Right);
            ActionStripDock.Children.Insert(0, BtnQuickSale);
        }
    }

    private void MoveActionsToRail()
    {
        var elements = EffectiveRailElements();
        if (ReferenceEquals(BtnQuickOpen.Parent, QuickRailStack) && RailOrderMatches(elements))
        {
            return;
        }

        var railStyle = (Style)FindResource("QuickRailButton");

        if (ReferenceEquals(BtnFloorView.Parent, ActionStripItems))
        {
            ActionStripItems.Children.Remove(BtnFloorView);
        }

        // The strip keeps only its More button while the rail is in use, so the panel keeps that
        // anchor for later re-entry.
        ActionStripItems.Children.Clear();
        ActionStripItems.Children.Add(BtnStripMore);

        QuickRailStack.Children.Clear();
        foreach (var element in elements)
        {
            if (element is Button button)
            {
                button.Style = railStyle;

                // Strip state the rail has no use for.
                button.ClearValue(ActionStripPanel.OverflowOrderProperty);
                // The strip sets tab-stop per item. Left set, an overflowed button could stay out
                // of the tab order in the rail.
                button.ClearValue(System.Windows.Input.KeyboardNavigation.IsTabStopProperty);
            }

            QuickRailStack.Children.Add(element);
        }

        if (!ReferenceEquals(BtnQuickSale.Parent, QuickRailDock))
        {
            ActionStripDock.Children.Remove(BtnQuickSale);
            BtnQuickSale.Style = railStyle;
            DockPanel.SetDock(BtnQuickSale, Dock.Bottom);
            QuickRailDock.Children.Insert(0, BtnQuickSale);
        }
    }

    // Every element of the bar in shown order: the compiled order, dividers
    // included, unless the user customized it.
    private IReadOnlyList<UIElement> EffectiveRailElements()
    {
        var ordered = ActionMenuCustomization.Parse(UiPreferences.ActionMenuOrder);
        var hidden = ActionMenuCustomization.ParseHidden(UiPreferences.ActionMenuHidden);
        // Without saved order or hides, the order captured at start-up is used, dividers included.
        // Custom orders rebuild from keys and carry no dividers.
        if (!ActionMenuCustomization.IsCustomized(ordered, hidden))
        {
            return _railOrder;
        }

        var result = new List<UIElement>();
        foreach (var key in ActionMenuCustomization.FullOrder(ordered))
        {
            var button = ButtonForActionKey(key);
            if (button != null)
            {
                result.Add(button);
            }
        }
        return result;
    }

    private bool RailOrderMatches(IReadOnlyList<UIElement> elements)
    {
        if (QuickRailStack.Children.Count != elements.Count)
        {
            return false;
        }

        for (var i = 0; i < elements.Count; i++)
        {
            if (!ReferenceEquals(QuickRailStack.Children[i], elements[i]))
            {
                return false;
            }
        }

        return true;
    }

    private bool StripOrderMatches(IReadOnlyList<UIElement> elements)
    {
        var buttons = new List<UIElement>();
        foreach (UIElement child in ActionStripItems.Children)
        {
            if (!ReferenceEquals(child, BtnStripMore) && !ReferenceEquals(child, BtnFloorView))
            {
                buttons.Add(child);
            }
        }

        if (buttons.Count != elements.Count)
        {
            return false;
        }

        for (var i = 0; i < elements.Count; i++)
        {
            // Dividers are compared by kind only, because the strip builds new Rectangles each
            // time and never holds the rail's own dividers.
            if (elements[i] is Button)
            {
                if (!ReferenceEquals(buttons[i], elements[i]))
                {
                    return false;
                }
            }
            else if (buttons[i] is not System.Windows.Shapes.Rectangle)
            {
                return false;
            }
        }

        return true;
    }

    private void SeedActionMenuRules()
    {
        foreach (var button in CustomizableActionButtons())
        {
            // TryAdd keeps a rule visibility already recorded, so seeding again never overwrites a
            // state set by the app.
            _actionMenuRuleVisible.TryAdd(button, button.Visibility == Visibility.Visible);
        }
    }

    private void ApplyActionMenuUserHides()
    {
        foreach (var button in CustomizableActionButtons())
        {
            SetActionMenuVisibility(button, ActionMenuRuleVisible(button));
        }
    }

    private void SetActionMenuVisibility(Button button, bool ruleVisible)
    {
        if (button == null)
        {
            return;
        }

        // Buttons without an action key cannot be user-hidden. Only the rule applies to them, and
        // it is not recorded.
        if (ActionKey(button) is null)
        {
            button.Visibility = ruleVisible ? Visibility.Visible : Visibility.Collapsed;
            return;
        }

        // The rule's wish is stored apart from the shown state, so lifting a user hide later
        // restores the rule's choice rather than Collapsed.
        _actionMenuRuleVisible[button] = ruleVisible;
        button.Visibility = ruleVisible && !IsActionMenuUserHidden(button)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private bool ActionMenuRuleVisible(Button button)
    {
        // A button never seen by the seed falls back to its current Visibility.
        return _actionMenuRuleVisible.TryGetValue(button, out var visible)
            ? visible
            : button.Visibility == Visibility.Visible;
    }

    private bool IsActionMenuUserHidden(Button button)
    {
        var key = ActionKey(button);
        return key is not null
            && ActionMenuCustomization.ParseHidden(UiPreferences.ActionMenuHidden).Contains(key);
    }

    private Button[] CustomizableActionButtons() =>
    [
        BtnQuickOpen,
        BtnQuickTimed,
        BtnQuickPause,
        BtnQuickResume,
        BtnQuickBarOrder,
        BtnQuickPrint,
        BtnQuickBarCustomer,
        BtnQuickLoyalty,
        BtnQuickReports,
        BtnRecentClosed,
        BtnOutage,
    ];

    private Button? ButtonForActionKey(string key) => key switch
    {
        "open" => BtnQuickOpen,
        "timed" => BtnQuickTimed,
        "pause" => BtnQuickPause,
        "resume" => BtnQuickResume,
        "order" => BtnQuickBarOrder,
        "print" => BtnQuickPrint,
        "customer" => BtnQuickBarCustomer,
        "loyalty" => BtnQuickLoyalty,
        "reports" => BtnQuickReports,
        "recent-closed" => BtnRecentClosed,
        "outage" => BtnOutage,
        _ => null,
    };

    private string? ActionKey(Button button)
    {
        if (ReferenceEquals(button, BtnQuickOpen)) return "open";
        if (ReferenceEquals(button, BtnQuickTimed)) return "timed";
        if (ReferenceEquals(button, BtnQuickPause)) return "pause";
        if (ReferenceEquals(button, BtnQuickResume)) return "resume";
        if (ReferenceEquals(button, BtnQuickBarOrder)) return "order";
        if (ReferenceEquals(button, BtnQuickPrint)) return "print";
        if (ReferenceEquals(button, BtnQuickBarCustomer)) return "customer";
        if (ReferenceEquals(button, BtnQuickLoyalty)) return "loyalty";
        if (ReferenceEquals(button, BtnQuickReports)) return "reports";
        if (ReferenceEquals(button, BtnRecentClosed)) return "recent-closed";
        if (ReferenceEquals(button, BtnOutage)) return "outage";
        return null;
    }

    // Numeric overflow rank. 0 = original slot; higher ranks overflow first.
    private int OverflowOrderOf(Button button)
    {
        if (ReferenceEquals(button, BtnQuickBarCustomer)) return 3;
        if (ReferenceEquals(button, BtnQuickLoyalty)) return 4;
        if (ReferenceEquals(button, BtnQuickReports)) return 5;
        if (ReferenceEquals(button, BtnRecentClosed)) return 6;
        // In resume mode the outage toggle ranks just after the original slots.
        if (ReferenceEquals(button, BtnOutage)) return _outageResumeMode ? 1 : 7;
        return 0;
    }

    private void ApplyActionStripState(bool outageResumeMode)
    {
        _outageResumeMode = outageResumeMode;

        // In the rail every button stands alone: ranks and the alert badge
        // mean nothing there.
        if (_actionMenuEffective != ActionMenuPosition.Auto)
        {
            return;
        }

        // The rank is set again on every state change, because it depends on _outageResumeMode,
        // which can flip while the strip is shown.
        ActionStripPanel.SetOverflowOrder(BtnOutage, OverflowOrderOf(BtnOutage));

        // The red alert dot belongs to the toggle: it shows only in resume
        // mode when the toggle itself is overflowed.
        StripMoreAlert.Visibility = outageResumeMode
            && ActionStripItems.Overflowed.Contains(BtnOutage)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void ApplyActionMenuHosts()
    {
        var floorView = _active == "masalar";
        // Auto here means the strip: the effective edge is Auto only when the strip is used, and
        // every other edge uses the rail.
        var railPosition = _actionMenuEffective == ActionMenuPosition.Auto;
        var floorSelected = floorView && railPosition;

        QuickActionBar.Visibility = floorView && !railPosition ? Visibility.Visible : Visibility.Collapsed;

        ActionStrip.Visibility = floorSelected ? Visibility.Visible : Visibility.Collapsed;

        var categoryList = floorView && _categoryStripWanted && HasCategoryList;
        // The category strip is collapsed whenever the strip edge is used, because the categories
        // move to the side rail then.
        CategoryStrip.Visibility = railPosition ? Visibility.Collapsed : Visibility.Visible;
        CategoryTabs.Visibility = !railPosition && categoryList
            ? Visibility.Visible
            : Visibility.Collapsed;

        // The rail is presented for the category list alone — no list, no
        // hairline, no empty column.
        CategoryRail.Visibility = railPosition && categoryList
            ? Visibility.Visible
            : Visibility.Collapsed;

        // The strip starts past the category rail, so the two never overlap. The footprint follows
        // the rail's visibility set just above.
        ActionStrip.Margin = new Thickness(CategoryRailFootprint, 0, 0, 8);

        // Example: Auto with no category list sends BtnFloorView into the strip items; Auto with a
        // list sends it to the rail head; any other edge sends it to the category strip.
        var homeHost = !railPosition ? (Panel)CategoryStripGrid
            : CategoryRail.Visibility == Visibility.Visible ? CategoryRailDock
            : ActionStripItems;
        PlaceFloorViewButton(homeHost);
    }

    // Home is three states: category-strip Grid cell (the template's own
    // look), category-rail head, and strip item (style-sized).
    private void PlaceFloorViewButton(Panel host)
    {
        // Nothing to do when the button is already home, or before
        // InitActionMenu has captured its look.
        if (ReferenceEquals(BtnFloorView.Parent, host) || _floorViewRailLook is not { } look)
        {
            return;
        }

        (BtnFloorView.Parent as Panel)?.Children.Remove(BtnFloorView);
        // Properties from the previous host are cleared first, so a rank, tab stop or dock side
        // cannot leak into the new host.
        BtnFloorView.ClearValue(ActionStripPanel.OverflowOrderProperty);
        BtnFloorView.ClearValue(System.Windows.Input.KeyboardNavigation.IsTabStopProperty);
        BtnFloorView.ClearValue(System.Windows.Controls.DockPanel.DockProperty);

        if (ReferenceEquals(host, CategoryStripGrid))
        {
            BtnFloorView.Height = look.Height;
            BtnFloorView.Margin = look.Margin;
            BtnFloorView.Padding = look.Padding;
            BtnFloorView.HorizontalAlignment = look.Horizontal;
            BtnFloorView.VerticalAlignment = look.Vertical;
            Grid.SetColumn(BtnFloorView, 1);
            CategoryStripGrid.Children.Add(BtnFloorView);
        }
        else if (ReferenceEquals(host, CategoryRailDock))
        {
            BtnFloorView.Height = 44;
            BtnFloorView.Margin = new Thickness(0, 6, 4, 0);
            BtnFloorView.Padding = new Thickness(6, 0, 6, 0);
            BtnFloorView.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            BtnFloorView.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            DockPanel.SetDock(BtnFloorView, Dock.Bottom);
            // Inserted first, since a DockPanel docks children in order. The bottom dock must come
            // before the list that fills the rest.
            CategoryRailDock.Children.Insert(0, BtnFloorView);
        }
        else
        {
            BtnFloorView.Height = 44;
            BtnFloorView.Margin = new Thickness(4, 0, 4, 0);
            BtnFloorView.Padding = new Thickness(10, 0, 10, 0);
            BtnFloorView.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            BtnFloorView.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            // Rank 2 puts the floor-view button after the original slots and resume-mode outage
            // (1), but before customer (3).
            ActionStripPanel.SetOverflowOrder(BtnFloorView, 2);
            ActionStripItems.Children.Insert(
                ActionStripItems.Children.IndexOf(BtnStripMore), BtnFloorView);
        }
    }

    // The space the rail takes at the strip's left edge while it's shown.
    private double CategoryRailFootprint => ActionMenuLayout.CategoryRailFootprint(
        CategoryRail.Visibility == Visibility.Visible);
    private void RenderCategoryRail(IReadOnlyList<CategoryTab> chips)
    {
        // Rows are rebuilt from scratch each time, so the rail always mirrors the given chips in
        // their order.
        CategoryRailList.Children.Clear();
        foreach (var chip in chips)
        {
            CategoryRailList.Children.Add(BuildCategoryRailRow(chip));
        }
    }
}
