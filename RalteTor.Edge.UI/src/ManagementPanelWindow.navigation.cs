/*
 * Opens the management panel in the window's WebView2. OpenPanelAsync picks the address: either
 * the hosted root joined with DirectPath, or a ticket URL requested from the local API.
 * NavigateAsync then creates the browser on first use, clears cookies and DOM storage, records the
 * panel root and any pending deep link, and navigates. Failures from the HTTP call, JSON reading,
 * browser creation and data clearing become a PanelUnavailableException carrying a
 * ManagementPanelFailure, which OpenPanelAsync shows. OnNavigationCompleted and GoTo share
 * _deepLinkTarget and _panelRoot, so a section opens only once the browser has left the ticket
 * exchange page.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

public partial class ManagementPanelWindow
{
    private async Task OpenPanelAsync()
    {
        // Returns at once if an open is already running, so a refresh or ticket renewal that
        // arrives mid-load is dropped rather than queued.
        if (_loading)
            return;

        _loading = true;
        RefreshButton.IsEnabled = false;
        ShowLoading();

        try
        {
            string url;
            if (!string.IsNullOrWhiteSpace(DirectPath))
            {
                // Example: a HostedRoot ending in "/" and a DirectPath of " /setup" give root +
                // "/setup"; trimming both sides keeps exactly one slash between them.
                url = string.Concat(
                    HostedRoot.TrimEnd('/'),
                    "/",
                    DirectPath.Trim().TrimStart('/'));
            }
            else
            {
                try
                {
                    url = await RequestPanelUrlAsync();
                }
                catch (PanelUnavailableException exception) when (exception.Failure == ManagementPanelFailure.RateLimited)
                {
                    // Hız sınırına takılınca belirlenen süre beklenir ve tam
                    // olarak bir kez daha denenir.
                    ShowFailure(ManagementPanelFailure.RateLimited);
                    await Task.Delay(ManagementPanelMessages.RateLimitRetryDelay);
                    ShowLoading();
                    // A second rate limit or any other failure here is not caught locally and
                    // falls to the outer catch, which shows that failure instead.
                    url = await RequestPanelUrlAsync();
                }
            }

            await NavigateAsync(url);
            ShowBrowser();
        }
        catch (PanelUnavailableException exception)
        {
            ShowFailure(exception.Failure);
        }
        finally
        {
            // Runs on every exit, so the refresh button is enabled again even after a failure.
            _loading = false;
            RefreshButton.IsEnabled = true;
        }
    }

    private async Task<string> RequestPanelUrlAsync()
    {
        HttpResponseMessage sent;
        try
        {
            // POST with no body; the X-Edge-Auth header, if present, comes from the client's
            // default headers. Network errors and the client timeout (which surfaces as
            // TaskCanceledException) map to ServiceUnreachable.
            sent = await _http.PostAsync("/api/local/panel/ticket", null);
        }
        catch (Exception exception) when (
            exception is HttpRequestException
            or TaskCanceledException)
        {
            throw new PanelUnavailableException(ManagementPanelFailure.ServiceUnreachable);
        }

        // Takes ownership only after the send succeeded, so the response is disposed on every
        // later exit, including the throws below.
        using var response = sent;

        if (!response.IsSuccessStatusCode)
            throw new PanelUnavailableException(ManagementPanelMessages.FromStatusCode((int)response.StatusCode));

        PanelTicketResponse payload;
        try
        {
            payload = await response.Content.ReadFromJsonAsync<PanelTicketResponse>(Json);
        }
        catch (Exception exception) when (
            exception is JsonException
            or HttpRequestException
            or TaskCanceledException)
        {
            throw new PanelUnavailableException(ManagementPanelFailure.MalformedResponse);
        }

        // A JSON null body deserializes to null, so payload?.Url covers both a missing object and
        // an empty or whitespace URL.
        if (string.IsNullOrWhiteSpace(payload?.Url))
            throw new PanelUnavailableException(ManagementPanelFailure.MalformedResponse);

        return payload.Url;
    }

    private async Task NavigateAsync(string url)
    {
        // The browser is built lazily on the first navigation and reused for later opens.
        if (_browser is null)
        {
            WebView2 browser;
            try
            {
                Directory.CreateDirectory(UserDataFolder);

                var environment = await CoreWebView2Environment
                    .CreateAsync(null, UserDataFolder);

                browser = new WebView2();
                BrowserHost.Children.Add(browser);
                await browser.EnsureCoreWebView2Async(environment);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                throw new PanelUnavailableException(ManagementPanelFailure.RuntimeMissing);
            }
            catch (Exception exception) when (
                exception is DllNotFoundException
                or BadImageFormatException
                or IOException
                or UnauthorizedAccessException)
            {
                throw new PanelUnavailableException(ManagementPanelFailure.RuntimeMissing);
            }

            // Handlers are attached only after initialization succeeds, and _browser is assigned
            // last, so a failed attempt leaves _browser null and the next open retries creation.
            browser.CoreWebView2.ProcessFailed += OnBrowserProcessFailed;
            browser.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
            browser.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
            browser.NavigationCompleted += OnNavigationCompleted;
            _browser = browser;
        }

        try
        {
            // Eski çerezler ve depolama silinir; yeni bilet önceki oturumla
            // karışmaz.
            await _browser.CoreWebView2.Profile.ClearBrowsingDataAsync(
                CoreWebView2BrowsingDataKinds.Cookies
                | CoreWebView2BrowsingDataKinds.AllDomStorage);
        }
        catch (Exception exception)
            when (exception is not PanelUnavailableException)
        {
            // Clearing runs before every navigation; if it fails, the open stops rather than
            // continuing with the old session data.
            throw new PanelUnavailableException(ManagementPanelFailure.SessionClearFailed);
        }

        // With a ticket URL the root is derived from that URL; with DirectPath the hosted root is
        // used, matching the address built in OpenPanelAsync.
        _panelRoot = string.IsNullOrWhiteSpace(DirectPath)
            ? ManagementPanelLink.RootOf(url)
            : HostedRoot.TrimEnd('/');
        _deepLinkTarget = ManagementPanelLink.BuildDeepLink(url, InitialPath);
        _browser.CoreWebView2.Navigate(url);
    }

    /// <summary>
    /// Bekleyen derin link, bilet değişim sayfası geçildikten sonra gerçek
    /// panele ilk varışta bir kez uygulanır.
    /// </summary>
    private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (_deepLinkTarget is not { } target
            || _browser?.CoreWebView2 is not { } core)
        {
            return;
        }

        // While still on the exchange page the target stays pending, and the next completed
        // navigation tries again.
        if (ManagementPanelLink.IsExchangeUrl(core.Source)) return;
        // Cleared before navigating, so completion of the deep-link navigation itself does not
        // trigger another jump.
        _deepLinkTarget = null;
        core.Navigate(target);
    }

    /// <summary>
    /// Paneldeki bir bölüme gider. Panel kökü bilinmiyorsa bir şey yapılmaz;
    /// tarayıcı henüz değişim sayfasındaysa hedef sonraya bırakılır.
    /// </summary>
    internal void GoTo(string path)
    {
        if (_panelRoot is not { } root || _browser?.CoreWebView2 is not { } core)
            return;

        var target = root + "/" + path.Trim().TrimStart('/');
        if (ManagementPanelLink.IsExchangeUrl(core.Source))
        {
            _deepLinkTarget = target;
            return;
        }

        core.Navigate(target);
    }

    /// <summary>
    /// WebView2 süreci çökerse pencere kapatılır.
    /// </summary>
    private void OnBrowserProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
    {
        // Close is queued on the dispatcher rather than called inside the event; closing runs
        // OnWindowClosed, which detaches the handlers and disposes the browser.
        Dispatcher.BeginInvoke(Close);
    }

    /// <summary>
    /// Yeni pencere istekleri aynı tarayıcıda açılır.
    /// </summary>
    private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        e.Handled = true;
        // Marking the request handled suppresses the popup, and its URI loads in the existing
        // view; _browser may already be null after the window closed.
        _browser?.CoreWebView2?.Navigate(e.Uri);
    }
}
