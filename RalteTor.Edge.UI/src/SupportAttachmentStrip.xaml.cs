/*
 * Keeps a bounded list of draft images for a support message, added from the clipboard, picked
 * files or a capture of a supplied window. Every image goes through the Prepare delegate, is
 * decoded to a thumbnail off the UI thread and only then joins the observable list bound to
 * ImageList. Configure must run before anything can be added, since _maxCount starts at zero and
 * CanAccept stays false until it is raised. Refresh recomputes the buttons and counter after every
 * change to the busy flag, lock, list or limit, and WhileBusyAsync wraps each slow step so the
 * strip stays disabled while it runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using RalteTor.Edge.Shared;
using Microsoft.Win32;

namespace RalteTor.Edge.UI;

/// <summary>
/// Talep baloncuğunun içindeki görsel kuşağı.
/// </summary>
public partial class SupportAttachmentStrip : UserControl
{
    private const int ThumbnailWidth = 152;
    /// <summary>
    /// Checked twice: against the file length before reading and against the byte count before
    /// Prepare, so clipboard and capture data get the same cap.
    /// </summary>
    private const long MaxSourceBytes = SupportAttachmentCatalog.MaxSourceBytes;

    private readonly ObservableCollection<SupportDraftImage> _images = new();
    private System.Func<Window?>? _captureSource;
    private int _maxCount;
    private string? _limitNote;
    private bool _busy;
    private bool _locked;

    public SupportAttachmentStrip()
    {
        InitializeComponent();
        ImageList.ItemsSource = _images;
        WarningText.Text = "Ekran görüntüsünde müşteri adı/telefonu varsa ekip görebilir.";
        Refresh();
    }

    /// <summary>
    /// Returns either a prepared image or a refusal reason; while it is null every add attempt
    /// fails with a refusal line.
    /// </summary>
    public System.Func<byte[], Task<(PreparedSupportImage?, string?)>>? Prepare { get; set; }

    public System.Func<Window?>? CaptureSource
    {
        get => _captureSource;
        set { _captureSource = value; Refresh(); }
    }

    public IReadOnlyList<SupportDraftImage> Images => _images;

    /// <summary>
    /// Ids joined in list order, so the value changes whenever an image is added, removed or
    /// cleared.
    /// </summary>
    public string Fingerprint => string.Join(',', _images.Select(image => image.Id));

    /// <summary>Gönderilecek paket.</summary>
    public IReadOnlyList<SupportAttachmentUpload> Uploads =>
        _images.Select(image => new SupportAttachmentUpload(image.Prepared.DataBase64)).ToList();

    /// <summary>
    /// Non-null only when the list is larger than the current limit, which can happen when
    /// Configure lowers the limit after images were added.
    /// </summary>
    public string? CountRefusal => _images.Count > _maxCount ? _limitNote : null;

    public bool CanAccept => Visibility == Visibility.Visible && !_busy && !_locked && _images.Count < _maxCount;

    internal bool IsBusy => _busy;

    public void Configure(SupportAttachmentsDto policy, int alreadyOnTicket)
    {
        _maxCount = SupportAttachmentCatalog.Room(policy, alreadyOnTicket);
        // Picks the ticket-wide message when the ticket's remaining room is smaller than the
        // per-message limit. Example: MaxPerTicket 10, 8 already on the ticket, MaxPerMessage 5
        // gives 2 < 5, so TicketLimit is used.
        _limitNote = policy.MaxPerTicket - alreadyOnTicket < policy.MaxPerMessage
            ? SupportAttachmentCatalog.TicketLimit(policy)
            : SupportAttachmentCatalog.TooMany(policy);

        Refresh();
    }

    public void SetLocked(bool locked)
    {
        _locked = locked;
        Refresh();
    }

    public void Clear()
    {
        _images.Clear();
        ShowLine(string.Empty, isError: false);
        Refresh();
    }

    public async Task AddFromClipboardAsync()
    {
        // The limit note is shown even when the refusal is really caused by the busy, locked or
        // hidden state.
        if (!CanAccept) { ShowLine(_limitNote ?? string.Empty, isError: true); return; }

        // The clipboard is read here on the UI thread, as WPF clipboard access needs an STA
        // thread; only the decoding moves to the thread pool.
        var clipboard = SupportClipboardImage.Read();
        var room = Room;
        await WhileBusyAsync(async () =>
        {
            var images = await Task.Run(() => SupportClipboardImage.Images(clipboard, room));
            if (images.Count == 0)
            {
                ShowLine("Panodaki görsel okunamadı. PNG ya da JPEG kopyalayıp yeniden deneyin.", isError: true);
                return;
            }

            await AddAsync(images);
        });
    }

    /// <summary>
    /// Clamped at zero for the case where the list already exceeds a lowered limit.
    /// </summary>
    private int Room => Math.Max(0, _maxCount - _images.Count);

    private async void OnScreenshot(object sender, RoutedEventArgs e)
    {
        if (!CanAccept) { return; }

        // A missing capture source, or one that returns no window, ends up as the same error as a
        // failed capture.
        var screen = _captureSource?.Invoke() is Window source ? SupportScreenCapture.CaptureWindow(source) : null;
        if (screen == null) { ShowLine("Kasa ekranının görüntüsü alınamadı.", isError: true); return; }

        PreparedSupportImage? prepared = null;
        BitmapSource? full = null;
        await WhileBusyAsync(async () =>
        {
            var png = await Task.Run(() => SupportImageBytes.EncodePng(screen));
            prepared = await PrepareOneAsync(png);
            // Decoded at full width for the confirmation dialog; the thumbnail is decoded
            // separately when the image is added.
            full = prepared == null ? null : await DecodeAsync(prepared, null);
        });
        // PrepareOneAsync has already shown the reason, so this returns without another message.
        if (prepared == null) { return; }
        if (full == null) { ShowLine("Görsel okunamadı, dosya bozuk olabilir.", isError: true); return; }

        var preview = new SupportImageWindow(full, true) { Owner = Window.GetWindow(this) };
        // The image is added only when the dialog returns true; closing it any other way leaves a
        // neutral note.
        if (preview.ShowDialog() != true) { ShowLine("Ekran görüntüsü eklenmedi.", isError: false); return; }

        await WhileBusyAsync(() => AddPreparedAsync(prepared));
    }

    private async void OnFile(object sender, RoutedEventArgs e)
    {
        if (!CanAccept) { return; }

        var picker = new OpenFileDialog
        {
            Title = "Görsel seçin",
            Filter = "PNG ya da JPEG görüntü|*.png;*.jpg;*.jpeg",
            CheckFileExists = true,
            Multiselect = true
        };

        var owner = Window.GetWindow(this);
        var chosen = owner == null ? picker.ShowDialog() : picker.ShowDialog(owner);
        if (chosen != true) { return; }

        var fileNames = picker.FileNames;
        await WhileBusyAsync(async () =>
        {
            var sources = new List<byte[]>();
            // One file beyond the room is read so AddAsync sees more sources than room and reports
            // overflow. Example: room 2 and 5 files selected reads 3, adds 2 and shows the limit
            // note. Any failed read stops the batch before anything is added.
            foreach (var fileName in fileNames.Take(Room + 1))
            {
                var read = await Task.Run(() => ReadFile(fileName));
                if (read.Bytes is not { } bytes) { ShowLine(read.Reason ?? string.Empty, isError: true); return; }
                sources.Add(bytes);
            }

            await AddAsync(sources);
        });
    }

    private static (byte[]? Bytes, string? Reason) ReadFile(string fileName)
    {
        var info = new FileInfo(fileName);
        // Size comes from file metadata so an oversized file is refused without loading it; a file
        // that no longer exists falls through to ReadImageFile.
        if (info.Exists && info.Length > MaxSourceBytes)
        {
            return (null, SupportAttachmentCatalog.SourceTooLarge);
        }

        var bytes = SupportImageBytes.ReadImageFile(fileName);

        return bytes == null
            ? (null, "Dosya okunamadı; başka bir uygulama kullanıyor ya da erişim izni yok olabilir.")
            : (bytes, null);
    }

    /// <summary>Dosya ya da panoda çoklu seçim aynı işlemi istiyor; tek seçim de buraya geliyor.</summary>
    private async Task AddAsync(IReadOnlyList<byte[]> sources)
    {
        // Room shrinks as images are added, so overflow and the Take count are both fixed from the
        // starting room.
        var overflow = sources.Count > Room;
        foreach (var (source, index) in sources.Take(Room).Select((source, index) => (source, index)))
        {
            // A 1-based position is passed only for batches, so the refusal names which image
            // failed. The first refusal stops the batch, and images already added stay.
            var position = sources.Count > 1 ? index + 1 : null as int?;
            var prepared = await PrepareOneAsync(source, position);
            if (prepared == null) { return; }

            await AddPreparedAsync(prepared);
        }

        if (overflow) { ShowLine(_limitNote ?? string.Empty, isError: true); }
    }

    private async Task<PreparedSupportImage?> PrepareOneAsync(byte[] source, int? position = null)
    {
        string? reason = null;
        PreparedSupportImage? prepared = null;
        if (Prepare == null)
        {
            reason = "Görsel eki şu an eklenemiyor: bulut bu kasadan görsel kabul etmiyor.";
        }
        else if (source.Length > MaxSourceBytes)
        {
            reason = SupportAttachmentCatalog.SourceTooLarge;
        }
        else
        {
            (prepared, reason) = await Prepare(source);
            // A missing image with no reason falls back to a generic message; when an image is
            // returned any reason is dropped.
            reason = prepared == null ? reason ?? "Görsel okunamadı, dosya bozuk olabilir." : null;
        }

        if (reason != null) { ShowLine(position is int number ? SupportAttachmentCatalog.RefusedImage(number, reason) : reason, isError: true); }
        return prepared;
    }

    private async Task AddPreparedAsync(PreparedSupportImage prepared)
    {
        // Limit is checked again at insert time, since this is also reached after the screenshot
        // dialog.
        if (_images.Count >= _maxCount) { ShowLine(_limitNote ?? string.Empty, isError: true); return; }

        // The thumbnail is built from the prepared Base64 data, so it shows what Uploads will
        // send, decoded at 152 pixels wide.
        var thumb = await DecodeAsync(prepared, ThumbnailWidth);
        if (thumb == null) { ShowLine("Görsel okunamadı, dosya bozuk olabilir.", isError: true); return; }

        _images.Add(new SupportDraftImage(prepared, thumb));
        Refresh();
    }

    private static Task<BitmapSource?> DecodeAsync(PreparedSupportImage prepared, int? decodeWidth)
    {
        return Task.Run(() =>
        {
            return SupportImageBytes.Decode(System.Convert.FromBase64String(prepared.DataBase64), decodeWidth);
        });
    }

    private async Task WhileBusyAsync(System.Func<Task> work)
    {
        _busy = true;
        Refresh();
        ShowLine("Görsel hazırlanıyor…", isError: false);
        try
        {
            await work();
            // Clears the progress line only if no step replaced it, so this literal must match the
            // one shown above.
            if (StripResult.Text == "Görsel hazırlanıyor…") { ShowLine(string.Empty, isError: false); }
        }
        finally
        {
            // Runs even when work throws, so the strip never stays disabled; the exception still
            // reaches the calling handler.
            _busy = false;
            Refresh();
        }
    }

    private async void OnPreview(object sender, RoutedEventArgs e)
    {
        // Clicked controls are list item templates, so the image is taken from the sender's
        // DataContext.
        if (sender is not FrameworkElement { DataContext: SupportDraftImage image }) { return; }

        BitmapSource? full = null;
        await WhileBusyAsync(async () => full = await DecodeAsync(image.Prepared, null));

        if (full == null) { return; }

        var preview = new SupportImageWindow(full, false) { Owner = Window.GetWindow(this) };
        preview.ShowDialog();
    }

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        // Matches ImageList being disabled while busy or locked.
        if (_locked || _busy) { return; }

        if (sender is not FrameworkElement { DataContext: SupportDraftImage image }) { return; }

        _images.Remove(image);
        ShowLine(string.Empty, isError: false);
        Refresh();
    }

    private void Refresh()
    {
        var available = !_busy && !_locked && _images.Count < _maxCount;
        // Without a capture source the screenshot button is hidden, not just disabled.
        ScreenshotButton.Visibility = _captureSource == null ? Visibility.Collapsed : Visibility.Visible;
        ScreenshotButton.IsEnabled = available;
        FileButton.IsEnabled = available;
        ImageList.IsEnabled = !_busy && !_locked;
        // Shows the limit note instead of "0/0" when there is no room and nothing added;
        // otherwise, for example, 3 images with limit 5 shows "3/5".
        CounterText.Text = _maxCount == 0 && _images.Count == 0 ? _limitNote ?? string.Empty : $"{_images.Count}/{_maxCount}";
    }

    private void ShowLine(string text, bool isError)
    {
        // Colours are set as resource references so the line follows theme resource changes.
        StripResult.SetResourceReference(TextBlock.ForegroundProperty, isError ? "StExpired" : "Ink2");
        StripResult.Text = text;
        StripResult.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }
}
