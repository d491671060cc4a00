/*
 * Shows the release notes that apply to the running version, one card per note item, and lets the
 * user switch to another version's notes from a popup menu. Each card can open its video in an
 * embedded WebView2 control whose navigation, permissions, pop-ups and downloads are restricted,
 * and a warning box with retry and close buttons replaces the player when the video fails. Every
 * live browser is tracked in one list, so switching notes or closing the window disposes all of
 * them. A closed flag stops async video work that finishes late from touching the closed window.
 * Rendering a note and closing the window both report to the seen marker, and a card's show button
 * stores its UI path in RequestedUiPath and closes the window so the caller can read it
 * afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Wpf.Ui.Controls;
using RalteTor.Edge.Shared;
using Border = System.Windows.Controls.Border;
using Button = Wpf.Ui.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Grid = System.Windows.Controls.Grid;
using MenuItem = System.Windows.Controls.MenuItem;
using Orientation = System.Windows.Controls.Orientation;
using TextBlock = System.Windows.Controls.TextBlock;

namespace RalteTor.Edge.UI;

public partial class WhatsNewWindow : FluentWindow
{
    /// <summary>
    /// Shared height for the card buttons and the fallback notice buttons.
    /// </summary>
    private const double CardButtonHeight = 44;
    /// <summary>
    /// Starting height of a new browser and the lower bound when its height is derived from its
    /// width.
    /// </summary>
    private const double MinVideoHeight = 200;

    /// <summary>
    /// Stored normalized, so the default title and the menu's running-version label use the
    /// normalized form.
    /// </summary>
    private readonly string _runningVersion;
    private readonly System.Collections.Generic.IReadOnlyList<ReleaseNoteDto> _allNotes;
    /// <summary>
    /// Decides per UI path whether a card gets a show button; it is called once for each card that
    /// has a non-null UiPath.
    /// </summary>
    private readonly System.Func<string, bool> _canShow;
    private readonly WhatsNewSeenMarker _seenMarker;
    /// <summary>
    /// Every browser that has not been disposed yet, whichever card hosts it; only DisposePlayer
    /// removes entries.
    /// </summary>
    private readonly System.Collections.Generic.List<WebView2CompositionControl> _players = new();
    /// <summary>
    /// Note currently rendered; the versions menu uses it to check and bold the matching entry.
    /// </summary>
    private ReleaseNoteDto? _activeNote;
    /// <summary>
    /// Set first thing on close; the video code checks it after awaits and queued callbacks so
    /// nothing is added to, or reported on, a closed window.
    /// </summary>
    private bool _closed;

    public WhatsNewWindow(
        string runningVersion,
        ReleaseNoteDto? activeNote,
        System.Collections.Generic.IReadOnlyList<ReleaseNoteDto> allNotes,
        System.Func<string, bool> canShow,
        System.Action<string>? markSeen,
        System.Action<string>? markManifestSeen)
    {
        InitializeComponent();

        _runningVersion = UpdateVersionMatch.Normalize(runningVersion);
        _canShow = canShow;
        // The marker gets the raw version string, not the normalized one kept in _runningVersion.
        _seenMarker = new WhatsNewSeenMarker(runningVersion, markSeen, markManifestSeen);

        // The handed-over note joins the dropdown only when no saved note has its version;
        // otherwise the saved note is kept.
        var pool = allNotes.ToList();
        // Versions are compared with UpdateVersionMatch.Same rather than string equality, so
        // different spellings of one version count as a duplicate.
        if (activeNote != null && !pool.Any(note => UpdateVersionMatch.Same(note.Version, activeNote.Version)))
        {
            pool.Add(activeNote);
        }
        // The dropdown lists only notes that apply to the running version.
        _allNotes = ReleaseNotesResolver.ForRunningVersion(pool, runningVersion);

        // Without a handed-over note the first filtered note is shown; otherwise the filtered
        // entry with its version, which may be the saved copy. If filtering dropped that version,
        // active is null and the empty message is rendered.
        var active = activeNote == null
            ? _allNotes.FirstOrDefault()
            : _allNotes.FirstOrDefault(note => UpdateVersionMatch.Same(note.Version, activeNote.Version));
        // Reflects the stored preference; OnAutoShowClick writes changes back.
        ChkAutoShow.IsChecked = UiPreferences.WhatsNewAutoShowEnabled;

        // The close handler is what marks the running version seen and disposes any open videos.
        Closed += OnWindowClosed;
        PreviewKeyDown += OnWindowPreviewKeyDown;

        RenderActiveNote(active);
    }

    /// <summary>
    /// One WebView2 user data folder under local app data shared by every video browser; it is
    /// created on each play attempt.
    /// </summary>
    private static string VideoUserDataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RalteTor",
        "WebView2-Video");

    /// <summary>Set when the user asks to be shown a feature before the window closes.</summary>
    public string? RequestedUiPath { get; private set; }

    /// <summary>
    /// Version summary + video toggle. Switching versions releases the open video player first
    /// so an embedded page never keeps playing behind a different note.
    /// </summary>
    private void RenderActiveNote(ReleaseNoteDto? note)
    {
        _activeNote = note;
        // The shown note is marked seen here; closing marks the running version seen as well.
        _seenMarker.NoteRendered(note);
        // Open players are disposed before the panel is cleared, because clearing only removes
        // them from view and would leave them alive in _players.
        ReleaseAllPlayers();
        FeaturesPanel.Children.Clear();

        // Falls back to a default title built from the note's version, or from the running version
        // when there is no note.
        HeaderTitle.Text = note == null || string.IsNullOrWhiteSpace(note.Title)
            ? ReleaseNotesResolver.DefaultTitle(note?.Version ?? _runningVersion)
            : note.Title;
        // The pattern matches only a non-null formatted date, so the subtitle drops the date part
        // when none exists.
        HeaderSubtitle.Text = ReleaseNotesResolver.FormatReleasedAt(note?.ReleasedAt) is { } at
            ? $"Güncelleme yüklendi · {at}"
            : "Güncelleme yüklendi";

        // A missing note and a note without items both get one centered message instead of cards.
        if (note == null || note.Items.Count == 0)
        {
            var empty = new TextBlock
            {
                Text = "Bu sürüm için yenilik notu bulunmuyor.",
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 24, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            empty.SetResourceReference(TextBlock.ForegroundProperty, "Ink3");
            FeaturesPanel.Children.Add(empty);
            return;
        }

        foreach (var item in note.Items)
        {
            FeaturesPanel.Children.Add(BuildFeatureCard(item));
        }
    }

    /// <summary>
    /// Card layout: row 0 holds the icon, the text column and the action buttons; row 1 holds the
    /// player area spanning all three columns. The local functions below share this card's button
    /// and player area, so each card keeps its own open or closed state.
    /// </summary>
    private FrameworkElement BuildFeatureCard(ReleaseNoteItemDto item)
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 16, 14, 16),
            Margin = new Thickness(0, 0, 0, 12)
        };
        card.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Surface");
        card.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "Stroke");

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var iconBox = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(8),
            VerticalAlignment = System.Windows.VerticalAlignment.Top
        };
        iconBox.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "PrimaryTint");
        var icon = new SymbolIcon
        {
            Symbol = PickIcon(item),
            FontSize = 18,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        icon.SetResourceReference(IconElement.ForegroundProperty, "Primary");
        iconBox.Child = icon;
        Grid.SetColumn(iconBox, 0);
        grid.Children.Add(iconBox);

        var textPanel = new StackPanel { Margin = new Thickness(14, 0, 12, 0), VerticalAlignment = System.Windows.VerticalAlignment.Top };
        Grid.SetColumn(textPanel, 1);
        grid.Children.Add(textPanel);

        card.Child = grid;

        // Plain-paragraph items: render the body as one readable paragraph, no line prefixes.
        if (ReleaseNotesResolver.IsPlainParagraph(item))
        {
            // Returns before the action panel is built, so plain-paragraph cards have neither a
            // show nor a watch button.
            textPanel.Children.Add(BuildParagraph(null, item.What, "Ink"));
            return card;
        }

        // Each section is added only when its text is non-empty, so a card can show any subset of
        // heading, what, where and benefit.
        if (item.Title.Length > 0)
        {
            var heading = new TextBlock
            {
                Text = item.Title,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6)
            };
            heading.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
            textPanel.Children.Add(heading);
        }

        if (item.What.Length > 0)
        {
            textPanel.Children.Add(BuildParagraph("Ne değişti: ", item.What, "Ink2"));
        }

        if (item.Where.Length > 0)
        {
            textPanel.Children.Add(BuildParagraph("Nerede: ", item.Where, "Ink3"));
        }

        if (item.Benefit.Length > 0)
        {
            textPanel.Children.Add(BuildParagraph("Size faydası: ", item.Benefit, "Ink"));
        }

        var actionPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        Grid.SetColumn(actionPanel, 2);
        grid.Children.Add(actionPanel);

        var uiPath = item.UiPath;
        // The show button appears only when the caller's predicate accepts the path.
        if (uiPath != null && _canShow(uiPath))
        {
            var goButton = new Button
            {
                Content = "Göster",
                Height = CardButtonHeight,
                Padding = new Thickness(14, 0, 14, 0),
                Margin = new Thickness(0, 0, 8, 0),
                FontWeight = FontWeights.SemiBold,
                FontSize = 13
            };
            goButton.Click += (_, _) =>
            {
                // Set before Close, so the value is in place by the time the caller reacts to the
                // window closing.
                RequestedUiPath = uiPath;
                Close();
            };
            actionPanel.Children.Add(goButton);
        }

        // Added for every non-plain card, even one without a video URL; clicking it then goes
        // straight to the fallback notice.
        var watchButton = new Button
        {
            Height = CardButtonHeight,
            Padding = new Thickness(14, 0, 14, 0),
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8)
        };
        actionPanel.Children.Add(watchButton);

        var playerContainer = new Grid
        {
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 12, 0, 0)
        };
        Grid.SetRow(playerContainer, 1);
        Grid.SetColumnSpan(playerContainer, 3);
        grid.Children.Add(playerContainer);

        // Swaps the caption and the resource keys for background, foreground and border between
        // the open and closed looks.
        void ApplyToggleState(bool playerOpen)
        {
            watchButton.Content = playerOpen ? "✕ Videoyu kapat" : "▶ izle";
            watchButton.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, playerOpen ? "Surface2" : "PrimaryTint");
            watchButton.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, playerOpen ? "Ink2" : "Primary");
            watchButton.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, playerOpen ? "Stroke" : "PrimaryLine");
        }

        void ClosePlayer()
        {
            ReleasePlayer(playerContainer);
            playerContainer.Visibility = Visibility.Collapsed;
            ApplyToggleState(false);
        }

        void ShowFallbackNotice()
        {
            // A failure that arrives after the window closed, or after the user collapsed the
            // player, must not reopen the area with a notice.
            if (_closed || playerContainer.Visibility != Visibility.Visible)
            {
                return;
            }

            // Removes and disposes the failed browser before the notice takes its place; the
            // notice's retry button runs OpenPlayer again.
            ReleasePlayer(playerContainer);
            playerContainer.Children.Add(BuildFallbackNoticeBox(ClosePlayer, OpenPlayer));
        }

        void OpenPlayer()
        {
            // Clears whatever the area held, a browser or a notice, so a retry never stacks a
            // second player.
            ReleasePlayer(playerContainer);
            playerContainer.Visibility = Visibility.Visible;
            ApplyToggleState(true);

            // An unusable or null URL shows the notice at once without creating a browser.
            if (!WhatsNewVideo.TryGetPlayableUri(item.VideoUrl, out var videoUri) || videoUri == null)
            {
                ShowFallbackNotice();
                return;
            }

            // The task is not awaited; failures inside it reach the notice through
            // ShowFallbackNotice.
            _ = PlayVideoAsync(playerContainer, videoUri, ShowFallbackNotice);
        }

        ApplyToggleState(false);

        watchButton.Click += (_, _) =>
        {
            // The player area's visibility is the only toggle state, so one button both opens and
            // closes.
            if (playerContainer.Visibility == Visibility.Visible)
            {
                ClosePlayer();
            }
            else
            {
                OpenPlayer();
            }
        };

        return card;
    }

    /// <summary>
    /// Builds one wrapping paragraph: an optional semibold label run followed by the text run,
    /// coloured through a resource key so theme changes apply.
    /// </summary>
    private static TextBlock BuildParagraph(string? label, string text, string foregroundKey)
    {
        var paragraph = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 19,
            Margin = new Thickness(0, 0, 0, 4)
        };

        if (label != null)
        {
            paragraph.Inlines.Add(new System.Windows.Documents.Run(label) { FontWeight = FontWeights.SemiBold });
        }

        paragraph.Inlines.Add(new System.Windows.Documents.Run(text));
        paragraph.SetResourceReference(TextBlock.ForegroundProperty, foregroundKey);
        return paragraph;
    }

    /// <summary>
    /// The browser is added to the host and to _players before any await, so releasing the card or
    /// closing the window during initialization can still dispose it. After the awaits the code
    /// checks that it is still parented to the host before wiring it up.
    /// </summary>
    private async Task PlayVideoAsync(Grid host, Uri videoUri, Action onFailure)
    {
        var browser = new WebView2CompositionControl
        {
            Height = MinVideoHeight
        };
        browser.SizeChanged += (_, args) =>
        {
            // Reacting only to width changes keeps the height update from feeding back into
            // itself.
            if (args.WidthChanged)
            {
                // Keeps a 16:9 frame: width 640 gives 360; width 320 gives 180, which is raised to
                // the 200 minimum.
                browser.Height = Math.Max(MinVideoHeight, Math.Round(args.NewSize.Width * 9.0 / 16.0));
            }
        };
        host.Children.Add(browser);
        _players.Add(browser);

        async Task FailAsync()
        {
            // A browser whose parent is no longer this host was released or replaced, for example
            // by closing the player or switching notes, so its failure is ignored.
            if (_closed || browser.Parent != host)
            {
                return;
            }
            onFailure();
        }

        try
        {
            Directory.CreateDirectory(VideoUserDataFolder);
            var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: VideoUserDataFolder);
            await browser.EnsureCoreWebView2Async(environment);
        }
        catch (Exception)
        {
            // Any failure creating the environment or the core counts as an unplayable video.
            await FailAsync();
            return;
        }

        // The window may have closed or the player may have been released while initialization
        // awaited; the browser is disposed instead of navigating.
        if (_closed || browser.Parent != host)
        {
            DisposePlayer(browser);
            return;
        }

        var core = browser.CoreWebView2;
        if (core == null)
        {
            DisposePlayer(browser);
            return;
        }

        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        // Dev tools, the default context menu and browser accelerator keys are turned off for the
        // embedded player.
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;

        // Top-level navigation is cancelled for any URI that WhatsNewVideo does not accept as
        // playable, so the page cannot leave the video.
        core.NavigationStarting += (_, e) =>
        {
            if (!WhatsNewVideo.TryGetPlayableUri(e.Uri, out var _))
            {
                e.Cancel = true;
            }
        };

        // Subframes are limited separately, to the URIs IsAllowedFrame accepts.
        core.FrameNavigationStarting += (_, e) =>
        {
            if (!WhatsNewVideo.IsAllowedFrame(e.Uri))
            {
                e.Cancel = true;
            }
        };

        core.PermissionRequested += (_, e) =>
        {
            e.State = CoreWebView2PermissionState.Deny;
        };

        // Marking the request handled without supplying a new window means no pop-up window opens.
        core.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
        };

        core.DownloadStarting += (_, e) =>
        {
            e.Cancel = true;
        };

        // A crashed browser process is treated like a failed video; the check and notice are
        // queued on the dispatcher rather than run inside the event handler.
        core.ProcessFailed += (_, _) => _ = Dispatcher.BeginInvoke(new Action(() => _ = FailAsync()));
        core.NavigationCompleted += (_, e) =>
        {
            // Cancelled navigations, including the ones the filters above stop, are not shown as
            // failures.
            if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            {
                _ = Dispatcher.BeginInvoke(new Action(() => _ = FailAsync()));
            }
        };

        core.Navigate(videoUri.AbsoluteUri);
    }

    private void ReleasePlayer(Grid host)
    {
        // Browsers are collected before the clear, which also removes any fallback notice. Since
        // they are already detached, DisposePlayer only has to untrack and dispose them.
        var players = host.Children.OfType<WebView2CompositionControl>().ToList();
        host.Children.Clear();
        foreach (var player in players)
        {
            DisposePlayer(player);
        }
    }

    /// <summary>
    /// Untracks, detaches from any panel still holding the browser, then disposes it; removing an
    /// entry that is already gone does nothing.
    /// </summary>
    private void DisposePlayer(WebView2CompositionControl browser)
    {
        _players.Remove(browser);
        if (browser.Parent is Panel host)
        {
            host.Children.Remove(browser);
        }
        browser.Dispose();
    }

    private void ReleaseAllPlayers()
    {
        // Iterates a copy because DisposePlayer removes entries from _players.
        foreach (var player in _players.ToList())
        {
            DisposePlayer(player);
        }
    }

    private static Wpf.Ui.Controls.SymbolRegular PickIcon(ReleaseNoteItemDto item)
    {
        // Keyword match on the lowercased title, what text and UI path; a null UiPath adds
        // nothing. The groups are checked in order and the first hit wins: text containing both
        // "masa" and "ödeme" gets Table24, not Money24.
        var text = $"{item.Title} {item.What} {item.UiPath}".ToLowerInvariant();
        if (text.Contains("masa") || text.Contains("table"))
        {
            return SymbolRegular.Table24;
        }
        if (text.Contains("müşteri") || text.Contains("customer"))
        {
            return SymbolRegular.PeopleList24;
        }
        if (text.Contains("alacak") || text.Contains("para") || text.Contains("kasa") || text.Contains("ödeme"))
        {
            return SymbolRegular.Money24;
        }
        if (text.Contains("düzenle") || text.Contains("edit"))
        {
            return SymbolRegular.Edit24;
        }
        if (text.Contains("uyarı") || text.Contains("hata") || text.Contains("warn"))
        {
            return SymbolRegular.Warning24;
        }
        if (text.Contains("hız") || text.Contains("performans"))
        {
            return SymbolRegular.Flash24;
        }
        return SymbolRegular.Sparkle24;
    }

    // Notice shown in place of the player when a video can't be played; the user can retry
    // or close it.
    private static FrameworkElement BuildFallbackNoticeBox(Action onClose, Action onRetry)
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 14, 16, 14)
        };
        card.SetResourceReference(Border.BackgroundProperty, "WarnSoft");
        card.SetResourceReference(Border.BorderBrushProperty, "WarnLine");

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var icon = new SymbolIcon
        {
            Symbol = Wpf.Ui.Controls.SymbolRegular.Warning24,
            FontSize = 20,
            Margin = new Thickness(0, 2, 12, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Top
        };
        icon.SetResourceReference(IconElement.ForegroundProperty, "StWarn");
        Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);

        var textPanel = new StackPanel();
        Grid.SetColumn(textPanel, 1);

        var title = new TextBlock
        {
            Text = "Video şu an oynatılamıyor",
            FontSize = 14,
            FontWeight = FontWeights.Bold
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, "StWarn");
        textPanel.Children.Add(title);

        var body = new TextBlock
        {
            Text = "İnternet bağlantısı yok ya da bu video henüz eklenmemiş. Yukarıdaki yazılı özet aynı adımları anlatır; maddeyi okunmuş saymak için video izlemek gerekmez.",
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 19,
            Margin = new Thickness(0, 4, 0, 0)
        };
        body.SetResourceReference(TextBlock.ForegroundProperty, "Ink2");
        textPanel.Children.Add(body);

        var closeButton = new Button
        {
            Content = "Videoyu kapat",
            Height = CardButtonHeight,
            Padding = new Thickness(16, 0, 16, 0),
            FontWeight = FontWeights.SemiBold,
            FontSize = 13
        };
        closeButton.Click += (_, _) => onClose();

        var playButton = new Button
        {
            Content = "Yeniden dene",
            Appearance = ControlAppearance.Primary,
            Height = CardButtonHeight,
            Padding = new Thickness(16, 0, 16, 0),
            Margin = new Thickness(0, 0, 10, 0),
            FontWeight = FontWeights.SemiBold,
            FontSize = 13
        };
        playButton.Click += (_, _) => onRetry();

        // A wrap panel lets the buttons move onto a second line on narrow cards; retry comes
        // before close.
        var actions = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        actions.Children.Add(playButton);
        actions.Children.Add(closeButton);
        textPanel.Children.Add(actions);

        grid.Children.Add(textPanel);
        card.Child = grid;
        return card;
    }

    private void OnAllReleasesClick(object sender, RoutedEventArgs e)
    {
        // The menu is built fresh on each click and opens above the button.
        var menu = new ContextMenu
        {
            PlacementTarget = BtnAllReleases,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Top,
            MinWidth = 240
        };

        if (_allNotes.Count <= 1)
        {
            // One note (or none): nothing to switch between — the item just says which
            // version is running, instead of an empty popup.
            menu.Items.Add(new MenuItem { Header = $"Çalışan sürüm: v{_runningVersion}", IsEnabled = false });
            menu.IsOpen = true;
            return;
        }

        foreach (var note in _allNotes)
        {
            // Marks the entry for the note being shown, compared with the same version rule as
            // elsewhere.
            var isActive = _activeNote != null && UpdateVersionMatch.Same(note.Version, _activeNote.Version);
            var date = ReleaseNotesResolver.FormatReleasedAt(note.ReleasedAt);
            var item = new MenuItem
            {
                Header = $"v{note.Version}{(date is { } at ? $" ({at})" : "")}",
                IsChecked = isActive,
                FontWeight = isActive ? FontWeights.Bold : FontWeights.Normal
            };
            // Each item keeps its own note; choosing one re-renders the cards, which disposes any
            // open videos first.
            item.Click += (_, _) => RenderActiveNote(note);
            menu.Items.Add(item);
        }

        menu.IsOpen = true;
    }

    private void OnUnderstoodClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        // Escape is caught in the tunneling preview phase and marked handled, so controls inside
        // the window do not get it after the window starts closing.
        e.Handled = true;
        Close();
    }

    private void OnAutoShowClick(object sender, RoutedEventArgs e)
    {
        // IsChecked is nullable; only an explicit true turns auto-show on.
        UiPreferences.WhatsNewAutoShowEnabled = ChkAutoShow.IsChecked == true;
    }

    private void OnWindowClosed(object? sender, System.EventArgs e)
    {
        // The flag is set before anything else, so async video callbacks that run later bail out
        // instead of touching the closed window.
        _closed = true;
        _seenMarker.MarkRunningVersionSeen();
        ReleaseAllPlayers();
    }
}
