/*
 * Starts the agent by loading the configuration, then either runs a one-shot self-test or shows
 * the main window and starts the polling loop. The self-test pairs if needed, sends one heartbeat
 * with state idle and polls once. It writes one line per step to selftest-result.txt and then
 * shuts the application down.
 */
using System.Net.Http;
using System.Windows;

namespace RalteTor.Edge.Agent;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var config = AgentConfig.Load();

        // Hidden self-test mode for unattended validation (`selftest` argument):
        // pair → heartbeat → poll → write selftest-result.txt → exit. Not a kiosk.
        if (e.Args.Contains("selftest"))
        {
            await RunSelfTestAsync(config);
            Shutdown();
            return;
        }

        var window = new MainWindow();
        var loop = new AgentLoop(config, window);
        window.Show();
        loop.Start();
    }

    private static async Task RunSelfTestAsync(AgentConfig config)
    {
        var path = System.IO.Path.Combine(AppContext.BaseDirectory, "selftest-result.txt");
        var lines = new List<string>();
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri(config.EdgeUrl), Timeout = TimeSpan.FromSeconds(8) };
            var client = new EdgeAgentClient(http);
            if (!config.IsPaired)
            {
                var paired = await client.PairAsync(config.StationId);
                config.AgentId = paired.AgentId;
                config.HmacSecret = paired.HmacSecret;
                config.Save();
            }
            // Only the first eight characters of the agent id go into the result file.
            lines.Add("PAIR ok agentId=" + config.AgentId?[..8] + "...");
            var hb = await client.HeartbeatAsync(config.AgentId!, config.HmacSecret!, config.StationId, "idle");
            lines.Add(hb ? "HEARTBEAT ok" : "HEARTBEAT FAIL");
            var cmds = await client.PollAsync(config.AgentId!, config.HmacSecret!);
            lines.Add($"POLL ok ({cmds.Count} command(s): {string.Join(",", cmds.Select(c => c.Kind))})");
            // Pass depends only on the heartbeat result; pairing or polling errors surface as
            // exceptions and end in the catch line instead.
            lines.Add(hb ? "SELFTEST PASS" : "SELFTEST FAIL");
        }
        catch (Exception ex) { lines.Add("SELFTEST FAIL: " + ex.Message); }
        // Written after the try, so the result file is produced whether the steps succeeded or
        // threw.
        System.IO.File.WriteAllLines(path, lines);
    }
}
