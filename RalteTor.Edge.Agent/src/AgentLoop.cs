/*
 * Runs the kiosk agent on the WPF dispatcher. A timer fires every two seconds, and each tick pairs
 * if no credentials are saved, sends a heartbeat reporting locked or active, then polls for
 * commands and applies them to the window. The _locked flag is the state carried between ticks:
 * only unlock and lock commands change it, and a tick that throws leaves it unchanged. Start must
 * be called to show the locked screen and begin ticking.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows.Threading;

namespace RalteTor.Edge.Agent;

/// The kiosk child's runtime:
///   1. pair once (delivers + persists the HMAC secret),
///   2. every <see cref="Tick"/>: heartbeat, poll for commands, render its lock UI.
public sealed class AgentLoop
{
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(2);

    private readonly AgentConfig _config;
    private readonly MainWindow _window;
    private readonly HttpClient _http;
    private readonly EdgeAgentClient _client;
    private readonly DispatcherTimer _timer;
    private bool _locked = true; // fail closed: stay locked until the Edge says otherwise

    public AgentLoop(AgentConfig config, MainWindow window)
    {
        _config = config;
        _window = window;
        _http = new HttpClient { BaseAddress = new Uri(config.EdgeUrl), Timeout = TimeSpan.FromSeconds(6) };
        _client = new EdgeAgentClient(_http);
        _timer = new DispatcherTimer { Interval = Tick };
        _timer.Tick += OnTick;
    }

    public void Start()
    {
        _window.SetLocked(true, "Kasaya başvurun.", $"İstasyon {_config.StationId} • bağlanıyor…");
        _timer.Start();
    }

    private async void OnTick(object? sender, EventArgs e)
    {
        try
        {
            if (!_config.IsPaired)
            {
                var paired = await _client.PairAsync(_config.StationId);
                _config.AgentId = paired.AgentId;
                _config.HmacSecret = paired.HmacSecret;
                // Saving right after pairing lets a restart reuse the same agent id and secret
                // instead of pairing again.
                _config.Save();
            }
            // The heartbeat's bool result is ignored here: a non-success status does not reach the
            // catch, only thrown errors such as network failures or timeouts do.
            await _client.HeartbeatAsync(_config.AgentId!, _config.HmacSecret!,
                _config.StationId, _locked ? "locked" : "active");
            var commands = await _client.PollAsync(_config.AgentId!, _config.HmacSecret!);
            // Commands are applied in the order returned, so a lock following an unlock in the
            // same batch leaves the station locked.
            foreach (var cmd in commands) Apply(cmd);
        }
        catch
        {
            // Edge unreachable: stay as-is, retry next tick. Never unlock on failure.
            if (_locked) _window.SetLocked(true, "Kasaya başvurun.",
                $"İstasyon {_config.StationId} • Edge'e ulaşılamıyor");
        }
    }

    private void Apply(AgentCommandDto cmd)
    {
        // Kinds not listed fall through the switch and are ignored.
        switch (cmd.Kind)
        {
            case "unlock":
                _locked = false;
                _window.SetLocked(false, string.Empty);
                break;
            case "lock":
                _locked = true;
                _window.SetLocked(true, "Süre doldu / oturum kapandı.", $"İstasyon {_config.StationId}");
                break;
            case "message":
                // A message keeps the current lock state. When unlocked, SetLocked(false, ...)
                // only hides the window, so the text is not displayed.
                _window.SetLocked(_locked, ReadText(cmd.PayloadJson, "Mesaj"), $"İstasyon {_config.StationId}");
                break;
            case "shutdown":
            case "restart":
            case "logoff":
                // Acknowledged-but-not-applied is the safe default for this build.
                _window.SetLocked(true, $"[{cmd.Kind}] komutu alındı (bu sürümde uygulanmaz).",
                    $"İstasyon {_config.StationId}");
                break;
        }
    }

    /// <summary>
    /// Returns the root's text property, or fallback when the JSON fails to parse or text is
    /// missing or null. For example, {"text":"Hi"} gives Hi, and {} gives Mesaj in the message
    /// case.
    /// </summary>
    private static string ReadText(string payloadJson, string fallback)
    {
        try
        {
            using var doc = JsonDocument.Parse(payloadJson);
            return doc.RootElement.TryGetProperty("text", out var t) ? t.GetString() ?? fallback : fallback;
        }
        catch (JsonException) { return fallback; }
    }
}
