using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>
/// Yönetim panelini WebView2 içinde açan pencere. Panel adresi yerel API'den
/// alınan giriş biletiyle ya da doğrudan barındırılan panelden açılır;
/// açılamazsa nedeni ve gerekirse WebView2 indirme bağlantısı gösterilir.
/// WebView2 denetimi XAML'da değil, ilk açılışta kodda yaratılır.
/// </summary>
public partial class ManagementPanelWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Only the ticket request goes to this address; the panel itself opens at the URL the ticket
    /// response returns.
    /// </summary>
    private const string LocalApi = "http://127.0.0.1:9477";

    private const string HostedRoot = "https://app.panel.example";

    /// <summary>
    /// Oturum verisinin (çerezler ve depolama) tutulduğu klasör; yerel
    /// uygulama verisi altında durur.
    /// </summary>
    internal static string UserDataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RalteTor",
        "WebView2");

    /// <summary>
    /// Owned by this window and disposed in OnWindowClosed, so it must not be handed to anything
    /// that outlives the window.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(LocalApi),
        Timeout = TimeSpan.FromSeconds(20),
    };

    private WebView2 _browser;
    /// <summary>
    /// Set for the whole of OpenPanelAsync so that a Refresh click or a ticket-invalid message
    /// arriving mid-load is dropped rather than starting a second load.
    /// </summary>
    private bool _loading;
    /// <summary>Bilet yenilemesi sürerken yükleme ekranı sade "açılıyor" yerine bunu gösterir.</summary>
    private bool _renewingTicket;
    /// <summary>Son otomatik bilet yenilemesinin zamanı.</summary>
    private DateTimeOffset? _lastAutoRenewAt;
    /// <summary>
    /// Şu anki panelin kökü. <see cref="GoTo"/> bölüm adreslerini buradan hesaplar.
    /// </summary>
    private string _panelRoot;

    /// <summary>
    /// Bilet değişim sayfası geçildikten sonra gidilecek derin link; gerçek
    /// panel sayfasının geldiği ilk olayda uygulanır.
    /// </summary>
    private string _deepLinkTarget;

    /// <summary>
    /// Doluysa yerel API isteklerine <c>X-Edge-Auth</c> başlığıyla eklenir.
    /// </summary>
    public string StationToken { get; init; }

    /// <summary>
    /// Panel açıldıktan sonra gidilecek bölüm.
    /// </summary>
    public string InitialPath { get; init; }

    /// <summary>
    /// Doluysa bilet istenmeden barındırılan panelde bu yol doğrudan açılır.
    /// </summary>
    public string DirectPath { get; init; }

    /// <summary>
    /// Web defaults match JSON property names case-insensitively, so a lowercase "url" fills Url.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed record PanelTicketResponse(string Url);

    /// <summary>
    /// Carries a failure kind from any step up to OpenPanelAsync, which is the only place it is
    /// turned into the message screen.
    /// </summary>
    private sealed class PanelUnavailableException(ManagementPanelFailure failure) : Exception
    {
        public ManagementPanelFailure Failure { get; } = failure;
    }

    public ManagementPanelWindow()
    {
        InitializeComponent();
        Loaded += OnWindowLoaded;
        Closed += OnWindowClosed;
    }

    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        // A direct path means the setup page rather than the ticketed panel, so the title changes
        // to match.
        if (!string.IsNullOrWhiteSpace(DirectPath))
            Title = $"{BrandContext.Current.AppName} Kurulum Sihirbazı";

        if (!string.IsNullOrWhiteSpace(StationToken))
        {
            // Remove before Add because DefaultRequestHeaders.Add appends, and a repeated Loaded
            // would otherwise send the header twice.
            _http.DefaultRequestHeaders.Remove("X-Edge-Auth");
            _http.DefaultRequestHeaders.Add("X-Edge-Auth", StationToken);
        }

        await OpenPanelAsync();
    }

    private async void OnRefresh(object sender, RoutedEventArgs e)
    {
        await OpenPanelAsync();
    }

    /// <summary>
    /// WebView2 çalışma zamanının indirme bağlantısını sistem tarayıcısında açar.
    /// </summary>
    private void OnOpenRuntimeDownload(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://go.microsoft.com/fwlink/p/?LinkId=2124703",
                UseShellExecute = true,
            });
        }
        catch (Exception exception)
        {
            MessageBody.Text = $"Bağlantı açılamadı ({exception.Message}). Adresi elle tarayıcıya yazabilirsiniz.";
        }
    }

    /// <summary>
    /// Panel geçersiz bilet bildirdiğinde bilet otomatik olarak yenilenir ve
    /// panel yeniden açılır.
    /// </summary>
    private async void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Only a ticket-invalid message from the hosted panel origin can trigger a renewal;
        // anything else is ignored.
        if (!PanelTicketRenewal.IsPanelOrigin(e.Source, HostedRoot) ||
            !PanelTicketRenewal.IsTicketInvalidMessage(e.WebMessageAsJson)) return;
        DateTimeOffset now = DateTimeOffset.Now;
        // ShouldAutoRenew gets the last renewal time, so repeated ticket-invalid messages cannot
        // start one renewal after another.
        if (!PanelTicketRenewal.ShouldAutoRenew(_lastAutoRenewAt, now, !string.IsNullOrWhiteSpace(DirectPath))) return;
        // Recorded before the await so a message arriving during the renewal already sees this
        // attempt.
        _lastAutoRenewAt = now;
        _renewingTicket = true;
        // The flag only changes the loading text; finally clears it even when opening fails.
        try { await OpenPanelAsync(); } finally { _renewingTicket = false; }
    }

    private void ShowLoading()
    {
        LoadingText.Text = _renewingTicket ? "Giriş bileti yenileniyor…" : "Yönetim paneli açılıyor…";
        LoadingPanel.Visibility = Visibility.Visible;
        MessagePanel.Visibility = Visibility.Collapsed;
    }

    private void ShowBrowser()
    {
        LoadingPanel.Visibility = Visibility.Collapsed;
        MessagePanel.Visibility = Visibility.Collapsed;
    }

    private void ShowFailure(ManagementPanelFailure failure)
    {
        var (title, body, offerRuntimeDownload) = ManagementPanelMessages.Describe(failure);
        MessageTitle.Text = title;
        MessageBody.Text = body;
        // The link text is set every time but only shown when the failure offers a runtime
        // download.
        RuntimeLinkText.Text = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
        RuntimeLinkText.Visibility = offerRuntimeDownload ? Visibility.Visible : Visibility.Collapsed;
        RuntimeDownloadButton.Visibility = offerRuntimeDownload ? Visibility.Visible : Visibility.Collapsed;
        LoadingPanel.Visibility = Visibility.Collapsed;
        MessagePanel.Visibility = Visibility.Visible;
    }

    private void OnWindowClosed(object sender, EventArgs e)
    {
        // Handlers are detached before Dispose so no WebView2 event reaches a window that is
        // already closed.
        if (_browser is { } browser)
        {
            browser.NavigationCompleted -= OnNavigationCompleted;
            if (browser.CoreWebView2 is not null)
            {
                browser.CoreWebView2.ProcessFailed -= OnBrowserProcessFailed;
                browser.CoreWebView2.NewWindowRequested -= OnNewWindowRequested;
                browser.CoreWebView2.WebMessageReceived -= OnWebMessageReceived;
            }

            BrowserHost.Children.Remove(browser);
            browser.Dispose();
            _browser = null;
        }

        // Closing the window while a ticket request is in flight makes that request fail and be
        // reported as an unreachable service.
        _http.Dispose();
    }
}
