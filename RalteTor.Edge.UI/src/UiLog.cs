/*
 * Writes plain-text log files for the UI. Info and Error each append one timestamped line to a
 * date-based file, while WriteErrorSnapshot overwrites a separate error file with the latest
 * exception. The Gate lock serialises file writes within the process, and every failure is
 * swallowed so logging never throws to callers.
 */
using System.IO;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>Hafif dosya günlüğü.</summary>
internal static class UiLog
{
    static readonly object Gate = new();
    public static string LogDirectory => UiLogPaths.ResolveLogDirectory();

    /// <summary>
    /// A null exception yields a null detail, so the line ends right after the colon.
    /// </summary>
    public static void Error(string context, Exception ex) => Write("ERR", context, ex?.ToString());

    public static void Info(string context, string message) => Write("INF", context, message);

    public static void WriteErrorSnapshot(Exception ex)
    {
        try
        {
            var dir  = UiLogPaths.ResolveLogDirectory();
            Directory.CreateDirectory(dir);
            var path = UiLogPaths.ResolveErrorLogFilePath();
            // WriteAllText replaces the earlier contents, so this file only ever holds the most
            // recent exception.
            lock (Gate)
                File.WriteAllText(path, $"{DateTimeOffset.Now:o}\n{ex}");
        }
        catch { /* günlük best-effort */ }
    }

    static void Write(string level, string context, string? detail)
    {
        try
        {
            var dir  = UiLogPaths.ResolveLogDirectory();
            Directory.CreateDirectory(dir);
            // The daily file path is resolved on each call from the current local time.
            var path = UiLogPaths.ResolveDailyLogFilePath(DateTime.Now);
            var line = $"{DateTimeOffset.Now:O} [{level}] {context}: {detail}";
            lock (Gate)
                File.AppendAllText(path, line + Environment.NewLine);
        }
        catch { /* günlük best-effort */ }
    }
}
