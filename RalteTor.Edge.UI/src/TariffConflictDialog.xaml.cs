/*
 * Shows one tariff conflict, loaded from the local Core API over HTTP, and posts the user's choice
 * of how to resolve it. The window fetches the conflict detail when it loads (or takes it already
 * filled in through CreateForRender), then renders the field and plan comparisons through
 * TariffConflictPresentation. The same detail and permission check decide which resolution buttons
 * are shown and enabled. A resolution posts one action name and, on success, sets Resolved and
 * closes the dialog through DialogResult. The _busy flag keeps a second request or a close from
 * starting while one is running.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using RalteTor.Edge.Shared;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

/// <summary>
/// Tarife çakışma karar ekranı. Local tarife ile cloud'un gelen sürümü
/// alanlarıyla yan yana gösterilir.
/// Üç karar: cloud'a gönder / cloud'u uygula / kopya olarak ayır.
/// </summary>
public partial class TariffConflictDialog : FluentWindow
{
    /// <summary>
    /// Every request goes to this loopback address; the HttpClient below uses it as its base so
    /// call sites pass only relative paths.
    /// </summary>
    private const string LocalApi = "http://127.0.0.1:9477";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Fixed at construction and used in every GET and POST path, so one dialog instance serves
    /// exactly one conflict.
    /// </summary>
    private readonly long _conflictId;
    /// <summary>
    /// Null whenever no usable detail is shown; ResolveAsync refuses to post while it is null.
    /// </summary>
    private TariffConflictDetailView? _detail;
    /// <summary>
    /// Set for the duration of a resolve POST; blocks further resolves and closing until the
    /// request finishes.
    /// </summary>
    private bool _busy;

    /// <summary>Bir karar verildiyse true.</summary>
    public bool Resolved { get; private set; }

    /// <summary>İstekler için istasyon token'ı (X-Edge-Auth). Null ise header eklenmez.</summary>
    public string? StationToken { get; init; }

    /// <summary>
    /// When null, CanResolve is false and the resolution options stay hidden.
    /// </summary>
    public StationPermissions? Permissions { get; init; }

    /// <summary>
    /// An 8-second timeout makes a stopped Core surface as an exception, which the callers catch
    /// and report as an error message.
    /// </summary>
    private readonly HttpClient _http = new() { BaseAddress = new Uri(LocalApi), Timeout = TimeSpan.FromSeconds(8) };

    public TariffConflictDialog(long conflictId)
    {
        InitializeComponent();
        _conflictId = conflictId;

        KeepLocalTitle.Text = "Bu cihazdaki değişiklikleri cloud'a gönder";
        KeepLocalHint.Text =
            "Cloud'daki sürüm bu cihazdaki değerlerle güncellenir. Açık masa fiyatları etkilenmez.";
        AcceptRemoteTitle.Text = "Cloud'daki sürümü bu cihaza uygula";
        AcceptRemoteHint.Text =
            "Bu cihazdaki kaydedilmemiş tarife değişiklikleri kaldırılır. Açık masa fiyatları etkilenmez.";
        AsCopyTitle.Text = "Bu cihazdaki değişiklikleri ayrı tarife olarak kaydet";
        AsCopyHint.Text =
            "Cihazdaki hâli '(kopya)' adıyla yeni tarife olur; bu tarifeye cloud'daki sürüm uygulanır. Açık masa fiyatları etkilenmez.";

        Loaded += OnWindowLoaded;
    }

    /// <summary>
    /// Builds a dialog that already holds the given detail and permissions, so its view is filled
    /// without waiting for an HTTP response.
    /// </summary>
    internal static TariffConflictDialog CreateForRender(TariffConflictDetailView detail, StationPermissions permissions)
    {
        var dialog = new TariffConflictDialog(detail.Summary.Id)
        {
            Permissions = permissions
        };
        dialog.ApplyDetail(detail);
        return dialog;
    }

    /// <summary>
    /// Treats missing permissions as denial rather than as full access.
    /// </summary>
    private bool CanResolve => Permissions?.Can("tariff.conflict.resolve") ?? false;

    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(StationToken))
        {
            // Removing the header before adding it keeps a second Loaded event from adding a
            // duplicate X-Edge-Auth value.
            _http.DefaultRequestHeaders.Remove("X-Edge-Auth");
            _http.DefaultRequestHeaders.Add("X-Edge-Auth", StationToken);
        }
        await LoadDetailAsync();
    }

    private async Task LoadDetailAsync()
    {
        TariffConflictDetailView? detail;
        try
        {
            var response = await _http.GetAsync($"/api/local/tariff-conflicts/{_conflictId}");
            if (!response.IsSuccessStatusCode)
            {
                // A non-success status is turned into a readable message and the options are
                // hidden, because deciding needs both sides of the conflict.
                ShowUnavailable(await ReadErrorAsync(response));
                return;
            }
            detail = await response.Content.ReadFromJsonAsync<TariffConflictDetailView>(Json);
        }
        catch (Exception ex)
        {
            UiLog.Error("TariffConflictDialog.Load", ex);
            ShowUnavailable("Çakışma bilgisi okunamadı — Core çalışıyor mu?");
            return;
        }

        // The JSON body can be the literal null, which deserializes to null rather than throwing.
        if (detail is null)
        {
            ShowUnavailable("Çakışma bilgisi okunamadı.");
            return;
        }

        ApplyDetail(detail);
    }

    private void ShowUnavailable(string message)
    {
        _detail = null;
        HeadTitle.Text = "Çakışma bilgisi alınamadı";
        HeadSub.Text = "Karar verebilmek için iki tarafın da hâli gerekiyor.";
        FieldsHint.Text = string.Empty;
        FieldRows.ItemsSource = null;
        NoFieldsText.Visibility = Visibility.Collapsed;
        PlanSummary.Text = string.Empty;
        PlanLines.ItemsSource = null;
        OptionsPanel.Visibility = Visibility.Collapsed;
        ShowNotice(null);
        ShowError(message);
    }

    private void ApplyDetail(TariffConflictDetailView detail)
    {
        _detail = detail;
        var s = detail.Summary;
        // An unnamed conflict falls back to the name inside the local snapshot, then to the
        // generic word "Tarife".
        HeadTitle.Text = string.IsNullOrEmpty(s.TariffName)
            ? (TariffConflictPresentation.ReadName(detail.LocalSnapshotJson) ?? "Tarife")
            : s.TariffName;
        HeadSub.Text = string.Join(" · ",
            TariffConflictPresentation.DetectedSourceText(s.DetectedSource),
            TariffConflictPresentation.DetectedAtText(s.DetectedAt));

        // The base snapshot is passed along with local and remote, so the comparison can work
        // against the common ancestor.
        var rows = TariffConflictPresentation.Compare(
            detail.LocalSnapshotJson, detail.RemoteSnapshotJson, detail.BaseSnapshotJson, s.ConflictingFields);
        FieldRows.ItemsSource = rows;
        // With zero differing fields the rows stay empty, the "no fields" text appears and the
        // hint above is cleared.
        NoFieldsText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        FieldsHint.Text = rows.Count == 0 ? string.Empty : "Aşağıdaki değerler bu cihazda ve cloud'da farklı.";

        var plan = TariffConflictPresentation.ComparePlans(detail.LocalSnapshotJson, detail.RemoteSnapshotJson);
        PlanSummary.Text = plan.Summary;
        PlanLines.ItemsSource = plan.Lines;

        ShowError(null);
        // Runs last, so button states reflect both the permission and the freshly stored _detail.
        ApplyPermissionVisibility();
    }

    private void ApplyPermissionVisibility()
    {
        if (!CanResolve)
        {
            OptionsPanel.Visibility = Visibility.Collapsed;
            ShowNotice("Çözüm için yetkiniz yok.");
            return;
        }

        OptionsPanel.Visibility = Visibility.Visible;
        // Only keep-local is allowed on an incomplete remote snapshot; for example, RemoteComplete
        // false enables BtnKeepLocal but disables accept-remote and as-copy, and the warning
        // explains why.
        var remoteComplete = _detail?.RemoteComplete ?? false;
        BtnKeepLocal.IsEnabled = true;
        BtnAcceptRemote.IsEnabled = remoteComplete;
        BtnAsCopy.IsEnabled = remoteComplete;

        ShowNotice(TariffConflictPresentation.RemoteCompleteWarning(remoteComplete));
    }

    private async void OnKeepLocal(object sender, RoutedEventArgs e) =>
        await ResolveAsync("resolve-keep-local");

    private async void OnAcceptRemote(object sender, RoutedEventArgs e) =>
        await ResolveAsync("resolve-accept-remote");

    private async void OnAsCopy(object sender, RoutedEventArgs e) =>
        await ResolveAsync("resolve-as-copy");

    private async Task ResolveAsync(string action)
    {
        // Re-checks permission and detail here, since button state alone does not stop a repeated
        // or late click.
        if (_busy || _detail is null || !CanResolve) return;
        _busy = true;
        SetOptionsEnabled(false);
        ShowError(null);
        try
        {
            var response = await _http.PostAsync($"/api/local/tariff-conflicts/{_conflictId}/{action}", null);
            if (!response.IsSuccessStatusCode)
            {
                ShowError(await ReadErrorAsync(response));
                return;
            }

            Resolved = true;
            // Resolved is set before DialogResult, so the finally block sees success and leaves
            // the buttons disabled while the window closes.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            UiLog.Error("TariffConflictDialog.Resolve", ex);
            ShowError("İşlem tamamlanamadı — Core çalışıyor mu?");
        }
        finally
        {
            _busy = false;
            if (!Resolved)
            {
                // Re-enabling all buttons first and then reapplying the permission rules restores
                // the correct subset, such as accept-remote staying off when the remote snapshot
                // is incomplete.
                SetOptionsEnabled(true);
                ApplyPermissionVisibility();
            }
        }
    }

    private void SetOptionsEnabled(bool enabled)
    {
        BtnKeepLocal.IsEnabled = enabled;
        BtnAcceptRemote.IsEnabled = enabled;
        BtnAsCopy.IsEnabled = enabled;
        BtnClose.IsEnabled = enabled;
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // Closing reports true only if a resolution already succeeded.
        DialogResult = Resolved;
    }

    private void ShowNotice(string? message)
    {
        NoticeText.Text = message ?? string.Empty;
        NoticePanel.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowError(string? message)
    {
        ErrorText.Text = message ?? string.Empty;
        ErrorPanel.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The error text is chosen in a fixed order: 403 and 404 get fixed messages, then a non-empty
    /// string "error" property in a JSON object body, then a generic retry message.
    /// </summary>
    private static async Task<string> ReadErrorAsync(HttpResponseMessage response)
    {
        if (response.StatusCode == HttpStatusCode.Forbidden)
            return "Bu işlem için yetkiniz yok.";

        if (response.StatusCode == HttpStatusCode.NotFound)
            return "Çakışma kaydı bulunamadı; başka bir cihazda çözülmüş olabilir.";

        try
        {
            // A non-JSON body, or a non-string "error" value, throws here and falls through to the
            // generic message.
            var payload = await response.Content.ReadFromJsonAsync<JsonElement>(Json);
            if (payload.ValueKind == JsonValueKind.Object &&
                payload.TryGetProperty("error", out var msg))
            {
                var text = msg.GetString();
                if (!string.IsNullOrEmpty(text)) return text;
            }
        }
        catch { /* json gövdesi okunamadı — sabit metne düş */ }

        return "İşlem tamamlanamadı. Lütfen tekrar deneyin.";
    }
}
