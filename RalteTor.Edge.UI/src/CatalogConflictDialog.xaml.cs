/*
 * A WPF dialog that shows one catalog sync conflict and lets the user resolve it. It fetches the
 * conflict detail from the local Core HTTP API and shows a field-by-field comparison of the local,
 * remote and base snapshots. It then posts one of two resolve actions. On load it attaches the
 * station token header and GETs the detail; success goes to ApplyDetail, while any failure goes to
 * ShowUnavailable, which hides the options. ApplyPermissionVisibility sets which buttons are
 * usable from the catalog.manage permission and RemoteComplete, and it runs again after every
 * failed resolve. The caller learns through Resolved and DialogResult whether a resolve succeeded.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using RalteTor.Edge.Shared;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

/// <summary>Katalog sync çakışmasını çözme diyalogu.
/// Tüm mantık RalteTor.Edge.Shared.CatalogConflictPresentation'da; bu sınıf sadece okuyup gösterir
/// ve iki çözüm çağrısından birini yapar.
///  - "Bu cihazda tut / cloud'a gönder": resolve-keep-local;
///  - "Cloud'daki sürümü uygula": resolve-accept-remote — RemoteComplete false ise buton kapalıdır.
/// Kapı: catalog.manage.</summary>
public partial class CatalogConflictDialog : FluentWindow
{
    private const string LocalApi = "http://127.0.0.1:9477";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// One client per dialog with an 8-second timeout; a timeout throws, so it lands in the catch
    /// blocks and shows the generic "is Core running" message.
    /// </summary>
    private readonly HttpClient _http = new() { BaseAddress = new Uri(LocalApi), Timeout = TimeSpan.FromSeconds(8) };
    private readonly long _conflictId;
    /// <summary>
    /// Null means nothing is loaded or loading failed; ResolveAsync does nothing while it is null.
    /// </summary>
    private CatalogConflictDetailView? _detail;
    /// <summary>
    /// Set while a resolve POST is in flight, so a second click or a Close cannot interfere with
    /// it.
    /// </summary>
    private bool _busy;

    public bool Resolved { get; private set; }
    public string? StationToken { get; init; }
    public StationPermissions? Permissions { get; init; }
    public IReadOnlyDictionary<string, string>? CategoryNames { get; init; }

    public CatalogConflictDialog(long conflictId)
    {
        InitializeComponent();
        _conflictId = conflictId;
        // These defaults are overwritten by entity-type-specific texts once ApplyDetail runs.
        KeepLocalTitle.Text = "Bu cihazdaki değişiklikleri cloud'a gönder";
        KeepLocalHint.Text = "Cloud'daki kayıt bu cihazdaki değerlerle güncellenir. Stok sayımı etkilenmez.";
        AcceptRemoteTitle.Text = "Cloud'daki sürümü bu cihaza uygula";
        AcceptRemoteHint.Text = "Bu cihazda kaydedilmiş ama gönderilmemiş değişiklikler kaldırılır. Stok sayımı etkilenmez.";
        NoCopyNote.Text = "Ürün için 'ikisi de kalsın' seçeneği yoktur: aynı ürünün ikinci bir kaydı, ikinci bir stok bakiyesi ve menüde iki kez görünen bir satır demektir.";
        Loaded += OnWindowLoaded;
    }

    /// <summary>
    /// Fills the dialog from a detail already in hand by calling ApplyDetail directly, with no GET
    /// first.
    /// </summary>
    internal static CatalogConflictDialog CreateForRender(CatalogConflictDetailView detail, StationPermissions? permissions,
        IReadOnlyDictionary<string, string>? categoryNames = null)
    {
        var dialog = new CatalogConflictDialog(detail.Summary.Id) { Permissions = permissions, CategoryNames = categoryNames };
        dialog.ApplyDetail(detail);
        return dialog;
    }

    /// <summary>
    /// A missing Permissions object counts as no right to resolve.
    /// </summary>
    private bool CanResolve => Permissions?.Can("catalog.manage") ?? false;

    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(StationToken))
        {
            // Removing first keeps a single header value if Loaded fires more than once; Add alone
            // would append a second value.
            _http.DefaultRequestHeaders.Remove("X-Edge-Auth");
            _http.DefaultRequestHeaders.Add("X-Edge-Auth", StationToken);
        }
        await LoadDetailAsync();
    }

    private async Task LoadDetailAsync()
    {
        CatalogConflictDetailView? detail;
        try
        {
            var response = await _http.GetAsync($"/api/local/catalog-conflicts/{_conflictId}");
            // HTTP error statuses do not throw; ReadErrorAsync turns them into a message, so only
            // transport failures and unreadable JSON reach the catch.
            if (!response.IsSuccessStatusCode) { ShowUnavailable(await ReadErrorAsync(response)); return; }
            detail = await response.Content.ReadFromJsonAsync<CatalogConflictDetailView>(Json);
        }
        catch (Exception ex)
        {
            UiLog.Error("CatalogConflictDialog.Load", ex);
            ShowUnavailable("Çakışma bilgisi okunamadı — Core çalışıyor mu?");
            return;
        }
        // A literal JSON null body deserializes to null, so it is treated as unreadable.
        if (detail is null) { ShowUnavailable("Çakışma bilgisi okunamadı."); return; }
        ApplyDetail(detail);
    }

    private void ShowUnavailable(string message)
    {
        // Clearing the detail makes ResolveAsync a no-op even if a button is still enabled.
        _detail = null;
        HeadTitle.Text = "Çakışma bilgisi alınamadı";
        HeadSub.Text = "Karar verebilmek için iki tarafın da hâli gerekiyor.";
        FieldsHint.Text = string.Empty;
        FieldRows.ItemsSource = null;
        NoFieldsText.Visibility = Visibility.Collapsed;
        OptionsPanel.Visibility = Visibility.Collapsed;
        // Clears any permission or RemoteComplete notice so that only the error message is shown.
        ShowNotice(null);
        ShowError(message);
    }

    private void ApplyDetail(CatalogConflictDetailView detail)
    {
        _detail = detail;
        var summary = detail.Summary;
        // Title fallback order: summary name, then the name read from the local snapshot, then the
        // plain type label when both are empty or null.
        HeadTitle.Text = !string.IsNullOrEmpty(summary.EntityName)
            ? summary.EntityName
            : CatalogConflictPresentation.ReadName(summary.EntityType, detail.LocalSnapshotJson)
                ?? CatalogConflictPresentation.EntityTypeLabel(summary.EntityType);
        HeadSub.Text = string.Join(" · ",
            CatalogConflictPresentation.EntityTypeLabel(summary.EntityType),
            CatalogConflictPresentation.DetectedSourceText(summary.DetectedSource),
            CatalogConflictPresentation.DetectedAtText(summary.DetectedAt));

        // The returned row count drives both the empty-state text and the hint line below.
        var rows = CatalogConflictPresentation.Compare(summary.EntityType, detail.LocalSnapshotJson,
            detail.RemoteSnapshotJson, detail.BaseSnapshotJson, summary.ConflictingFields, CategoryNames);
        FieldRows.ItemsSource = rows;
        NoFieldsText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        FieldsHint.Text = rows.Count == 0 ? string.Empty : "Aşağıdaki değerler bu cihazda ve cloud'da farklı.";

        KeepLocalHint.Text = CatalogConflictPresentation.KeepLocalHintFor(summary.EntityType);
        AcceptRemoteHint.Text = CatalogConflictPresentation.AcceptRemoteHintFor(summary.EntityType);
        NoCopyNote.Text = CatalogConflictPresentation.NoCopyOptionNoteFor(summary.EntityType);
        // Clears an error left over from an earlier failed load or resolve.
        ShowError(null);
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
        // Keep-local is always allowed for a permitted user, but accept-remote needs a complete
        // remote snapshot.
        var remoteComplete = _detail?.RemoteComplete ?? false;
        BtnKeepLocal.IsEnabled = true;
        BtnAcceptRemote.IsEnabled = remoteComplete;
        ShowNotice(CatalogConflictPresentation.RemoteCompleteWarning(remoteComplete));
    }

    private async void OnKeepLocal(object sender, RoutedEventArgs e) => await ResolveAsync("resolve-keep-local");

    private async void OnAcceptRemote(object sender, RoutedEventArgs e) => await ResolveAsync("resolve-accept-remote");

    private async Task ResolveAsync(string action)
    {
        if (_busy || _detail is null || !CanResolve) return;
        _busy = true;
        // The Close button is disabled along with both options, so the window cannot be dismissed
        // mid-request.
        SetOptionsEnabled(false);
        ShowError(null);
        try
        {
            var response = await _http.PostAsync($"/api/local/catalog-conflicts/{_conflictId}/{action}", null);
            if (!response.IsSuccessStatusCode) { ShowError(await ReadErrorAsync(response)); return; }
            Resolved = true;
            // Setting DialogResult closes the modal window with a true result.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            UiLog.Error("CatalogConflictDialog.Resolve", ex);
            ShowError("İşlem tamamlanamadı — Core çalışıyor mu?");
        }
        finally
        {
            _busy = false;
            // On failure, SetOptionsEnabled(true) would also enable accept-remote; running
            // ApplyPermissionVisibility afterwards restores the RemoteComplete and permission
            // rules. After a success nothing is re-enabled, because the window is closing.
            if (!Resolved)
            {
                SetOptionsEnabled(true);
                ApplyPermissionVisibility();
            }
        }
    }

    private void SetOptionsEnabled(bool enabled)
    {
        BtnKeepLocal.IsEnabled = enabled;
        BtnAcceptRemote.IsEnabled = enabled;
        BtnClose.IsEnabled = enabled;
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // Closing after only failed attempts returns false.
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
    /// 403 and 404 get fixed messages before the body is read. Otherwise it uses a non-empty
    /// "error" string from a JSON object body. A non-JSON body, a non-string error, or a missing
    /// error all fall back to the generic message.
    /// </summary>
    private static async Task<string> ReadErrorAsync(HttpResponseMessage response)
    {
        if (response.StatusCode == HttpStatusCode.Forbidden) return "Bu işlem için yetkiniz yok.";
        if (response.StatusCode == HttpStatusCode.NotFound) return "Çakışma kaydı bulunamadı; başka bir cihazda çözülmüş olabilir.";
        try
        {
            var body = await response.Content.ReadFromJsonAsync<JsonElement>(Json);
            if (body.ValueKind == JsonValueKind.Object && body.TryGetProperty("error", out var error))
            {
                var message = error.GetString();
                if (!string.IsNullOrEmpty(message)) return message!;
            }
        }
        catch { /* yoksay */ }
        return "İşlem tamamlanamadı. Lütfen tekrar deneyin.";
    }
}

/// <summary>Core /api/local/catalog-conflicts/{id}.</summary>
public sealed record CatalogConflictDetailView(
    CatalogConflictSummaryView Summary,
    string? LocalSnapshotJson,
    string? RemoteSnapshotJson,
    bool RemoteComplete,
    string? BaseSnapshotJson,
    IReadOnlyList<string> RelatedOperationIds);
