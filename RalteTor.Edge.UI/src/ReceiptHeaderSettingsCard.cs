/*
 * Edits the receipt header (business name, address, phone and logo) against a SettingsView
 * baseline passed in through Render. The form is compared with that baseline by
 * ReceiptHeaderEdit.Changes, and OnSave posts only the changed fields to /api/local/settings. A
 * successful reply re-renders from the returned view and raises Saved. The logo is held as a data
 * URL string in _logo, and its decoded preview is cached by string. ApplyEnabled enables the
 * inputs only when managing is allowed, no save is running and a baseline exists. Render must
 * supply a view, and Http must be set, before saving can do anything.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>Ayarlar'ın fiş iletişim bloğu: işletme adı/adres/telefon + logo.</summary>
public partial class ReceiptHeaderSettingsCard : UserControl
{
    /// <summary>
    /// The decode box for the logo preview, in pixels. Larger images are scaled down to fit inside
    /// it, keeping their aspect ratio.
    /// </summary>
    private const int PreviewDecodeWidth = 432;

    private const int PreviewDecodeHeight = 160;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The values last read from Edge Core, used as the base for change detection. It is null when
    /// the settings could not be read, and it is also set to null briefly during a save.
    /// </summary>
    private RalteTor.Edge.Shared.SettingsView _current;
    private string _logo;
    /// <summary>
    /// The logo string that _preview was decoded from, so that ShowLogo only decodes again when
    /// _logo changes.
    /// </summary>
    private string _previewLogo;
    private System.Windows.Media.Imaging.BitmapImage _preview;
    private bool _canManage;
    private bool _busy;

    public ReceiptHeaderSettingsCard()
    {
        InitializeComponent();
        ApplyEnabled();
    }

    public System.Net.Http.HttpClient Http { get; set; }

    /// <summary>Kaydetme başarılı olduktan SONRA haber verir.</summary>
    public event System.Action Saved;

    /// <summary>
    /// hadEdits is computed before _current is replaced, because HasUnsavedEdits compares the form
    /// against the old baseline. When there were edits, the old base, the new view and the current
    /// form go to ReceiptHeaderEdit.Merge and its result fills the form. Otherwise the form is
    /// filled straight from the view, or left empty if the view is null.
    /// </summary>
    public void Render(RalteTor.Edge.Shared.SettingsView view, bool canManage)
    {
        var hadEdits = view != null && HasUnsavedEdits();
        var old = _current;
        _current = view;
        _canManage = canManage;
        if (hadEdits && old != null && view != null)
        {
            Apply(RalteTor.Edge.Shared.ReceiptHeaderEdit.Merge(old, view, Form()));
            ShowResult("Kaydedilmemiş değişiklikleriniz korundu; kaydetmek için Kaydet'e, vazgeçmek için Geri Al'a basın.", "StWarn");
        }
        else
        {
            Fill(view);
        }

        StatusLine.Text = view == null
            ? "Fiş bilgileri okunamadı — Edge Core'a ulaşılamıyor"
            : (view.PendingSync
                ? "Kaydedilen bilgiler buluta gönderilmeyi bekliyor"
                : "Web paneliyle aynı bilgiler; buradan kaydettiğinizde panelde de değişir.");
        StatusLine.SetResourceReference(TextBlock.ForegroundProperty,
            view == null || view.PendingSync ? "StWarn" : "Ink");

        OmittedHint.Text = "Paneldeki logo kasanın sınırından büyük; fiş logosuz basılır. Logoyu panelden küçültün.";
        OmittedHint.Visibility = view?.ReceiptLogoOmitted == true ? Visibility.Visible : Visibility.Collapsed;
        ApplyEnabled();
    }

    /// <summary>Form, alınan değerlerden farklı mı? Okunamamış ayarda
    ///   false: taban olmadan değişiklikten söz edilemez.</summary>
    public bool HasUnsavedEdits()
    {
        var current = _current;
        return current != null
            && RalteTor.Edge.Shared.ReceiptHeaderEdit.Changes(current, Form()).Count > 0;
    }

    private RalteTor.Edge.Shared.ReceiptHeaderForm Form()
        => new(
            NameBox.Text ?? string.Empty,
            AddressBox.Text ?? string.Empty,
            PhoneBox.Text ?? string.Empty,
            _logo);

    private void Fill(RalteTor.Edge.Shared.SettingsView view)
    {
        Apply(new RalteTor.Edge.Shared.ReceiptHeaderForm(
            view?.BusinessName ?? string.Empty,
            view?.BusinessAddress ?? string.Empty,
            view?.BusinessPhone ?? string.Empty,
            view?.ReceiptLogo));
    }

    private void Apply(RalteTor.Edge.Shared.ReceiptHeaderForm form)
    {
        NameBox.Text = form.BusinessName;
        AddressBox.Text = form.Address;
        PhoneBox.Text = form.Phone;
        _logo = form.Logo;
        ShowLogo();
    }

    private void ApplyEnabled()
    {
        // Every input is disabled while a save is in flight, when the user lacks permission, or
        // when there is no baseline to save against.
        var enabled = _canManage && !_busy && _current != null;
        PermissionHint.Visibility = _canManage ? Visibility.Collapsed : Visibility.Visible;
        foreach (var c in new Control[] { NameBox, AddressBox, PhoneBox, PickLogoBtn, SaveBtn, RevertBtn })
        {
            c.IsEnabled = enabled;
        }

        // Remove is only offered when there is a logo to remove.
        RemoveLogoBtn.IsEnabled = enabled && _logo != null;
    }

    private void ShowLogo()
    {
        // The comparison is ordinal, so repeated calls with the same data URL reuse the cached
        // bitmap. A null logo, or one that TryGetBytes rejects, caches a null preview.
        if (!string.Equals(_previewLogo, _logo, System.StringComparison.Ordinal))
        {
            _previewLogo = _logo;
            _preview = RalteTor.Edge.Shared.ReceiptLogoDataUrl.TryGetBytes(_logo, out var bytes)
                ? Preview(bytes)
                : null;
        }

        var image = _preview;
        LogoPreview.Source = image;

        // Kaydedilmiş ama çözülemeyen logoda "Logo yok" yerine hata metni gösterilir.
        LogoEmpty.Text = _logo != null && image == null ? "Logo önizlenemiyor" : "Logo yok";
        LogoEmpty.Visibility = image == null ? Visibility.Visible : Visibility.Collapsed;
        RemoveLogoBtn.IsEnabled = _canManage && !_busy && _current != null && _logo != null;
    }

    /// <summary>
    /// Returns null when ReceiptLogoDataUrl reports a dimension problem, when it cannot read the
    /// dimensions, or when WPF throws one of the listed decode errors. Callers treat null as
    /// "cannot be shown".
    /// </summary>
    internal static System.Windows.Media.Imaging.BitmapImage Preview(byte[] bytes)
    {
        if (RalteTor.Edge.Shared.ReceiptLogoDataUrl.DimensionProblem(bytes) != null)
        {
            return null;
        }
        if (!RalteTor.Edge.Shared.ReceiptLogoDataUrl.TryReadDimensions(bytes, out var pw, out var ph))
        {
            return null;
        }

        try
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole stream during EndInit, and Freeze then makes the bitmap
            // immutable so it can be shared safely.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;

            // Büyük görsel, oranı bozulmadan önizleme sınırına indirilerek çözülür.
            const int boxW = ReceiptHeaderSettingsCard.PreviewDecodeWidth;
            const int boxH = ReceiptHeaderSettingsCard.PreviewDecodeHeight;
            if (pw > boxW || ph > boxH)
            {
                // The side that exceeds its limit by the larger ratio sets the decode size. For
                // 864×200, 864/432 = 2 and 200/160 = 1.25, so the width becomes 432 and the height
                // 100. For 300×320, 0.69 is less than 2, so the height becomes 160 and the width
                // about 150.
                var widthRestricted = pw / (double)boxW >= ph / (double)boxH;
                if (widthRestricted)
                {
                    image.DecodePixelWidth = boxW;
                }
                else
                {
                    image.DecodePixelHeight = boxH;
                }
            }

            image.StreamSource = new System.IO.MemoryStream(bytes, writable: false);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception error) when (error is NotSupportedException
            or System.IO.FileFormatException
            or ArgumentException
            or InvalidOperationException
            or System.IO.IOException
            or OutOfMemoryException
            or System.Runtime.InteropServices.ExternalException)
        {
            return null;
        }
    }

    /// <summary>
    /// The file size is checked before reading, then ReceiptLogoDataUrl.FromFile validates the
    /// bytes. The image must also decode for the preview before it replaces _logo. Only the form
    /// changes here; nothing is saved until Save is pressed.
    /// </summary>
    private void OnPickLogo(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Fiş logosu seçin",
            Filter = "PNG ya da JPEG görüntü|*.png;*.jpg;*.jpeg",
            CheckFileExists = true,
        };
        var owner = Window.GetWindow(this);
        if (!(owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog()).GetValueOrDefault())
        {
            return;
        }

        byte[] bytes;
        try
        {
            if (new System.IO.FileInfo(dialog.FileName).Length > ReceiptLogoDataUrl.MaxFileBytes)
            {
                ShowResult("Logo dosyası 200 KB'tan büyük; daha küçük bir PNG ya da JPEG seçin.", "StExpired");
                return;
            }

            bytes = System.IO.File.ReadAllBytes(dialog.FileName);
        }
        catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException)
        {
            ShowResult("Dosya okunamadı; başka bir uygulama kullanıyor ya da erişim izni yok olabilir.", "StExpired");
            return;
        }

        // FromFile returns either a data URL or a refusal message. A null refusal falls back to
        // the generic PNG/JPEG message.
        var (dataUrl, refusal) = RalteTor.Edge.Shared.ReceiptLogoDataUrl.FromFile(bytes);
        if (dataUrl == null)
        {
            ShowResult(refusal ?? "Logo PNG ya da JPEG olmalı.", "StExpired");
            return;
        }

        // Önizlemede çözülemeyen görüntü seçilmez; yoksa fiş logosuz basılırdı.
        if (Preview(bytes) == null)
        {
            ShowResult("Görüntü açılamadı; dosya bozuk olabilir. Başka bir PNG ya da JPEG seçin.", "StExpired");
            return;
        }

        _logo = dataUrl;
        ShowLogo();
        ShowResult("Logo seçildi. Fişe geçmesi için Kaydet'e basın.", "Ink2");
    }

    /// <summary>
    /// This only clears the form value. Save later sends the removal as a change against the
    /// baseline.
    /// </summary>
    private void OnRemoveLogo(object sender, RoutedEventArgs e)
    {
        _logo = null;
        ShowLogo();
        ShowResult("Logo kaldırılacak. Onaylamak için Kaydet'e basın.", "Ink2");
    }

    /// <summary>
    /// Refills the form from the baseline. If _current is null, the fields become empty and
    /// ApplyEnabled keeps them disabled.
    /// </summary>
    private void OnRevert(object sender, RoutedEventArgs e)
    {
        Fill(_current);
        ApplyEnabled();
        ResultLine.Visibility = Visibility.Collapsed;
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        if (Http is null || _current is null)
        {
            return;
        }

        var changes = RalteTor.Edge.Shared.ReceiptHeaderEdit.Changes(_current, Form());
        // A business name changed to empty is refused before anything is sent. This check only
        // sees the name when it appears among the changes.
        if (changes.TryGetValue("business_name", out var nameValue) && nameValue is string name && name == "")
        {
            ShowResult("İşletme adı boş olamaz.", "StExpired");
            return;
        }
        if (changes.Count == 0)
        {
            ShowResult("Değişen bir bilgi yok.", "Ink2");
            return;
        }

        // _busy disables the controls so the same edits cannot be posted twice while the request
        // is pending.
        _busy = true;
        ApplyEnabled();
        try
        {
            using var resp = await Http.PostAsJsonAsync("/api/local/settings", new { settings = changes }, Json);
            if (!resp.IsSuccessStatusCode)
            {
                var error = await ErrorTextAsync(resp);
                ShowResult(error ?? "Fiş bilgileri kaydedilemedi.", "StExpired");
                return;
            }

            var saved = await SavedViewAsync(resp);
            // Taban sıfırlanır ki Render formu yanıttaki görünümle doldursun.
            _current = null;
            if (saved != null)
            {
                Render(saved, _canManage);
            }

            ShowResult("Kaydedildi — buluta gönderilecek. Bir sonraki fiş yeni bilgilerle basılır.", "StBusy");
            // Saved is raised after any successful status code, even when the reply's view could
            // not be read.
            Saved?.Invoke();
        }
        catch (Exception error) when (error is HttpRequestException or System.Threading.Tasks.TaskCanceledException)
        {
            ShowResult("Kasa servisine ulaşılamadı. Birkaç saniye sonra tekrar deneyin.", "StExpired");
        }
        finally
        {
            // This runs on success, on an error status and after a network failure, so the
            // controls are always re-enabled according to the current state.
            _busy = false;
            ApplyEnabled();
        }
    }

    /// <summary>Kayıt başarılıydı; yanıttaki görünümü okur. Okunamayan yanıt
    ///   kaydı başarısız göstermez, yalnız günlüğe yazılır.</summary>
    private static async System.Threading.Tasks.Task<RalteTor.Edge.Shared.SettingsView> SavedViewAsync(HttpResponseMessage resp)
    {
        string body;
        try
        {
            body = await resp.Content.ReadAsStringAsync();
        }
        catch (Exception error) when (error is HttpRequestException or System.IO.IOException or System.Threading.Tasks.TaskCanceledException)
        {
            UiLog.Error("Fiş bilgileri kaydedildi ama yanıt okunamadı", error);
            return null;
        }

        var view = ReceiptHeaderEdit.SavedView(body);
        if (view == null)
        {
            UiLog.Info(nameof(ReceiptHeaderSettingsCard), "Fiş bilgileri kaydedildi ama yanıttaki görünüm çözülemedi; ayarlar yeniden okunacak.");
        }

        return view;
    }

    private void ShowResult(string text, string brushKey)
    {
        ResultLine.Text = text;
        ResultLine.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        ResultLine.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Returns the string "error" property of a JSON object body. Any other shape, or unparseable
    /// JSON, gives null, and the caller then shows its own fallback text.
    /// </summary>
    private static async System.Threading.Tasks.Task<string> ErrorTextAsync(HttpResponseMessage resp)
    {
        try
        {
            var result = await resp.Content.ReadFromJsonAsync<JsonElement>(Json);
            return result.ValueKind == JsonValueKind.Object
                && result.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.String
                    ? error.GetString()
                    : null;
        }
        catch (Exception error) when (error is JsonException or NotSupportedException)
        {
            return null;
        }
    }
}
