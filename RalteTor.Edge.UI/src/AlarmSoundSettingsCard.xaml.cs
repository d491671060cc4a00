/*
 * Shows three groups of sound choices (expiry, warning, customer request), a volume slider and a
 * repeat toggle, loads them from the local service and writes them back. LoadAsync GETs the
 * settings and passes them to Render, which checks the matching radios and copies the volume and
 * repeat values. OnSave PUTs what BuildRequest reads from the controls and then renders the
 * server's reply. _canManage and _busy are the shared state that ApplyEnabled turns into enabled
 * flags, so both must be set before it runs. Preview plays the current pick locally without
 * saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>
/// Cashier notification sounds. Silence is a legitimate setting; picks only take
/// effect after saving.
/// </summary>
public partial class AlarmSoundSettingsCard : UserControl
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Each map is keyed by sound id and filled once in the constructor, so a category's radios can
    /// be found by id on render and read back by id on save.
    /// </summary>
    private readonly Dictionary<string, RadioButton> _expiryButtons = [];
    private readonly Dictionary<string, RadioButton> _warningButtons = [];
    private readonly Dictionary<string, RadioButton> _customerRequestButtons = [];
    /// <summary>
    /// _canManage comes from the caller, or is cleared when a load fails; _busy is true only while
    /// a save request is in flight.
    /// </summary>
    private bool _canManage, _busy;

    public AlarmSoundSettingsCard()
    {
        InitializeComponent();
        foreach (var option in AlarmSounds.All)
        {
            _expiryButtons[option.Id] = AddChoice(ExpiryChoices, "alarmExpiry", option, "Süre dolunca");
            _warningButtons[option.Id] = AddChoice(WarningChoices, "alarmWarning", option, "5 dakika kala");
            _customerRequestButtons[option.Id] = AddChoice(CustomerRequestChoices, "alarmCustomerRequest", option, "Müşteri isteği");
        }
        // Start from the defaults with editing off, so nothing can be changed or saved until
        // LoadAsync supplies the permission.
        Render(AlarmSoundPolicy.Defaults, canManage: false);
        StatusLine.Text = "Bildirim sesi okunuyor…";
    }

    /// <summary>The app's HTTP client used for loading and saving.</summary>
    public HttpClient? Http { get; set; }

    /// <summary>Raised after a successful save.</summary>
    public event System.Action<AlarmSoundSettingsView>? Saved;

    public async Task<AlarmSoundSettingsView?> LoadAsync(bool canManage)
    {
        _canManage = canManage;
        ApplyEnabled();
        // Without a client the controls keep the enabled state set from canManage, but the
        // defaults stay shown.
        if (Http is null) return null;
        try
        {
            var settings = await Http.GetFromJsonAsync<AlarmSoundSettingsView>("/api/local/alarm-sound", Json)
                ?? AlarmSoundPolicy.Defaults;
            Render(settings, canManage);
            return settings;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            StatusLine.Text = "Bildirim sesi okunamadı";
            // After a failed read editing is switched off, so defaults can't be saved over
            // settings that were never seen.
            _canManage = false;
            ApplyEnabled();
            ShowResult("Kasa servisine ulaşılamadı. Birkaç saniye sonra tekrar deneyin.", "StExpired");
            return null;
        }
    }

    public void Render(AlarmSoundSettingsView settings, bool canManage)
    {
        _canManage = canManage;
        StatusLine.Text = AlarmSoundPolicy.Describe(settings);
        Select(_expiryButtons, settings.ExpirySound);
        Select(_warningButtons, settings.WarningSound);
        Select(_customerRequestButtons, settings.CustomerRequestSound);
        VolumeSlider.Value = settings.Volume;
        VolumeText.Text = $"%{settings.Volume}";
        RepeatToggle.IsChecked = settings.Repeat;
        ApplyEnabled();
    }

    private RadioButton AddChoice(System.Windows.Controls.Panel host, string group, AlarmSoundOption option, string context)
    {
        var radio = new RadioButton
        {
            GroupName = group,
            Content = option.Label,
            Tag = option.Id,
            MinHeight = 44,
            MinWidth = 88,
            Style = (Style)FindResource("ModernPillRadio")
        };
        System.Windows.Automation.AutomationProperties.SetName(radio, $"{context}: {option.Label}");
        host.Children.Add(radio);
        return radio;
    }

    private static void Select(Dictionary<string, RadioButton> buttons, string soundId)
    {
        // An id with no radio in the map leaves the group's previous check unchanged.
        if (buttons.TryGetValue(soundId, out var radio)) radio.IsChecked = true;
    }

    /// <summary>
    /// When no radio is checked, FirstOrDefault yields a default pair whose Key is null, so the
    /// fallback id is returned.
    /// </summary>
    private static string Selected(Dictionary<string, RadioButton> buttons, string fallback) =>
        buttons.FirstOrDefault(pair => pair.Value.IsChecked == true).Key ?? fallback;

    /// <summary>
    /// Math.Round rounds half to even by default, so a slider value of 42.5 becomes 42 and 43.5
    /// becomes 44.
    /// </summary>
    private int Volume => (int)System.Math.Round(VolumeSlider.Value);

    private AlarmSoundUpdateRequest BuildRequest() => new(
        Selected(_expiryButtons, AlarmSoundPolicy.Defaults.ExpirySound),
        Selected(_warningButtons, AlarmSoundPolicy.Defaults.WarningSound),
        Volume,
        RepeatToggle.IsChecked == true,
        Selected(_customerRequestButtons, AlarmSoundPolicy.Defaults.CustomerRequestSound));

    // Preview uses the picked sound at the operator's CURRENT volume slider value.
    private void OnPreviewExpiry(object sender, RoutedEventArgs e) =>
        Preview(Selected(_expiryButtons, AlarmSoundPolicy.Defaults.ExpirySound));

    private void OnPreviewWarning(object sender, RoutedEventArgs e) =>
        Preview(Selected(_warningButtons, AlarmSoundPolicy.Defaults.WarningSound));

    private void OnPreviewCustomerRequest(object sender, RoutedEventArgs e) =>
        Preview(Selected(_customerRequestButtons, AlarmSoundPolicy.Defaults.CustomerRequestSound));

    private void Preview(string soundId)
    {
        // The silent option shows a message instead of making a play call.
        if (soundId == "silent")
        {
            ShowResult("\"Sessiz\" seçili: bu durumda ses çalmaz.", "Ink2");
            return;
        }
        AlarmSoundPlayer.Play(soundId, Volume);
    }

    private void OnVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // VolumeText may still be null if the slider raises this while the XAML is being loaded.
        if (VolumeText is not null) VolumeText.Text = $"%{Volume}";
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        // _busy drops repeated clicks while a save is pending, and ApplyEnabled then disables the
        // save button.
        if (Http is null || _busy) return;
        _busy = true;
        ApplyEnabled();
        try
        {
            using var resp = await Http.PutAsJsonAsync("/api/local/alarm-sound", BuildRequest(), Json);
            // A 403 gets its own permission message rather than the server's error text.
            if (resp.StatusCode == HttpStatusCode.Forbidden)
            {
                ShowResult("Bildirim sesini değiştirmek için ayar yetkisi gerekir.", "StWarn");
                return;
            }
            if (!resp.IsSuccessStatusCode)
            {
                var error = await ErrorTextAsync(resp);
                ShowResult(error ?? "Bildirim sesi kaydedilemedi.", "StExpired");
                return;
            }
            var saved = await resp.Content.ReadFromJsonAsync<AlarmSoundSettingsView>(Json);
            // A null reply body ends here without a message; the finally block still re-enables
            // the form.
            if (saved is null) return;
            // Rendering the server's copy shows what was actually stored, not just what was sent.
            Render(saved, _canManage);
            ShowResult("Kaydedildi. Bir sonraki bildirim bu sesle çalacak.", "StBusy");
            Saved?.Invoke(saved);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            ShowResult("Kasa servisine ulaşılamadı. Birkaç saniye sonra tekrar deneyin.", "StExpired");
        }
        finally
        {
            _busy = false;
            ApplyEnabled();
        }
    }

    private void ApplyEnabled()
    {
        // Only the save button depends on _busy; the pickers, slider and toggle stay usable during
        // a save and follow _canManage alone.
        var editable = _canManage && !_busy;
        SaveBtn.IsEnabled = editable;
        foreach (var radio in _expiryButtons.Values.Concat(_warningButtons.Values).Concat(_customerRequestButtons.Values))
            radio.IsEnabled = _canManage;
        VolumeSlider.IsEnabled = _canManage;
        RepeatToggle.IsEnabled = _canManage;
        PermissionHint.Visibility = _canManage ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowResult(string text, string brushKey)
    {
        ResultLine.Text = text;
        // A resource reference rather than a fixed brush, so the colour follows a theme change.
        ResultLine.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        ResultLine.Visibility = Visibility.Visible;
    }

    private static async Task<string?> ErrorTextAsync(HttpResponseMessage resp)
    {
        try
        {
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            // Only a string-valued error property is used; a non-JSON body throws JsonException
            // and yields null, so the caller falls back to its generic message.
            return doc.RootElement.TryGetProperty("error", out var message) && message.ValueKind == JsonValueKind.String
                ? message.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
