/*
 * Shows pending customer inbox requests in a small popup anchored near the owner window's
 * bottom-right corner, and sends each row's chosen action to the local HTTP API. The owner calls
 * Reconcile with the ids that are still eligible and any new items; Reconcile drops stale rows,
 * adds new ones and closes the window once it is empty. Every HTTP row action goes through
 * ExecuteRowActionAsync, which marks the row busy and posts with the shared cancellation token. It
 * then removes the row and reports through the owner callbacks, or shows the error on the row. The
 * _isClosed, _isOwnerClosed and _cts fields are shared by all handlers, so nothing runs or reports
 * after the window or its owner has closed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>
/// Customer request popup: minimal layout with the request feed and an entry point to the inbox.
/// </summary>
public partial class CustomerRequestPopupWindow : global::Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Null only when the parameterless constructor is used alone; ExecuteRowActionAsync and
    /// EnsureShiftOpenAsync check for null before any request is sent.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Turns a failed response into the message shown on the row and sent to the feed; when null, a
    /// generic message with the numeric HTTP status is used instead.
    /// </summary>
    private readonly Func<HttpResponseMessage, Task<string>>? _readErrorAsync;
    /// <summary>
    /// Awaited after a successful or already-resolved action, and only while the owner is still
    /// open, so the owner can refresh its own state.
    /// </summary>
    private readonly Func<Task>? _onMutatedAsync;
    private readonly Action? _onOpenInbox;
    /// <summary>
    /// Receives message, level and channel; used for errors, already-resolved results and rows that
    /// vanished while their reject panel was open.
    /// </summary>
    private readonly Action<string, string, string>? _onFeed;
    /// <summary>Success status on the owner window — no customer.inbox feed spam.</summary>
    private readonly Action<string>? _onStatus;
    /// <summary>
    /// Bound as the list's items source; its count drives the header text, and reaching zero closes
    /// the window.
    /// </summary>
    private readonly ObservableCollection<CustomerRequestPopupRowVm> _rows = new();
    /// <summary>
    /// Cancelled on close; its token goes to every post, and later IsCancellationRequested checks
    /// stop a late result from touching rows or callbacks.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Set by both close paths; once true, every handler returns early and Reconcile does nothing.
    /// </summary>
    private bool _isClosed;
    /// <summary>
    /// Set only by ShutdownForOwnerClose; suppresses feed lines, status text and refresh callbacks
    /// while the owner is closing.
    /// </summary>
    private bool _isOwnerClosed;
    /// <summary>
    /// True while PlaceAtOwnerBottomRight sets Left/Top, so the LocationChanged this raises is not
    /// counted as a user move.
    /// </summary>
    private bool _isPlacing;
    /// <summary>
    /// Once the user drags the window, automatic placement stops changing Left/Top, but the height
    /// limits are still applied.
    /// </summary>
    private bool _userMoved;

    public CustomerRequestPopupWindow()
    {
        InitializeComponent();
        WindowSizingHelper.FitToWorkArea(this);
        // Placement runs again on load, on first render and on every size change because
        // ActualWidth/ActualHeight are only known after layout.
        Loaded += (_, _) => PlaceAtOwnerBottomRight();
        ContentRendered += (_, _) => PlaceAtOwnerBottomRight();
        SizeChanged += (_, _) => PlaceAtOwnerBottomRight();
        LocationChanged += OnLocationChanged;
        // Sets the tr-TR culture on the element tree, which WPF bindings use for formatting dates
        // and numbers.
        Language = XmlLanguage.GetLanguage("tr-TR");
        RequestsList.ItemsSource = _rows;
        // Every close, whether from the button or from code, passes through OnWindowClosed, which
        // cancels pending requests.
        Closed += OnWindowClosed;
    }

    public CustomerRequestPopupWindow(
        Window owner,
        HttpClient http,
        Func<HttpResponseMessage, Task<string>>? readErrorAsync,
        Func<Task>? onMutatedAsync,
        Action onOpenInbox,
        Action<string, string, string> onFeed,
        Action<string>? onStatus = null)
        : this()
    {
        // Owner must be set before placement, because PlaceAtOwnerBottomRight reads it to pick the
        // monitor and the anchor bounds.
        Owner = owner;
        _http = http;
        _readErrorAsync = readErrorAsync;
        _onMutatedAsync = onMutatedAsync;
        _onOpenInbox = onOpenInbox;
        _onFeed = onFeed;
        _onStatus = onStatus;
        // At this point the window has no layout yet, so placement uses Width/Height or the
        // fallback size.
        PlaceAtOwnerBottomRight();
    }

    public int PendingRowCount => _rows.Count;

    private void OnLocationChanged(object? sender, EventArgs e)
    {
        // Moves before Loaded and moves caused by this window's own placement do not mark the
        // window as user-moved.
        if (_isPlacing || !IsLoaded)
        {
            return;
        }

        _userMoved = true;
    }

    private void PlaceAtOwnerBottomRight()
    {
        var work = MonitorWorkArea.GetForWindow(Owner, this);
        // Restored rather than reset to false, so a nested call cannot clear the flag while an
        // outer call is still placing.
        var wasPlacing = _isPlacing;
        _isPlacing = true;
        try
        {
            // A zero work-area height leaves the size limits alone. Example: a 1040-pixel-high
            // work area gives MaxHeight = floor(728.0) = 728.
            if (work.Height > 0)
            {
                // Popup max is 70 % of the work-area height; the minimum height must never exceed it.
                var maxHeight = Math.Floor(work.Height * 0.7);
                if (MinHeight > maxHeight)
                {
                    MinHeight = maxHeight;
                }

                MaxHeight = maxHeight;
                // Height is NaN when sizing is automatic, so only a finite explicit height is
                // shrunk.
                if (double.IsFinite(Height) && Height > maxHeight)
                {
                    Height = maxHeight;
                }
            }

            // The size limits above are applied even after a user move; only the position is left
            // alone.
            if (_userMoved)
            {
                return;
            }

            // Before layout ActualWidth/ActualHeight are 0, so the declared size is used instead;
            // if that is unusable too, the fallback is 440 wide and 460 high, capped at MaxHeight.
            var width = ActualWidth > 0 ? ActualWidth : Width;
            var height = ActualHeight > 0 ? ActualHeight : Height;
            if (!double.IsFinite(width) || width <= 0)
            {
                width = 440;
            }

            if (!double.IsFinite(height) || height <= 0)
            {
                height = Math.Min(460, MaxHeight);
            }
            else if (double.IsFinite(MaxHeight) && height > MaxHeight)
            {
                height = MaxHeight;
            }

            // The anchor box defaults to the whole work area and narrows to the owner's bounds
            // below.
            var rightEdge = work.Right;
            var bottomEdge = work.Bottom;
            var leftEdge = work.Left;
            var topEdge = work.Top;

            // Prefer the owner window's bounds while it is neither minimized nor maximized.
            var owner = Owner;
            // A minimized or maximized owner falls back to the work-area box, since its Left/Top
            // then describe restore bounds rather than the visible window.
            if (owner is not null &&
                owner.WindowState is not (WindowState.Minimized or WindowState.Maximized))
            {
                var ownerWidth = owner.ActualWidth > 0 ? owner.ActualWidth : owner.Width;
                var ownerHeight = owner.ActualHeight > 0 ? owner.ActualHeight : owner.Height;
                if (ownerWidth > 0 &&
                    ownerHeight > 0 &&
                    double.IsFinite(owner.Left) &&
                    double.IsFinite(owner.Top))
                {
                    // Owner bounds are clamped into the work area, with right/bottom kept no
                    // smaller than left/top, so an owner partly off-screen still yields a valid
                    // box.
                    leftEdge = Math.Clamp(owner.Left, work.Left, work.Right);
                    topEdge = Math.Clamp(owner.Top, work.Top, work.Bottom);
                    rightEdge = Math.Clamp(owner.Left + ownerWidth, leftEdge, work.Right);
                    bottomEdge = Math.Clamp(owner.Top + ownerHeight, topEdge, work.Bottom);
                }
            }

            // Math.Max keeps each clamp range non-empty when the popup is wider or taller than the
            // box, since Math.Clamp throws if min exceeds max. Example with a 0..1920 x 0..1040
            // work area, no owner box and a 440x460 popup: left = 1920-440-16 = 1464 within [0,
            // 1480], and top = 1040-460-16 = 564 within [0, 580].
            var maxLeft = Math.Max(leftEdge, rightEdge - width);
            var maxTop = Math.Max(topEdge, bottomEdge - height);
            var left = Math.Clamp(rightEdge - width - 16, leftEdge, maxLeft);
            var top = Math.Clamp(bottomEdge - height - 16, topEdge, maxTop);
            // The second clamp keeps the popup inside the work area even when the owner box is
            // smaller than the popup.
            var maxLeftInWork = Math.Max(work.Left, work.Right - width);
            var maxTopInWork = Math.Max(work.Top, work.Bottom - height);
            Left = Math.Clamp(left, work.Left, maxLeftInWork);
            Top = Math.Clamp(top, work.Top, maxTopInWork);
        }
        finally
        {
            _isPlacing = wasPlacing;
        }
    }

    /// <summary>
    /// Edits the bound collection, so it must run on the UI thread like any change to an
    /// ObservableCollection shown by WPF.
    /// </summary>
    public void Reconcile(
        IReadOnlySet<long> activeEligibleIds,
        IReadOnlyList<CustomerInboxItemDto> newItems,
        WaiterCallLabel callLabel)
    {
        if (_isClosed)
        {
            return;
        }

        // Walks backwards so RemoveAt does not shift rows not yet visited. Busy rows are kept even
        // when no longer eligible, so an in-flight action can finish and report its own result.
        for (var i = _rows.Count - 1; i >= 0; i--)
        {
            var row = _rows[i];
            if (!row.IsBusy && !activeEligibleIds.Contains(row.Id))
            {
                var wasRejectOpen = row.IsRejecting;
                _rows.RemoveAt(i);
                // Row vanished while the reject panel was open → one feed line.
                if (wasRejectOpen && !_isOwnerClosed)
                {
                    _onFeed?.Invoke($"{row.TableName}: istek başka yerden sonuçlandı", "info", "customer.inbox");
                }
            }
            else
            {
                // Re-label the relative-time line.
                row.RefreshTimeText();
            }
        }

        // Adds only ids not already shown, so repeating the same items does not duplicate rows;
        // new rows are appended at the end.
        foreach (var item in newItems)
        {
            if (_rows.All(r => r.Id != item.Id))
            {
                _rows.Add(new CustomerRequestPopupRowVm(item, callLabel));
            }
        }

        UpdateHeaderCount();
        // An empty list closes the window only once it has loaded; before that the window is left
        // open.
        if (_rows.Count == 0 && IsLoaded)
        {
            Close();
        }
    }

    public void ShutdownForOwnerClose()
    {
        // Set before the early return, so an action still awaiting a response skips the owner
        // callbacks even if the window had already closed.
        _isOwnerClosed = true;
        if (_isClosed)
        {
            return;
        }

        // State is set and requests are cancelled before Close; the catch ignores Close failing,
        // for example when the window is already closing.
        _isClosed = true;
        _cts.Cancel();
        _rows.Clear();
        try
        {
            Close();
        }
        catch
        {
            // Window may already be in close pipeline.
        }
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        // Runs for every close, including the ones from Reconcile and RemoveRowAndCloseIfEmpty, so
        // in-flight posts are cancelled and late results are ignored.
        _isClosed = true;
        _cts.Cancel();
        _rows.Clear();
    }

    private void UpdateHeaderCount()
    {
        if (HeaderCountText is not null)
        {
            HeaderCountText.Text = $"{_rows.Count} istek";
        }
    }

    private async void OnCompleteWaiterClick(object sender, RoutedEventArgs e)
    {
        // The clicked element's Tag carries the row view model; clicks from anything else are
        // ignored.
        if (sender is not FrameworkElement element ||
            element.Tag is not CustomerRequestPopupRowVm row)
        {
            return;
        }

        // Posts an empty JSON object; no successStatus is given, so success removes the row
        // without an owner status line.
        await ExecuteRowActionAsync(
            row,
            ct => _http!.PostAsJsonAsync($"/api/local/customer-inbox/{row.Id}/done", new { }, ct));
    }

    private async void OnApproveOrderClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element ||
            element.Tag is not CustomerRequestPopupRowVm row)
        {
            return;
        }

        await ExecuteRowActionAsync(
            row,
            ct => _http!.PostAsJsonAsync($"/api/local/customer-inbox/{row.Id}/approve", new { }, ct));
    }

    private async void OnOpenTableClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element ||
            element.Tag is not CustomerRequestPopupRowVm row)
        {
            return;
        }

        // Opening a table needs an open shift; if the gate fails, the row is left unchanged and
        // nothing is sent.
        if (!await EnsureShiftOpenAsync())
        {
            return;
        }

        await ExecuteRowActionAsync(
            row,
            ct => _http!.PostAsJsonAsync(
                $"/api/local/customer-inbox/{row.Id}/open",
                new CustomerInboxOpenRequest(null, null, 1),
                ct),
            successStatus: $"{row.TableName}: masa açıldı.");
    }

    private async void OnApproveTournamentCashClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element ||
            element.Tag is not CustomerRequestPopupRowVm row)
        {
            return;
        }

        // The cash approval goes through the shift gate, while the free approval below does not.
        if (!await EnsureShiftOpenAsync())
        {
            return;
        }

        await ExecuteRowActionAsync(
            row,
            ct => _http!.PostAsJsonAsync(
                $"/api/local/customer-inbox/{row.Id}/tournament-approve",
                new CustomerInboxTournamentApproveRequest("cash"),
                ct),
            successStatus: $"{row.TableName}: turnuva katılımı onaylandı (nakit).");
    }

    private async void OnApproveTournamentFreeClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element ||
            element.Tag is not CustomerRequestPopupRowVm row)
        {
            return;
        }

        await ExecuteRowActionAsync(
            row,
            ct => _http!.PostAsJsonAsync(
                $"/api/local/customer-inbox/{row.Id}/tournament-approve",
                new CustomerInboxTournamentApproveRequest("free"),
                ct),
            successStatus: $"{row.TableName}: turnuva katılımı onaylandı (ücretsiz).");
    }

    /// <summary>Inline reject: opens the reason block on the card and closes any other open one.</summary>
    private void OnBeginRejectClick(object sender, RoutedEventArgs e)
    {
        if (_isClosed)
        {
            return;
        }

        if (sender is not FrameworkElement element ||
            element.Tag is not CustomerRequestPopupRowVm row ||
            row.IsBusy ||
            !row.SupportsReject)
        {
            return;
        }

        // Only one reject panel is open at a time: any other open panel is collapsed and its error
        // cleared, but its typed reason is kept.
        foreach (var other in _rows)
        {
            if (!ReferenceEquals(other, row) && other.IsRejecting)
            {
                other.IsRejecting = false;
                other.ErrorText = null;
            }
        }

        row.ErrorText = null;
        row.IsRejecting = true;
    }

    /// <summary>Back button — collapses only the reason block; the row stays open.</summary>
    private void OnCancelRejectClick(object sender, RoutedEventArgs e)
    {
        if (_isClosed)
        {
            return;
        }

        if (sender is not FrameworkElement element ||
            element.Tag is not CustomerRequestPopupRowVm row ||
            row.IsBusy)
        {
            return;
        }

        // Clears the typed reason, unlike collapsing through another row's reject click, which
        // keeps it.
        row.RejectReason = string.Empty;
        row.ErrorText = null;
        row.IsRejecting = false;
    }

    /// <summary>Hazır-sebep chip — fills the reason text box; operator may still edit before confirming.</summary>
    private void OnQuickRejectReasonClick(object sender, RoutedEventArgs e)
    {
        if (_isClosed)
        {
            return;
        }

        // The chip's string Content is the reason text; chips with non-string content are ignored.
        if (sender is not System.Windows.Controls.ContentControl contentControl ||
            contentControl.Tag is not CustomerRequestPopupRowVm row ||
            row.IsBusy ||
            contentControl.Content is not string reason)
        {
            return;
        }

        row.RejectReason = reason;
        row.ErrorText = null;
    }

    private async void OnConfirmRejectClick(object sender, RoutedEventArgs e)
    {
        if (_isClosed)
        {
            return;
        }

        if (sender is not FrameworkElement element ||
            element.Tag is not CustomerRequestPopupRowVm row ||
            row.IsBusy)
        {
            return;
        }

        // A null reason counts as empty, and the trimmed text is what gets sent.
        var reason = (row.RejectReason ?? string.Empty).Trim();
        // Only tournament_join rows may be rejected without a reason; any other kind with a blank
        // reason shows an error on the row and sends nothing.
        var isTournamentRefusal = string.Equals(row.Kind, "tournament_join", StringComparison.Ordinal);
        if (!isTournamentRefusal && string.IsNullOrWhiteSpace(reason))
        {
            row.ErrorText = "Red nedeni zorunludur.";
            return;
        }

        // Tournament join refusals without a typed reason still send a non-empty reason.
        var effectiveReason =
            isTournamentRefusal && string.IsNullOrWhiteSpace(reason)
                ? "Kafe isteği reddetti."
                : reason;

        // The status line echoes the reason actually sent, including the default one.
        await ExecuteRowActionAsync(
            row,
            ct => _http!.PostAsJsonAsync(
                $"/api/local/customer-inbox/{row.Id}/reject",
                new CustomerInboxRejectRequest(effectiveReason),
                ct),
            successStatus: $"{row.TableName}: istek reddedildi ({effectiveReason}).");
    }

    /// <summary>Focuses the reason field and puts the caret at its end when the block expands.</summary>
    private void OnRejectTextBoxIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_isClosed || e.NewValue is not true || sender is not System.Windows.Controls.TextBox textBox)
        {
            return;
        }

        // Deferred so focus lands after the block has become visible.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_isClosed || !textBox.IsVisible)
            {
                return;
            }

            // Activate brings the popup forward so focus can enter the text box; the caret goes
            // after any chip-filled text.
            Activate();
            textBox.Focus();
            textBox.CaretIndex = textBox.Text.Length;
        }));
    }

    private void OnOpenInboxClick(object sender, RoutedEventArgs e)
    {
        if (_isClosed)
        {
            return;
        }

        // A busy row ignores the click; beyond this check the row is not used.
        if (sender is not FrameworkElement element ||
            element.Tag is not CustomerRequestPopupRowVm row ||
            row.IsBusy)
        {
            return;
        }

        if (_onOpenInbox is not null)
        {
            // Queued on the dispatcher, so the callback runs after this click handler has
            // returned.
            Dispatcher.BeginInvoke(_onOpenInbox);
        }
    }

    private async Task ExecuteRowActionAsync(
        CustomerRequestPopupRowVm row,
        Func<CancellationToken, Task<HttpResponseMessage>> sendAsync,
        string? successStatus = null)
    {
        // A busy row, a closed window or a cancelled token sends nothing, which also stops double
        // submits from repeated clicks.
        if (_isClosed || row.IsBusy || _http is null || _cts.IsCancellationRequested)
        {
            return;
        }

        // While IsBusy is set, other actions on the row are refused and Reconcile keeps the row
        // until the response is handled.
        row.IsBusy = true;
        row.ErrorText = null;
        try
        {
            using var response = await sendAsync(_cts.Token);
            // The window may have closed while the post was awaited; the result is then dropped.
            if (_isClosed || _cts.IsCancellationRequested)
            {
                return;
            }

            if (response.IsSuccessStatusCode)
            {
                // The row is removed first, and the window closes if it was the last one; the
                // callbacks still run as long as the owner is open.
                RemoveRowAndCloseIfEmpty(row);
                if (!_isOwnerClosed)
                {
                    // Owner status line only (no customer.inbox feed spam).
                    if (!string.IsNullOrWhiteSpace(successStatus))
                    {
                        _onStatus?.Invoke(successStatus);
                    }

                    if (_onMutatedAsync is not null)
                    {
                        await _onMutatedAsync();
                    }
                }

                return;
            }

            // Example: a 409 response with no error reader gives the generic text ending in (HTTP
            // 409).
            var message = _readErrorAsync is not null
                ? await _readErrorAsync(response)
                : $"İşlem tamamlanamadı (HTTP {(int)response.StatusCode}).";

            // Checked again because reading the error body is awaited, and the window or owner may
            // close meanwhile.
            if (_isClosed || _isOwnerClosed || _cts.IsCancellationRequested)
            {
                return;
            }

            // CustomerRequestPopupPolicy decides from the status code and message text; a match is
            // handled like success, but with an info feed line instead of a status line.
            if (CustomerRequestPopupPolicy.IsAlreadyResolvedHttpError((int)response.StatusCode, message))
            {
                // Already resolved elsewhere: drop the row with a quiet info feed line.
                RemoveRowAndCloseIfEmpty(row);
                if (!_isOwnerClosed)
                {
                    _onFeed?.Invoke($"{row.TableName}: {message}", "info", "customer.inbox");
                    if (_onMutatedAsync is not null)
                    {
                        await _onMutatedAsync();
                    }
                }

                return;
            }

            // Any other failure keeps the row, shows the message on it and sends an error feed
            // line, so the user can retry.
            row.ErrorText = message;
            _onFeed?.Invoke($"{row.TableName}: {message}", "error", "customer.inbox");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // TaskCanceledException also covers an HttpClient timeout; a cancellation caused by
            // closing is told apart through _cts and ends silently.
            if (_isClosed || _cts.IsCancellationRequested)
            {
                return;
            }

            row.ErrorText = "Kasa servisine ulaşılamadı — tekrar deneyin.";
            _onFeed?.Invoke(
                $"{row.TableName}: Kasa servisine ulaşılamadı — tekrar deneyin.",
                "error",
                "customer.inbox");
        }
        finally
        {
            // IsBusy is left set after close, by which point the row list has already been
            // cleared.
            if (!_isClosed)
            {
                row.IsBusy = false;
            }
        }
    }

    /// <summary>
    /// Remove just returns false if the row is already gone, for example after Reconcile dropped
    /// it.
    /// </summary>
    private void RemoveRowAndCloseIfEmpty(CustomerRequestPopupRowVm row)
    {
        _rows.Remove(row);
        UpdateHeaderCount();
        if (_rows.Count == 0)
        {
            Close();
        }
    }

    private async Task<bool> EnsureShiftOpenAsync()
    {
        // Once the popup or owner has closed, this returns false without prompting.
        if (_isClosed || _isOwnerClosed)
        {
            return false;
        }

        // The owner main window runs the shift gate itself.
        if (Owner is MainWindow owner)
        {
            return await owner.EnsureShiftOpenForWindowAsync(owner);
        }

        // Without an HttpClient the gate is skipped and true is returned; ExecuteRowActionAsync
        // then sends nothing anyway.
        if (_http is null)
        {
            return true;
        }

        var ok = await ShiftGate.EnsureShiftOpenAsync(
            _http,
            () =>
            {
                // The dialog's owner is the owner window, or this popup once loaded, or no window
                // at all.
                var dialog = new OpenShiftDialog(_http, null)
                {
                    Owner = Owner ?? (IsLoaded ? this : null)
                };
                return dialog.ShowDialog() == true;
            },
            default);
        if (!ok)
        {
            _onStatus?.Invoke("Vardiya açılmadan işlem yapılamaz.");
        }

        return ok;
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) =>
        Close();
}
