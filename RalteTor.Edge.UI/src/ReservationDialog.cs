/*
 * A modal WPF dialog for creating or editing a table reservation. The constructor fills the table
 * picker, and when an existing draft is passed it switches to edit mode and loads that draft into
 * the inputs. OnConfirm checks the inputs, clamps the numeric ones and stores a ReservationDraft
 * in Result, then closes with DialogResult true. Cancel closes without setting Result, so callers
 * should read Result only after the dialog returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

public sealed record ReservationDraft(
    long TableId,
    string CustomerName,
    string? Phone,
    int PartySize,
    DateTimeOffset ReservedAt,
    int DurationMinutes,
    string? Note);

public partial class ReservationDialog : FluentWindow
{
    public ReservationDraft? Result { get; private set; }

    public ReservationDialog(IEnumerable<TableRef> tables,
                             ReservationDraft? existing = null,
                             long? preselectedTableId = null)
    {
        InitializeComponent();

        var tableList = tables.ToList();
        TableCombo.ItemsSource = tableList;

        // A preselected table is used when its id is in the list. An unknown id, or no
        // preselection, falls back to the first table. An empty list leaves nothing selected.
        if (preselectedTableId is { } targetId)
        {
            var found = tableList.FirstOrDefault(t => t.Id == targetId);
            if (found is not null) TableCombo.SelectedItem = found;
            else if (TableCombo.Items.Count > 0) TableCombo.SelectedIndex = 0;
        }
        else if (TableCombo.Items.Count > 0)
        {
            TableCombo.SelectedIndex = 0;
        }

        Date.SelectedDate = DateTime.Today;

        if (existing is not null)
        {
            DialogTitle.Text  = "Rezervasyonu Düzenle";
            SaveButton.Content = "Güncelle";

            // Edit mode overrides the preselection. If the draft's table is not in the list, the
            // selection is cleared and OnConfirm then rejects the form until a table is chosen.
            TableCombo.SelectedItem = tableList.FirstOrDefault(t => t.Id == existing.TableId);
            CustName.Text           = existing.CustomerName;
            Phone.Text              = existing.Phone ?? string.Empty;
            Party.Value             = existing.PartySize;
            // The stored instant is shown in local time and split into date, hour and minute, so
            // seconds are dropped.
            Date.SelectedDate       = existing.ReservedAt.LocalDateTime.Date;
            Hour.Value              = existing.ReservedAt.LocalDateTime.Hour;
            Minute.Value            = existing.ReservedAt.LocalDateTime.Minute;
            Duration.Value          = existing.DurationMinutes;
            Notes.Text              = existing.Note ?? string.Empty;
        }
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        Err.Text = "";

        if (string.IsNullOrWhiteSpace(CustName.Text))
        {
            Err.Text = "Müşteri adı gerekli.";
            return;
        }
        if (TableCombo.SelectedItem is not TableRef selTab)
        {
            Err.Text = "Masa seçin.";
            return;
        }

        // Missing inputs fall back to today, 20:00. Out-of-range values are clamped, so an hour of
        // 25 becomes 23.
        var baseDate = Date.SelectedDate?.Date ?? DateTime.Today;
        var h        = Math.Clamp(Hour.Value   ?? 20, 0, 23);
        var m        = Math.Clamp(Minute.Value ?? 0,  0, 59);
        var dt       = baseDate.AddHours(h).AddMinutes(m);

        if (dt <= DateTime.Now)
        {
            Err.Text = "Rezervasyon zamanı gelecekte olmalı.";
            return;
        }

        // Duration is kept within 30–480 minutes and party size within 1–20. For example, a
        // duration of 10 becomes 30.
        var dur    = (int)Math.Clamp(Duration.Value ?? 60,  30, 480);
        var size   = (int)Math.Clamp(Party.Value    ?? 2,   1,  20);

        // The local date and time become an offset value that uses this machine's local offset.
        Result = new ReservationDraft(
            TableId:         selTab.Id,
            CustomerName:    CustName.Text.Trim(),
            Phone:           string.IsNullOrWhiteSpace(Phone.Text) ? null : Phone.Text.Trim(),
            PartySize:       size,
            ReservedAt:      new DateTimeOffset(dt),
            DurationMinutes: dur,
            Note:            string.IsNullOrWhiteSpace(Notes.Text) ? null : Notes.Text.Trim());

        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
