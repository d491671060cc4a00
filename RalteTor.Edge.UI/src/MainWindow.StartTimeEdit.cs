/*
 * Lets the user correct the start time of the selected table's live session. It finds the table's
 * session id, pre-fills a dialog with the current local start time, and turns the chosen clock
 * time into a typed start. StartTimeCorrectionFlow.RunAsync then runs confirmation, manager PIN
 * and submission through callbacks, and its outcome decides which messages and refresh follow.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;

using Microsoft.Win32;

using RalteTor.Edge.Shared;

using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

public partial class MainWindow
{
    // ── Session Start Time Correction ────────────────────
    // Edits the start time of the selected table's live session.
    private async void EditSessionStartTimeAsync()
    {
        if (_selectedTableId is not { } id)
        {
            return;
        }

        var table = _tables.FirstOrDefault(t => t.Id == id);
        // A table without a SessionId has no live session to correct, so the edit ends silently.
        if (table?.SessionId is not { } sid)
        {
            return;
        }

        // Pre-fill from the loaded live session.
        var currentStarted = _selLive?.DisplayStartedAt is { } c
            ? c.ToLocalTime().ToString("HH:mm", Tr)
            : null;

        var dialog = new SessionEditDialog(SessionEditMode.StartTime, table.Name, currentTime: currentStarted)
        {
            Owner = this
        };
        // Cancelling, or closing with no time chosen, ends the edit without any write.
        if (dialog.ShowDialog() != true || dialog.SelectedTime is not { } chosen)
        {
            return;
        }

        // Resolve a clock time to a typed start time
        // (bounded by the live session start and now when known).
        var source = _selLive is not null && _selLive.Id == sid
            ? (DateTimeOffset?)_selLive.DisplayStartedAt
            : null;
        // The loaded live start is a bound only when it belongs to this same session, so a stale
        // session shown for another table cannot skew the resolution.
        var typed = SessionStartCorrection.ResolveTypedTime(chosen, source, DateTimeOffset.UtcNow, TimeZoneInfo.Local);
        var displayNew = SessionStartCorrection.FormatStart(typed.StartedAt, TimeZoneInfo.Local);

        try
        {
            // The confirmation box defaults to No, so pressing Enter declines; submission always
            // targets the sid captured above.
            var outcome = await StartTimeCorrectionFlow.RunAsync(
                typed,
                prompt => System.Windows.MessageBox.Show(
                    prompt,
                    "Başlangıç saati",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning,
                    System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes,
                (startedAt, pin) => SubmitStartTimeAsync(sid, startedAt, pin),
                AskManagerPin);

            // Neutral: no write — silent natural skip.
            if (outcome.Status == StartTimeCorrectionStatus.Neutral)
            {
                return;
            }

            if (outcome.Status == StartTimeCorrectionStatus.Error)
            {
                StatusError($"Saat düzeltilemedi: {outcome.Error}");
                return;
            }

            Status($"{table.Name}: başlangıç saati {displayNew} olarak düzeltildi.");
            // The feed shows an old-to-new change only when a pre-fill time existed.
            Feed(
                !string.IsNullOrEmpty(currentStarted)
                    ? $"{table.Name}: Başlangıç {currentStarted} → {displayNew} düzeltildi"
                    : $"{table.Name}: Başlangıç saati düzeltildi → {displayNew}",
                "warn",
                "session.start_time");
            await RefreshSelectionAsync();
        }
        catch
        {
            // Catching everything matters in an async void method, where an escaping exception
            // would not reach any caller.
            Status("Saat düzeltilemedi.");
        }
    }
}
