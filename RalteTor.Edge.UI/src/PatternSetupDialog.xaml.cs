/*
 * Collects a PIN and a drawn pattern and sends both to a local HTTP endpoint. The pad's Completed
 * event stores the dash-separated point sequence and shows how many points it has. OnSave checks
 * that a PIN is present and that the sequence has at least four points, then posts the pair as
 * JSON. A reply with ok true closes the dialog with DialogResult true; any other reply clears the
 * pad and shows the returned error.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Threading;

namespace RalteTor.Edge.UI;

/// <summary>
/// Pattern setup dialog. Requires the current Edge PIN (re-auth) and a 4+ point pattern.
/// </summary>
public partial class PatternSetupDialog : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// One static client is shared by every instance of the dialog, with a six-second timeout.
    /// </summary>
    private static readonly HttpClient Http = new()
        { BaseAddress = new System.Uri("http://127.0.0.1:9477"), Timeout = System.TimeSpan.FromSeconds(6) };

    /// <summary>
    /// Set while a save request is awaited so repeated clicks return early; reset in finally
    /// whatever the outcome.
    /// </summary>
    private bool _busy;
    private string _pattern = "";

    public PatternSetupDialog()
    {
        InitializeComponent();
        Pad.Completed += seq =>
        {
            _pattern = seq;
            // Counts non-empty dash-separated entries: "3-5-7" gives 3 and "1--2" gives 2.
            int n = string.IsNullOrEmpty(seq) ? 0 : seq.Split('-', System.StringSplitOptions.RemoveEmptyEntries).Length;
            Status.Text = n == 0 ? "Desen çizilmedi" : $"Desen: {n} nokta";
        };
        Loaded += (_, _) => PinBox.Focus();
    }

    private void OnClear(object sender, RoutedEventArgs e)
    {
        _pattern = "";
        Pad.Reset();
        Status.Text = "Desen çizilmedi";
        Err.Text = "";
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        Err.Text = "";
        if (string.IsNullOrWhiteSpace(PinBox.Password)) { Err.Text = "PIN girin."; return; }
        int n = string.IsNullOrEmpty(_pattern) ? 0 : _pattern.Split('-', System.StringSplitOptions.RemoveEmptyEntries).Length;
        // Uses the same count as the Completed handler, so "1-2-3" is rejected and "1-2-3-4"
        // passes.
        if (n < 4) { Err.Text = "Desen en az 4 nokta içermeli."; return; }
        _busy = true;
        try
        {
            // Network failures, timeouts, a non-JSON reply, or an ok value that is not a boolean
            // all throw and land in the catch.
            var r = await Http.PostAsJsonAsync("/api/local/auth/pattern/set", new { pin = PinBox.Password, pattern = _pattern });
            var body = await r.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
            if (body.TryGetProperty("ok", out var okEl) && okEl.GetBoolean())
            {
                DialogResult = true;
                Close();
            }
            else
            {
                var error = (body.TryGetProperty("error", out var errEl) ? errEl.GetString() : null) ?? "Desen kaydedilemedi.";
                // OnClear empties Err, so the error text has to be assigned after it.
                OnClear(sender, e);
                Err.Text = error;
            }
        }
        catch { Err.Text = "Core sunucusuna ulaşılamadı."; }
        finally { _busy = false; }
    }
}
