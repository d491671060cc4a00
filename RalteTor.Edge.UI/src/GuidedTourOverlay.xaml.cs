using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>
/// <para>
/// Interactive spotlight-tour overlay.
/// Rendered as a full-viewport <see cref="Canvas"/> overlay child of the
/// shell that hosts it, so no <see cref="Window"/> dialog is involved.
/// </para>
///
/// <para>
/// The overlay's own Geri/İleri/Atla buttons and keyboard shortcuts (Enter/Right select
/// the next step, Left the previous, Escape skips) drive the tour. The overlay takes focus
/// when it starts, and a full-bleed transparent backdrop swallows mouse clicks and wheel
/// scrolls while the tour is up.
/// </para>
///
/// <para>
/// Steps whose target is missing, collapsed or zero-sized are not shown. The highlight cutout
/// and the callout card are positioned with <see cref="Canvas.SetLeft(UIElement, double)"/>/<see cref="Canvas.SetTop(UIElement, double)"/>
/// against the target's actual bounds whenever a step is rendered and whenever the overlay/host resizes.
/// <see cref="ResolveTarget"/> re-resolves an overflowed button through
/// <see cref="ActionStripPanel.MoreButton"/>, so the tour highlights a real visible control.
/// </para>
/// </summary>
public partial class GuidedTourOverlay : UserControl
{
    /// <summary>
    /// Gap left around the target's bounds on every side, so the cutout and highlight border do not
    /// touch the control they frame.
    /// </summary>
    private const double CutoutPadding = 6;
    /// <summary>
    /// Space between the inflated target bounds and the callout card, passed to
    /// GuidedTourPlacement.Place.
    /// </summary>
    private const double CalloutGap = 12;

    private FrameworkElement? _hostRoot;
    private Func<bool>? _hasNoTables;
    private GuidedTourNavigator? _navigator;

    /// <summary>Raised when the tour ends — skipped, finished with the last step, or because there was nothing applicable to show (in which case the overlay never became visible).</summary>
    public event EventHandler? Finished;

    public GuidedTourOverlay()
    {
        InitializeComponent();
    }

    #region Public lifecycle

    /// <summary>
    /// Starts the tour over <paramref name="hostRoot"/> (the shell's root element,
    /// already holding this overlay as the highest-Z child).
    /// </summary>
    /// <param name="hostRoot">Shell root this overlay belongs to; step targets are looked up by name in it.</param>
    /// <param name="hasNoTables">
    /// Optional predicate reporting that no tables exist yet. When it returns true, steps
    /// that carry an empty-floor text show that text instead of their regular body.
    /// </param>
    public void Start(FrameworkElement hostRoot, Func<bool>? hasNoTables = null)
    {
        ArgumentNullException.ThrowIfNull(hostRoot);

        // Calling Start again would otherwise leave the previous host subscribed to
        // OnHostSizeChanged, and a resize of it would reposition this tour.
        if (_hostRoot is not null)
        {
            _hostRoot.SizeChanged -= OnHostSizeChanged;
        }

        _hostRoot = hostRoot;
        _hostRoot.SizeChanged += OnHostSizeChanged;

        _hasNoTables = hasNoTables;
        // Availability is judged by the live visual tree through IsStepAvailable, so the visible
        // step set depends on which targets are laid out at start time.
        _navigator = new GuidedTourNavigator(GuidedTourCatalog.Steps, IsStepAvailable);
        _navigator.Start();
        // When no step qualifies, Finished is still raised but the overlay stays collapsed.
        if (_navigator.IsFinished || _navigator.Current is null)
        {
            // Nothing applicable to show right now — treat it as a completed
            // no-op start so callers can still safely persist their first-run flag.
            CompleteTour();
            return;
        }

        Visibility = Visibility.Visible;
        RenderCurrentStep();

        // Re-apply geometry on a later dispatch tick, then focus so the overlay's OWN
        // keyboard shortcuts (Enter/Right/Left/Escape, below) work immediately without requiring
        // the user to first click somewhere inside the overlay.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input,
            new Action(() =>
            {
                // Input priority runs after the pending layout pass, so the first step is
                // positioned against measured bounds before focus is taken.
                UpdateLayoutPositions();
                Focus();
            }));
    }

    /// <summary>
    /// Offers a WPF key-down event received while the overlay owns the shell. Escape
    /// skips, Enter/Right advance and Left goes back. The return value lets
    /// the caller know the key was consumed.
    /// </summary>
    public bool HandleKeyDown(KeyEventArgs e)
    {
        // Keys reaching a hidden or finished overlay are left unhandled, so the shell keeps its
        // normal shortcuts.
        if (Visibility != Visibility.Visible || _navigator is null || _navigator.IsFinished)
        {
            return false;
        }

        switch (e.Key)
        {
            case Key.Escape:
                e.Handled = true;
                SkipTour();
                return true;
            case Key.Right:
            case Key.Enter:
                e.Handled = true;
                AdvanceStep();
                return true;
            case Key.Left:
                e.Handled = true;
                PreviousStep();
                return true;
            default:
                return false;
        }
    }

    #endregion Public lifecycle

    #region Step helpers

    /// <summary>
    /// Whether a step is worth showing right now: only while its target resolves to a
    /// visible element with a measured size — see <see cref="ResolveTarget"/>.
    /// </summary>
    private bool IsStepAvailable(GuidedTourStep step)
    {
        var target = ResolveTarget(step.TargetName);

        // A target that exists but has not been measured yet, at zero width or height, counts as
        // unavailable. The same test guards UpdateLayoutPositions.
        return target is not null && target.IsVisible && target.ActualWidth > 0 && target.ActualHeight > 0;
    }

    /// <summary>
    /// Resolves a step's target element name within the host root — resolving an
    /// overflowed <see cref="ActionStripPanel"/> child to its strip's visible
    /// "More" button (<see cref="ActionStripPanel.MoreButton"/>) rather than the hidden
    /// overflowed control. Returns <c>null</c> when the name is not declared.
    /// </summary>
    private FrameworkElement? ResolveTarget(string targetName)
    {
        var declared = _hostRoot?.FindName(targetName) as FrameworkElement;
        // A control pushed into the strip's overflow is still declared but not visible. Without
        // this redirect its step would be dropped as unavailable, or it would spotlight an
        // invisible spot.
        if (declared?.Parent is ActionStripPanel strip
            && strip.Overflowed.Contains(declared)
            && strip.MoreButton is FrameworkElement more)
        {
            return more;
        }

        return declared;
    }

    private void AdvanceStep()
    {
        if (_navigator is null)
        {
            return;
        }

        _navigator.Next();
        // Next past the last visible step ends the tour, so "Bitir" on the final step and Enter or
        // Right behave alike.
        if (_navigator.IsFinished || _navigator.Current is null)
        {
            CompleteTour();
            return;
        }

        RenderCurrentStep();
    }

    private void PreviousStep()
    {
        if (_navigator is null || _navigator.IsFinished)
        {
            return;
        }

        // Back on the first step leaves the index unchanged, and re-rendering is skipped then.
        var before = _navigator.CurrentIndex;
        _navigator.Back();
        if (_navigator.CurrentIndex != before)
        {
            RenderCurrentStep();
        }
    }

    private void SkipTour()
    {
        _navigator?.Skip();
        CompleteTour();
    }

    /// <summary>
    /// Tears the overlay down, unsubscribes host listeners and raises
    /// <see cref="Finished"/>.
    /// </summary>
    private void CompleteTour()
    {
        if (_hostRoot is not null)
        {
            // This detach is the counterpart of the subscription in Start. Skipping it would keep
            // the overlay reacting to host resizes after the tour ends.
            _hostRoot.SizeChanged -= OnHostSizeChanged;
        }

        Visibility = Visibility.Collapsed;
        Finished?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Renders the current step's highlight + callout and positions them via
    /// <see cref="UpdateLayoutPositions"/> — called now and again on a later dispatch tick
    /// so freshly-materialized layout is measured.
    /// </summary>
    private void RenderCurrentStep()
    {
        // This check guards callers that render after the navigator has moved past its end.
        if (_navigator is null || _navigator.IsFinished || _navigator.Current is not { } step)
        {
            CompleteTour();
            return;
        }

        // The counter uses visible positions, so skipped steps are not counted. For example, the
        // second of four available steps reads "2 / 4".
        StepCounterText.Text = $"{_navigator.VisiblePosition} / {_navigator.VisibleCount}";
        StepTitleText.Text = step.Title;

        // Show the empty-floor text only when the step has one and the caller
        // reports that no tables exist yet.
        var hasNoTables = !string.IsNullOrWhiteSpace(step.EmptyFloorBody) && _hasNoTables?.Invoke() == true;
        StepBodyText.Text = hasNoTables ? step.EmptyFloorBody! : step.Body;
        BackBtn.IsEnabled = _navigator.CanGoBack;
        NextBtn.Content = _navigator.HasNext ? "İleri" : "Bitir";

        UpdateLayoutPositions();
        // The second pass at Loaded priority re-measures after the new text has changed the card's
        // size.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(UpdateLayoutPositions));
    }

    /// <summary>
    /// Re-applies the highlight cutout + callout card position for the current step. Safe
    /// to call any time. Skipped entirely while there is
    /// no target or the overlay is hidden.
    /// </summary>
    private void UpdateLayoutPositions()
    {
        if (Visibility != Visibility.Visible || _hostRoot is null || _navigator?.Current is not { } step)
        {
            return;
        }

        var target = ResolveTarget(step.TargetName);
        // Returning here keeps the previous cutout rather than drawing one at the origin.
        if (target is null || !target.IsVisible || target.ActualWidth <= 0 || target.ActualHeight <= 0)
        {
            // No reliable geometry yet — don't commit a fake cutout at (0,0).
            // Keep showing the current step's text and backdrop.
            return;
        }

        // The overlay's own size is preferred, and the host's size is used while the overlay has
        // not been measured yet.
        var viewportWidth = ActualWidth > 0 ? ActualWidth : _hostRoot.ActualWidth;
        var viewportHeight = ActualHeight > 0 ? ActualHeight : _hostRoot.ActualHeight;
        if (viewportWidth <= 0 || viewportHeight <= 0)
        {
            return;
        }

        // Full viewport backdrop.
        FullViewportGeometry.Rect = new Rect(0, 0, viewportWidth, viewportHeight);

        // Compute the target's bounds in the OVERLAY's own coordinate space, regardless
        // of which page or section the target lives in.
        Rect bounds;
        // TransformToVisual throws when the target and the overlay no longer share a visual
        // ancestor.
        try
        {
            var transform = target.TransformToVisual(this);
            bounds = transform.TransformBounds(new Rect(target.RenderSize));
        }
        catch (InvalidOperationException)
        {
            // Target detached from the visual tree mid-frame — skip this pass.
            return;
        }

        var cutout = bounds;
        // Inflating widens each side by CutoutPadding. A 100×40 target at (50,20) becomes a 112×52
        // cutout at (44,14).
        cutout.Inflate(CutoutPadding, CutoutPadding);
        CutoutGeometry.Rect = cutout;
        CutoutGeometry.RadiusX = 10;
        CutoutGeometry.RadiusY = 10;
        // Math.Max guards the Width and Height assignments, which reject negative values.
        HighlightBorder.Width = Math.Max(0, cutout.Width);
        HighlightBorder.Height = Math.Max(0, cutout.Height);
        Canvas.SetLeft(HighlightBorder, cutout.Left);
        Canvas.SetTop(HighlightBorder, cutout.Top);

        // Measure the card with its CURRENT text so the placement follows text changes
        // even when the target stays put.
        CalloutCard.UpdateLayout();
        var cardWidth = CalloutCard.ActualWidth > 0 ? CalloutCard.ActualWidth : CalloutCard.Width;
        var cardHeight = CalloutCard.ActualHeight;
        // A card that has never been arranged reports zero height, so it is measured at its fixed
        // width with unbounded height instead.
        if (cardHeight <= 0)
        {
            CalloutCard.Measure(new Size(cardWidth, double.PositiveInfinity));
            cardHeight = CalloutCard.DesiredSize.Height;
        }

        // Placement uses the uninflated bounds. The card's distance from the target is controlled
        // by CalloutGap alone.
        var (left, top) = GuidedTourPlacement.Place(
            bounds.Left, bounds.Top, bounds.Width, bounds.Height,
            cardWidth, cardHeight, viewportWidth, viewportHeight, CalloutGap);

        Canvas.SetLeft(CalloutCard, left);
        Canvas.SetTop(CalloutCard, top);
    }

    #endregion Step helpers

    #region Event handlers

    private void OnNextClick(object sender, RoutedEventArgs e)
    {
        AdvanceStep();
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        PreviousStep();
    }

    private void OnSkipClick(object sender, RoutedEventArgs e)
    {
        SkipTour();
    }

    /// <summary>
    /// Catches navigation keys while this overlay has focus. Escape skips, Enter/Right
    /// advance and Left goes back.
    /// </summary>
    private void OnOverlayPreviewKeyDown(object sender, KeyEventArgs e)
    {
        HandleKeyDown(e);
    }

    private void OnOverlaySizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateLayoutPositions();
    }

    private void OnHostSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateLayoutPositions();
    }

    /// <summary>Swallows every backdrop click so the UI underneath can't be used while the tour is up — only this overlay's own Geri/İleri/Atla buttons drive navigation.</summary>
    private void OnBackdropMouseButton(object sender, MouseButtonEventArgs e)
    {
        // Handling both MouseDown and MouseUp stops the clicks from bubbling to the shell.
        // Controls beneath are not reached because this grid covers them in hit testing.
        e.Handled = true;
    }

    private void OnBackdropMouseWheel(object sender, MouseWheelEventArgs e)
    {
        e.Handled = true;
    }

    #endregion Event handlers
}
