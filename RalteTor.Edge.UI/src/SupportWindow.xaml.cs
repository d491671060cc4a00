/*
 * Runs the support window as a client of a local HTTP service: it lists tickets, shows the
 * selected ticket's thread with image thumbnails, and lets the user open tickets, reply, retry
 * queued images and rate a ticket. Loading adds the station token header and fetches the overview,
 * whose attachment policy configures both image strips. Selecting a row loads its detail, which
 * sets up the reply controls, reply strip and rating, then fetches thumbnails one call at a time.
 * _openTicketId is rechecked after awaits so late responses for an earlier selection are dropped,
 * and busy flags keep a send, reply or rating from overlapping itself.
 */
using RalteTor.Edge.Shared;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Wpf.Ui.Controls;
using WpfTextBox = System.Windows.Controls.TextBox;
using TextBlock = System.Windows.Controls.TextBlock;

namespace RalteTor.Edge.UI;

/// <summary>Support and feedback window.</summary>
public partial class SupportWindow : FluentWindow
{
    /// <summary>
    /// Web defaults read camelCase property names case-insensitively; every JSON body read in this
    /// class goes through these options.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // Plain text calls get a short ceiling; calls that carry images get a longer one.
    static readonly TimeSpan PlainBudget = TimeSpan.FromSeconds(25);
    static readonly TimeSpan AttachmentBudget = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Built on each call so it uses BrandContext.Current as it is at that moment; used at
    /// construction and again whenever the overview reports the cloud as available.
    /// </summary>
    static string NoticeSentence() => "Talebiniz " + BrandContext.Current.SupportTeamDative + " iletilir, yanıtlar burada görünür.";

    /// <summary>
    /// Shown when a sending call throws; the inputs are cleared only after a successful response,
    /// so the text and images it mentions are still in place.
    /// </summary>
    const string CoreUnreachable = "Kasa servisine ulaşılamadı. Yazdıklarınız ve eklediğiniz görseller duruyor, yeniden deneyin.";

    /// <summary>
    /// The client timeout equals the longer budget, so the per-call CancellationTokenSource budgets
    /// set the real limit; OnClosed disposes this client.
    /// </summary>
    readonly HttpClient _http = new()
    {
        BaseAddress = new Uri("http://127.0.0.1:9477"),
        Timeout = AttachmentBudget,
    };

    /// <summary>
    /// Both collections are cleared and refilled from each response rather than patched.
    /// </summary>
    readonly ObservableCollection<SupportListRow> _rows = new();
    readonly ObservableCollection<SupportMessageRow> _messages = new();
    /// <summary>
    /// Keys combine ticket id, image id and size, e.g. "12:7:thumb"; only successful decodes are
    /// stored, so a failed image is requested again next time.
    /// </summary>
    readonly Dictionary<string, BitmapSource> _imageCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Null until an overview carries a policy; ConfigureReplyStrip hides the reply strip while it
    /// is null.
    /// </summary>
    SupportAttachmentsDto? _attachmentPolicy;
    /// <summary>
    /// Each is asked for a ClientRequestId from a key built from the request content and is reset
    /// only after a successful post.
    /// </summary>
    readonly RetryIdentity _ticketIdentity = new();
    readonly RetryIdentity _replyIdentity = new();
    /// <summary>
    /// The ticket whose thread is shown; async loads compare against it after awaiting and drop
    /// their results when it has changed.
    /// </summary>
    long? _openTicketId;
    /// <summary>
    /// Re-entry guards, one each for sending, replying and rating, set before the call and cleared
    /// in finally.
    /// </summary>
    bool _sending;
    bool _replying;
    bool _rating;
    /// <summary>
    /// Zero means no star picked; OnPickStar sets it and SubmitRatingAsync refuses anything the
    /// catalog does not accept.
    /// </summary>
    int _selectedRating;

    /// <summary>Station token, sent with each call when present.</summary>
    public string? StationToken { get; init; }

    /// <summary>Screen that opened the window, for the ticket record.</summary>
    public string? Screen { get; init; }

    public SupportWindow()
    {
        InitializeComponent();
        NoticeText.Text = NoticeSentence();
        WindowSizingHelper.FitToWorkArea(this);
        TicketList.ItemsSource = _rows;
        MessageList.ItemsSource = _messages;

        // Caps typing at the catalog lengths so the boxes cannot hold more than those limits.
        SubjectBox.MaxLength = SupportTicketCatalog.MaxSubjectLength;
        BodyBox.MaxLength = SupportTicketCatalog.MaxBodyLength;
        ReplyBox.MaxLength = SupportTicketCatalog.MaxBodyLength;
        RatingCommentBox.MaxLength = SupportTicketCatalog.MaxRatingCommentLength;

        // Defaults are picked by value; OnCategoryChanged then shows the priority panel only for
        // categories that ask for one.
        PriorityBox.ItemsSource = SupportTicketCatalog.Priorities;
        PriorityBox.SelectedValue = "normal";
        CategoryBox.ItemsSource = SupportTicketCatalog.Categories;
        CategoryBox.SelectedValue = "support";

        // Both strips share one prepare delegate and capture source, so every image goes through
        // PrepareAsync before it can be uploaded.
        foreach (var strip in new[] { NewTicketStrip, ReplyStrip })
        {
            strip.Prepare = PrepareAsync;
            strip.CaptureSource = CaptureTarget;
        }

        // Ctrl+V with an image on the clipboard goes to the attachment strip.
        RoutePasteToStrip(BodyBox, NewTicketStrip);
        RoutePasteToStrip(ReplyBox, ReplyStrip);

        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    /// <summary>The window that owns this one.</summary>
    internal Window? CaptureTarget() => Owner;

    /// <summary>Hands a clipboard image to the strip on Ctrl+V instead of the text box.</summary>
    static void RoutePasteToStrip(WpfTextBox box, SupportAttachmentStrip strip)
    {
        // A text box may report Paste as unavailable when the clipboard holds no text; forcing
        // CanExecute true for an image lets the executed handler below run.
        CommandManager.AddPreviewCanExecuteHandler(box, (_, args) =>
        {
            if (ReferenceEquals(args.Command, ApplicationCommands.Paste)
                && strip.CanAccept
                && SupportClipboardImage.ContainsImage())
            {
                args.CanExecute = true;
                args.Handled = true;
            }
        });

        // Conditions are checked again because the clipboard or strip may have changed; when they
        // fail the args stay unhandled and the text box pastes text as usual.
        CommandManager.AddPreviewExecutedHandler(box, async (_, args) =>
        {
            if (!ReferenceEquals(args.Command, ApplicationCommands.Paste)
                || !strip.CanAccept
                || !SupportClipboardImage.ContainsImage())
            {
                return;
            }

            // Marked handled before the await so the text box does not also run its own paste.
            args.Handled = true;
            await strip.AddFromClipboardAsync();
        });
    }

    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Added once, before the first call; the header lives on this window's own client.
        if (!string.IsNullOrWhiteSpace(StationToken))
        {
            _http.DefaultRequestHeaders.Add("X-Edge-Auth", StationToken);
        }

        // Null means there is no earlier ticket to reselect.
        await LoadListAsync(null);
    }

    /// <summary>
    /// Clears cached images and strip contents and disposes the client; calls still in flight then
    /// fail with exceptions their handlers catch.
    /// </summary>
    void OnClosed(object? sender, EventArgs e)
    {
        _imageCache.Clear();
        NewTicketStrip.Clear();
        ReplyStrip.Clear();
        _http.Dispose();
    }

    void OnCategoryChanged(object sender, SelectionChangedEventArgs e)
    {
        PriorityPanel.Visibility = SupportTicketCatalog.AsksPriority(CategoryBox.SelectedValue as string)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Reloads the list and reselects the open ticket by CloudId, which reloads its thread through
    /// OnTicketSelected.
    /// </summary>
    async void OnRefresh(object sender, RoutedEventArgs e) => await LoadListAsync(_openTicketId);

    async void OnTicketSelected(object sender, SelectionChangedEventArgs e)
    {
        // Everything is reset first, so even a cleared selection leaves no stale thread, reply
        // state or rating behind.
        ClearRating();
        var row = TicketList.SelectedItem as SupportListRow;
        _openTicketId = row?.CloudId;

        _messages.Clear();
        SetReplyEnabled(false);
        RetryAttachmentsButton.Visibility = Visibility.Collapsed;
        ShowLine(ReplyResultText, string.Empty, false);
        if (row is null)
        {
            DetailTitle.Text = "Mesajları görmek için bir talep seçin.";
            return;
        }

        DetailTitle.Text = row.Subject;
        RetryAttachmentsButton.Visibility = row.CanRetryAttachments
            ? Visibility.Visible
            : Visibility.Collapsed;
        // A row with no CloudId exists only locally and has no thread to fetch; its status label
        // picks between the failed and the pending message.
        if (row.CloudId is not { } ticketId)
        {
            var failed = row.StatusLabel == "Gönderilemedi";
            ShowLine(
                ReplyResultText,
                failed
                    ? "Bu talep buluta iletilemedi. Yeni bir talep açın; sorun sürerse " +
                      BrandContext.Current.SupportHotlineDative + " ulaşın."
                    : "Bu talep henüz gönderilmedi. Bağlantı gelince iletilir, yanıtlar sonra burada görünür.",
                failed);
            return;
        }

        await LoadDetailAsync(ticketId);
    }

    async Task LoadDetailAsync(long ticketId)
    {
        try
        {
            using var budget = new CancellationTokenSource(PlainBudget);
            using var response = await _http.GetAsync($"/api/local/support/{ticketId}", budget.Token);
            // The selection may have moved while awaiting; results for an older ticket are
            // dropped.
            if (_openTicketId != ticketId)
            {
                return;
            }

            if (!response.IsSuccessStatusCode)
            {
                var (message, _) = await ReadErrorAsync(response, "Mesajlar okunamadı.");
                ShowLine(ReplyResultText, message, true);
                return;
            }

            var detail = await response.Content.ReadFromJsonAsync<SupportTicketDetail>(Json, budget.Token);
            // Checked again because reading the body was another await.
            if (_openTicketId != ticketId || detail is null)
            {
                return;
            }

            DetailTitle.Text = detail.Subject + " · " + detail.StatusLabel;
            _messages.Clear();
            foreach (var message in detail.Messages)
            {
                _messages.Add(SupportMessageRow.From(ticketId, message));
            }

            // Scrolls to the newest message at the end of the thread.
            MessageScroll.ScrollToEnd();

            // SetReplyEnabled(true) leaves the strip's visibility alone; ConfigureReplyStrip then
            // decides it from the policy and detail.
            SetReplyEnabled(detail.CanReply);
            ConfigureReplyStrip(detail);
            ShowRating(detail);
            if (detail.IsClosed)
            {
                ShowLine(ReplyResultText, "Bu talep kapatıldı. Yazarsanız talep yeniden açılır.", false);
            }

            // Thumbnails are fetched only after the text of the thread is on screen.
            await LoadThumbnailsAsync(ticketId);
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // The error is shown only if the failing ticket is still the one selected.
            if (_openTicketId == ticketId)
            {
                ShowLine(ReplyResultText, "Mesajlar okunamadı.", true);
            }
        }
    }

    /// <summary>Hands the reply strip the policy minus the images the thread already carries.
    /// A ticket that cannot take replies hides it.</summary>
    void ConfigureReplyStrip(SupportTicketDetail detail)
    {
        var policy = _attachmentPolicy;
        if (policy is null || !detail.CanReply)
        {
            ReplyStrip.Visibility = Visibility.Collapsed;
            return;
        }

        // Counts images not yet expired across all messages, plus those still pending locally;
        // e.g. 2 live, 1 expired and 1 pending give 3 already on the ticket.
        var live = detail.Messages.Sum(message => message.Attachments?.Count(attachment => !attachment.Expired) ?? 0);
        ReplyStrip.Configure(policy, live + detail.PendingLocalAttachments);
        ReplyStrip.Visibility = Visibility.Visible;
    }

    /// <summary>Thumbnails arrive as their own calls after the thread is shown.</summary>
    async Task LoadThumbnailsAsync(long ticketId)
    {
        // ToList takes a snapshot, because a new selection can clear _messages during the awaits
        // below and a changed collection cannot be enumerated.
        var pending = _messages.SelectMany(message => message.Attachments)
            .Where(image => !image.Expired).ToList();
        foreach (var image in pending)
        {
            // Stops fetching as soon as another ticket is selected.
            if (_openTicketId != ticketId)
            {
                return;
            }

            var picture = await LoadImageAsync(image, thumbnail: true);
            image.Show(picture, picture is null ? "Görsel açılamadı." : null);
        }
    }

    /// <summary>Returns null when the image cannot be fetched or decoded — the caller shows a placeholder.</summary>
    async Task<BitmapSource?> LoadImageAsync(SupportThreadImage image, bool thumbnail)
    {
        // Thumbnail and full-size copies are cached under separate keys.
        var cacheKey = $"{image.TicketId}:{image.Id}:{(thumbnail ? "thumb" : "full")}";
        if (_imageCache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }

        try
        {
            using var budget = new CancellationTokenSource(AttachmentBudget);
            var path = $"/api/local/support/{image.TicketId}/attachments/{image.Id}"
                + (thumbnail ? "/thumbnail" : string.Empty);
            using var response = await _http.GetAsync(path, budget.Token);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var bytes = await response.Content.ReadAsByteArrayAsync(budget.Token);
            // Decoding runs off the UI thread so large images do not stall the window.
            var decoded = await Task.Run(() => SupportImageBytes.Decode(bytes));
            if (decoded is not null)
            {
                _imageCache[cacheKey] = decoded;
            }

            return decoded;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ObjectDisposedException)
        {
            return null;
        }
    }

    /// <summary>The full-size copy is fetched on demand.</summary>
    async void OnThreadImage(object sender, RoutedEventArgs e)
    {
        // Only images marked CanOpen open a viewer; other clicks are ignored.
        if ((sender as FrameworkElement)?.DataContext is not SupportThreadImage { CanOpen: true } image)
        {
            return;
        }

        // A full-size copy fetched once is reused from the cache on later clicks.
        var picture = await LoadImageAsync(image, thumbnail: false);
        if (picture is null)
        {
            ShowLine(ReplyResultText, "Görsel açılamadı.", true);
            return;
        }

        var viewer = new SupportImageWindow(picture)
        {
            Owner = this,
        };
        // Modal and owned by this window.
        viewer.ShowDialog();
    }

    async void OnRetryAttachments(object sender, RoutedEventArgs e)
    {
        // Only rows with a LocalUuid can be queued again; others do nothing.
        if (TicketList.SelectedItem is not SupportListRow { LocalUuid: { } localUuid } row)
        {
            return;
        }

        // Disabled during the call and re-enabled in finally whatever the outcome.
        RetryAttachmentsButton.IsEnabled = false;
        try
        {
            using var budget = new CancellationTokenSource(PlainBudget);
            using var response = await _http.PostAsJsonAsync(
                "/api/local/support/attachments/retry",
                new { LocalUuid = localUuid },
                budget.Token);
            if (!response.IsSuccessStatusCode)
            {
                var (message, _) = await ReadErrorAsync(response, "Görseller yeniden kuyruğa alınamadı.");
                ShowLine(ReplyResultText, message, true);
                return;
            }

            ShowLine(ReplyResultText, "Görseller yeniden gönderilecek; bağlantı varsa birazdan iletilir.", false);
            // Reloads and reselects by CloudId; a row without one leaves nothing selected.
            await LoadListAsync(row.CloudId);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            ShowLine(ReplyResultText, CoreUnreachable, true);
        }
        finally
        {
            RetryAttachmentsButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Delegate for both strips: sends the raw bytes as base64 to the local service and returns the
    /// prepared image, or an error message instead of throwing so the strip can show it.
    /// </summary>
    async Task<(PreparedSupportImage? Image, string? Error)> PrepareAsync(byte[] source)
    {
        try
        {
            using var budget = new CancellationTokenSource(AttachmentBudget);
            // Encoding runs off the UI thread since an image can be large.
            var payload = new { Data = await Task.Run(() => Convert.ToBase64String(source)) };
            using var response = await _http.PostAsJsonAsync("/api/local/support/attachments/prepare", payload, budget.Token);
            if (!response.IsSuccessStatusCode)
            {
                var (message, _) = await ReadErrorAsync(response, "Görsel okunamadı, dosya bozuk olabilir.");
                return (null, message);
            }

            var prepared = await response.Content.ReadFromJsonAsync<PreparedSupportImage>(Json, budget.Token);
            return (prepared, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return (null, "Kasa servisine ulaşılamadı, görsel hazırlanamadı.");
        }
    }

    async void OnSend(object sender, RoutedEventArgs e)
    {
        if (_sending)
        {
            return;
        }

        var category = CategoryBox.SelectedValue as string;
        // Priority is only taken from the box when the category asks for it; otherwise "normal" is
        // sent.
        var priority = SupportTicketCatalog.AsksPriority(category)
            ? PriorityBox.SelectedValue as string
            : "normal";
        var subject = SubjectBox.Text;
        var body = BodyBox.Text;

        // Text rules are checked first; the strip's count refusal is shown only when the text
        // passes.
        var problem = SupportTicketCatalog.Validate(category, priority, subject, body) ?? NewTicketStrip.CountRefusal;
        if (problem is not null)
        {
            ShowLine(ResultText, problem, true);
            return;
        }

        var attachments = NewTicketStrip.Uploads;
        // Fields are joined with the U+001F separator so "ab"+"c" and "a"+"bc" give different
        // keys; the strip fingerprint makes a change of images change the key too.
        var identity = _ticketIdentity.For(string.Join(
            '\u001f', category, priority, subject, body, NewTicketStrip.Fingerprint));

        // Locks the button and strip so the content the identity was built from cannot change
        // mid-send.
        _sending = true;
        SendButton.IsEnabled = false;
        NewTicketStrip.SetLocked(true);
        ShowLine(ResultText, string.Empty, false);
        try
        {
            // The longer budget applies only when images are attached.
            using var budget = new CancellationTokenSource(attachments.Count > 0 ? AttachmentBudget : PlainBudget);
            using var response = await _http.PostAsJsonAsync("/api/local/support", new
                {
                    Category = category,
                    Priority = priority,
                    Subject = subject,
                    Body = body,
                    ClientRequestId = identity,
                    Screen,
                    Attachments = attachments,
                },
                budget.Token);

            if (!response.IsSuccessStatusCode)
            {
                var (message, _) = await ReadErrorAsync(response, "Kayıt yapılamadı.");
                ShowLine(ResultText, message, true);
                return;
            }

            // Inputs are cleared only on success, and the identity is reset so the next ticket
            // gets a new one.
            SubjectBox.Clear();
            BodyBox.Clear();
            NewTicketStrip.Clear();
            _ticketIdentity.Reset();
            ShowLine(
                ResultText,
                attachments.Count > 0
                    ? "Kaydedildi. Talep ve görseller internet varsa birazdan iletilir, yoksa bağlantı gelince gönderilecek."
                    : "Kaydedildi. İnternet varsa birazdan iletilir, yoksa bağlantı gelince gönderilecek.",
                false);
            // Refreshes the list so the new ticket appears, keeping the open ticket selected.
            await LoadListAsync(_openTicketId);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            ShowLine(ResultText, CoreUnreachable, true);
        }
        finally
        {
            _sending = false;
            SendButton.IsEnabled = true;
            NewTicketStrip.SetLocked(false);
        }
    }

    async void OnReply(object sender, RoutedEventArgs e) => await ReplyAsync();

    /// <summary>
    /// Awaitable form of the reply handler; OnReply only forwards to it.
    /// </summary>
    internal async Task ReplyAsync()
    {
        // Needs an open ticket with a cloud id; local-only rows never set _openTicketId.
        if (_replying || _openTicketId is not { } ticketId)
        {
            return;
        }

        var text = ReplyBox.Text;
        var problem = SupportTicketCatalog.ValidateBody(text) ?? ReplyStrip.CountRefusal;
        if (problem is not null)
        {
            ShowLine(ReplyResultText, problem, true);
            return;
        }

        var attachments = ReplyStrip.Uploads;
        // The ticket id is part of the key, so the same text on another ticket gets its own
        // identity.
        var identity = _replyIdentity.For($"{ticketId}\u001f{text}\u001f{ReplyStrip.Fingerprint}");

        _replying = true;
        ReplyButton.IsEnabled = false;
        ReplyStrip.SetLocked(true);
        ShowLine(ReplyResultText, string.Empty, false);
        // Stays true unless the service refuses because the ticket is closed.
        var canRetry = true;
        try
        {
            using var budget = new CancellationTokenSource(attachments.Count > 0 ? AttachmentBudget : PlainBudget);
            using var response = await _http.PostAsJsonAsync(
                $"/api/local/support/{ticketId}/reply",
                new { Body = text, ClientRequestId = identity, Attachments = attachments },
                budget.Token);

            if (!response.IsSuccessStatusCode)
            {
                // code is the error code from the response body, read alongside the message.
                var (message, code) = await ReadErrorAsync(response, "Yanıt gönderilemedi.");
                // 422 + closed is a race, but the second tap cannot succeed either way.
                canRetry = response.StatusCode != System.Net.HttpStatusCode.UnprocessableEntity
                           || code != "closed";
                ShowLine(ReplyResultText, message, true);
                return;
            }

            ReplyBox.Clear();
            ReplyStrip.Clear();
            _replyIdentity.Reset();
            // Reloading and reselecting the ticket brings the new reply into the thread.
            await LoadListAsync(ticketId);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            ShowLine(ReplyResultText, CoreUnreachable, true);
        }
        finally
        {
            _replying = false;
            // The button returns only if retrying is allowed and the reply box is still enabled,
            // since a reload during the call may have disabled replying.
            ReplyButton.IsEnabled = canRetry && ReplyBox.IsEnabled;
            ReplyStrip.SetLocked(false);
        }
    }

    async Task LoadListAsync(long? keepTicketId)
    {
        try
        {
            using var budget = new CancellationTokenSource(PlainBudget);
            // GetFromJsonAsync throws HttpRequestException on a non-success status, which the
            // catch below turns into the notice line.
            var overview = await _http.GetFromJsonAsync<SupportOverview>(
                "/api/local/support",
                Json,
                budget.Token);
            if (overview is null)
            {
                return;
            }

            // Notice and policy are applied before rows are refilled, so strips are configured
            // before a reselection loads detail.
            ShowNotice(overview);
            ApplyAttachmentPolicy(overview.Attachments);
            _rows.Clear();
            foreach (var item in overview.Items)
            {
                _rows.Add(SupportListRow.From(item));
            }

            EmptyState.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (keepTicketId is { } ticketId)
            {
                // FirstOrDefault gives null when the ticket is gone, which clears the selection
                // and shows the pick-a-ticket prompt.
                TicketList.SelectedItem = _rows.FirstOrDefault(row => row.CloudId == ticketId);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Shown in the notice line; the existing rows stay as they were.
            ShowLine(NoticeText, "Kasa servisine ulaşılamadı.", true);
        }
    }

    /// <summary>A missing server policy leaves the strips hidden; text tickets keep working.</summary>
    void ApplyAttachmentPolicy(SupportAttachmentsDto? policy)
    {
        // Stored for ConfigureReplyStrip, which configures the reply strip per ticket; only the
        // new-ticket strip is set here, with nothing on it yet.
        _attachmentPolicy = policy;
        if (policy is null)
        {
            NewTicketStrip.Visibility = Visibility.Collapsed;
            ReplyStrip.Visibility = Visibility.Collapsed;
            return;
        }

        NewTicketStrip.Configure(policy, alreadyOnTicket: 0);
        NewTicketStrip.Visibility = Visibility.Visible;
    }

    void ShowNotice(SupportOverview overview)
    {
        // With the cloud reachable the standard sentence is shown; otherwise the service's notice,
        // or empty text, in the error colour.
        if (overview.CloudAvailable)
        {
            ShowLine(NoticeText, NoticeSentence(), false);
            return;
        }

        ShowLine(NoticeText, overview.Notice ?? string.Empty, true);
    }

    void ClearRating()
    {
        // Hides both the rating card and the rated line; ShowRating decides what appears once
        // detail arrives.
        _selectedRating = 0;
        RatingCard.Visibility = Visibility.Collapsed;
        RatingDone.Visibility = Visibility.Collapsed;
        RatingDone.Text = string.Empty;
        RatingCommentBox.Clear();
        PaintStars(0);
        RateButton.IsEnabled = false;
    }

    void ShowRating(SupportTicketDetail detail)
    {
        _selectedRating = 0;
        RatingCommentBox.Clear();
        PaintStars(0);
        RateButton.IsEnabled = false;

        // A stored rating from 1 to 5 means the ticket is already rated; other stored values fall
        // through as unrated.
        if (detail.Rating is { } stored && stored is >= 1 and <= 5)
        {
            RatingCard.Visibility = Visibility.Collapsed;
            RatingDone.Text = SupportTicketCatalog.RatedLine(stored);
            RatingDone.Visibility = Visibility.Visible;
            return;
        }

        RatingDone.Visibility = Visibility.Collapsed;
        RatingDone.Text = string.Empty;
        // The card appears only when the detail allows rating.
        RatingCard.Visibility = detail.CanRate ? Visibility.Visible : Visibility.Collapsed;
    }

    void OnPickStar(object sender, RoutedEventArgs e)
    {
        // Each star carries its value in Tag; NumberStyles.None rejects signs and spaces, and a
        // tag that does not parse is ignored.
        if (sender is not Wpf.Ui.Controls.Button { Tag: string tag } ||
            !int.TryParse(tag, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
        {
            return;
        }

        _selectedRating = value;
        PaintStars(value);
        // Stays disabled while a rating call is still running.
        RateButton.IsEnabled = !_rating;
    }

    void PaintStars(int selected)
    {
        foreach (var star in new[] { Star1, Star2, Star3, Star4, Star5 })
        {
            // Stars whose value is at most the selection are filled, e.g. a selection of 3 fills
            // stars 1 to 3 and empties 4 and 5.
            var value = int.Parse((string)star.Tag!, CultureInfo.InvariantCulture);
            var filled = value <= selected;
            star.Content = filled ? "★" : "☆";
            star.Appearance = filled ? ControlAppearance.Primary : ControlAppearance.Secondary;
        }
    }

    async void OnRate(object sender, RoutedEventArgs e) => await SubmitRatingAsync();

    async Task SubmitRatingAsync()
    {
        // Requires no rating in flight, a valid star count and an open ticket.
        if (_rating || !SupportTicketCatalog.IsValidRating(_selectedRating) || _openTicketId is not { } ticketId)
        {
            return;
        }

        _rating = true;
        RateButton.IsEnabled = false;
        try
        {
            using var budget = new CancellationTokenSource(PlainBudget);
            using var response = await _http.PostAsJsonAsync(
                $"/api/local/support/{ticketId}/rating",
                new SupportRatingCapture(_selectedRating, RatingCommentBox.Text),
                budget.Token);

            if (!response.IsSuccessStatusCode)
            {
                var (message, _) = await ReadErrorAsync(response, "Puan gönderilemedi.");
                ShowLine(ReplyResultText, message, true);
                // Re-enabled on failure so the same rating can be sent again.
                RateButton.IsEnabled = true;
                return;
            }

            var body = await response.Content.ReadFromJsonAsync<RatedBody>(Json, budget.Token);
            RatingCard.Visibility = Visibility.Collapsed;
            // Prefers the service's message, falling back to the catalog line for the picked
            // rating.
            RatingDone.Text = body?.Message ?? SupportTicketCatalog.RatedLine(_selectedRating);
            RatingDone.Visibility = Visibility.Visible;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            ShowLine(ReplyResultText, CoreUnreachable, true);
            RateButton.IsEnabled = true;
        }
        finally
        {
            // Only the flag is cleared; after success the card is hidden, so the button stays out
            // of use.
            _rating = false;
        }
    }

    /// <summary>
    /// Disabling also hides the reply strip; enabling leaves the strip's visibility to
    /// ConfigureReplyStrip.
    /// </summary>
    void SetReplyEnabled(bool enabled)
    {
        ReplyBox.IsEnabled = enabled;
        ReplyButton.IsEnabled = enabled;
        if (!enabled)
        {
            ReplyStrip.Visibility = Visibility.Collapsed;
        }
    }

    static void ShowLine(TextBlock target, string text, bool isError)
    {
        // A resource reference rather than a fixed brush, so the colour follows the current value
        // of the named resource.
        target.SetResourceReference(
            TextBlock.ForegroundProperty,
            isError ? "StExpired" : "Ink2");
        target.Text = text;
    }

    static async Task<(string Message, string? Code)> ReadErrorAsync(HttpResponseMessage response, string fallback)
    {
        try
        {
            // Uses the server's error text when present and non-blank; a body that is not JSON
            // gives the fallback, and the code feeds ReplyAsync's closed check.
            var body = await response.Content.ReadFromJsonAsync<SupportErrorBody>(Json);
            return (string.IsNullOrWhiteSpace(body?.Error) ? fallback : body.Error, body?.Code);
        }
        catch (JsonException)
        {
            return (fallback, null);
        }
    }
}
