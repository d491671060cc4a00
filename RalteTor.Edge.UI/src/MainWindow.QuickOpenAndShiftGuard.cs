/*
 * Opens a table session from the quick-open panel, reads the running and staged update versions
 * from the local server, and shows a one-time notice when shifts are required. QuickOpenAsync
 * collects the tariff, duration and prepayment from the panel's controls and sends them through
 * OpenSessionWithOverrideAsync. It then reloads the tables and reselects the one it opened.
 * ReadUpdateVersionsAsync and GuardShiftRequiredAsync query local API endpoints over the shared
 * Http client and quietly give up on any failure. SessionChangeVm wraps a session change line for
 * binding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Win32;
using UiButton = Wpf.Ui.Controls.Button;
using UiSymbolIcon = Wpf.Ui.Controls.SymbolIcon;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Values are numbered explicitly, so Ask is the value an unset field of this type holds.
    /// </summary>
    private enum WindowCloseIntent
    {
        Ask = 0,
        Logout = 1,
        Exit = 2,
        InstallHandoff = 3,
        SessionEnd = 4,
    }

    private async Task QuickOpenAsync(TableItem it)
    {
        // A table occupied locally or remotely is left as is, with no message.
        if (it.Occupied || it.RemoteOccupied)
            return;
        var id = it.Id;
        // The panel's selected tariff wins over the table's default. A missing default becomes 0,
        // which is rejected just below.
        long tariffId = QoTariff.SelectedItem is TariffOption option ? option.Id : it.DefaultTariffId.GetValueOrDefault();
        if (tariffId == 0)
        {
            StatusError("Önce tarife seçin.");
            return;
        }

        // The first checked preset gives the planned length. If none is checked, the session has
        // no planned end.
        int? planned = QoD30.IsChecked == true ? 30
            : QoD60.IsChecked == true ? 60
            : QoD90.IsChecked == true ? 90
            : QoD120.IsChecked == true ? 120
            : QoD180.IsChecked == true ? 180
            : null;
        // Typed minutes override the preset, but only outside amount mode. Text that ParseMinutes
        // does not turn into an int stops the open with an error.
        if (QoModeAmount.IsChecked != true && !string.IsNullOrWhiteSpace(QoMinutesBox.Text))
        {
            if (TimeLimitRules.ParseMinutes(QoMinutesBox.Text) is not int typedMinutes)
            {
                StatusError("Süre 1 ile 1440 dakika arasında olmalı.");
                return;
            }
            planned = typedMinutes;
        }

        // The prepaid presets give 50, 100 or 200, or 0 when none is checked.
        decimal prepaid = QoP50.IsChecked == true ? 50m
            : QoP100.IsChecked == true ? 100m
            : QoP200.IsChecked == true ? 200m
            : 0m;
        decimal? timeBudget = null;
        // In amount mode the chosen sum replaces both duration and prepayment. For example, an
        // amount of 100 sends timeBudget 100, prepaid 100 and planned null, so the server works
        // out the minutes.
        if (QoModeAmount.IsChecked == true)
        {
            if (_quickOpenAmount is not decimal amount)
            {
                StatusError("Önce bir tutar seçin.");
                return;
            }
            if (_quickOpenBelowMinimum)
            {
                // The preview text already explains the minimum, so it is reused as the error.
                StatusError(QoAmountPreview.Text);
                return;
            }
            timeBudget = amount;
            planned = null;
            prepaid = amount;
        }

        try
        {
            // The second payload adds a force flag and is built only if the helper needs to retry
            // with an override.
            var resp = await OpenSessionWithOverrideAsync(
                new { tableId = it.Id, tariffId, plannedMinutes = planned, prepaidAmount = prepaid, prepaidMethod = "cash", timeBudgetAmount = timeBudget },
                it,
                force => new { tableId = id, tariffId, plannedMinutes = planned, prepaidAmount = prepaid, prepaidMethod = "cash", timeBudgetAmount = timeBudget, force },
                false);
            // A null response ends the method without any message of its own.
            if (resp is null)
                return;
            if (!resp.IsSuccessStatusCode)
            {
                StatusError("Masa açılamadı: " + await ServerErrorAsync(resp, "uygun değil"));
                return;
            }

            ClearQuickOpenEntries();
            // In amount mode the minutes come from the response body. If it cannot be read,
            // planned stays null and the feed reports an unlimited session.
            if (timeBudget.HasValue)
            {
                var closed = await SafeReadAsync<ClosedSessionView>(resp);
                planned = closed?.PlannedMinutes;
            }

            Status(timeBudget is decimal budget
                ? $"{it.Name}: {TimeLimitRules.Money(budget)} karşılığı {planned} dk açıldı (peşin {TimeLimitRules.Money(budget)})."
                : prepaid > 0m
                    ? $"{it.Name}: masa açıldı (peşin ₺{prepaid:N2})."
                    : it.Name + ": masa açıldı.");
            Feed(planned is int minutes
                    ? $"{it.Name}: Oturum başlatıldı ({minutes} dk)"
                    : it.Name + ": Süresiz oturum başlatıldı",
                "open", "session.started");

            // Reloading replaces the table items, so the opened table is looked up again by id.
            await LoadTablesAsync();
            var refreshed = _tables.FirstOrDefault(t => t.Id == id);
            if (refreshed != null)
                await SelectAsync(refreshed);
        }
        catch (Exception ex)
        {
            // Any exception here marks the connection as down.
            SetConn(false);
            StatusError("Masa açılamadı: " + ex.Message);
        }
    }

    private static async Task<(string? Running, string? Staged)> ReadUpdateVersionsAsync()
    {
        try
        {
            var status = await Http.GetFromJsonAsync<JsonElement>("/api/local/update/status");
            // Any response that is not a JSON object gives no versions at all.
            if (status.ValueKind != JsonValueKind.Object)
                return (null, null);
            var running = FullRunningVersion(status);
            // A staged version is reported only when "staged" is an object with a targetVersion.
            var staged = status.TryGetProperty("staged", out var stagedEl)
                         && stagedEl.ValueKind == JsonValueKind.Object
                         && stagedEl.TryGetProperty("targetVersion", out var target)
                ? target.GetString()
                : null;
            return (running, staged);
        }
        catch
        {
            return (null, null);
        }
    }

    private async Task GuardShiftRequiredAsync(bool afterLogin = false)
    {
        // Stops if the notice was already shown in this run or marked as seen in the saved
        // preferences.
        if (_shiftRequiredNoticeShown || UiPreferences.ShiftRequiredNoticeSeen)
            return;
        if (!IsLoaded || !IsVisible || TourOverlay?.Visibility == Visibility.Visible || IsAnyDialogOpen() || _updateHandoffBusy)
            return;
        ShiftPolicyView? policy;
        // On a failed fetch the method returns without setting the flag, so a later call tries
        // again. A null policy falls through and still shows the notice.
        try { policy = await Http.GetFromJsonAsync<ShiftPolicyView>("/api/local/shift-policy", Json); } catch { return; }
        if (policy is not null && !policy.Required)
        {
            _shiftRequiredNoticeShown = true;
            return;
        }
        // These checks are repeated because the window state may have changed while the request
        // was pending.
        if (_shiftRequiredNoticeShown || UiPreferences.ShiftRequiredNoticeSeen || !IsLoaded || !IsVisible || TourOverlay?.Visibility == Visibility.Visible || IsAnyDialogOpen())
            return;
        // The flag is set before the modal dialog opens, so calls made while it is open return
        // early.
        _shiftRequiredNoticeShown = true;
        var dlg = new ShiftRequiredNoticeDialog { Owner = this };
        dlg.ShowDialog();
        if (dlg.GoToSettingsRequested) OpenShiftManagement();
    }
}

public sealed class SessionChangeVm
{
    public SessionChangeVm(SessionChangeLine line)
    {
        TimeText = line.TimeText;
        Text = line.Text;
        MetaText = line.MetaText;
    }

    public string TimeText { get; }
    public string Text { get; }
    public string MetaText { get; }
    /// <summary>
    /// A null or empty MetaText collapses the meta line.
    /// </summary>
    public Visibility MetaVisibility => string.IsNullOrEmpty(MetaText) ? Visibility.Collapsed : Visibility.Visible;
}
