/*
 * Shows one timeline event: fixed meta rows (time, action, optional amount and user, authorization
 * path), then rows read from the JSON payload, plus the formatted raw JSON. The constructor fills
 * everything once, and the raw text it stores is what the copy handler puts on the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalteTor.Edge.Shared;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI
{
    public partial class TimelineInspectDialog : FluentWindow
    {
        private readonly string _raw;

        public TimelineInspectDialog(
            string actionLabel, string description, DateTimeOffset at,
            decimal? amount, string? userName, string? via, string? payloadJson)
        {
            InitializeComponent();
            HeadTitle.Text = actionLabel;
            HeadSub.Text = description;
            _raw = EventPayloadReader.Pretty(payloadJson);

            // Başa meta satırları — her olayda her zaman anlamlı kalsın
            var rows = new List<EventPayloadRow>
            {
                new("Saat", at.ToLocalTime().ToString("dd.MM.yyyy HH:mm")),
                new("İşlem", actionLabel),
            };
            if (amount.HasValue) rows.Add(new EventPayloadRow("Tutar", $"₺{amount.Value:N2}"));
            if (!string.IsNullOrWhiteSpace(userName)) rows.Add(new EventPayloadRow("İşlemi yapan", userName!));
            // Only the exact string "password" selects the PIN wording; null or any other value
            // shows the user's own permission.
            rows.Add(new EventPayloadRow("Yetki yolu",
                via == "password" ? "Yönetici PIN'i ile onaylandı" : "Kullanıcının kendi yetkisi"));

            // Payload kalemleri — aynı başlıkla tekrarı (ör. tutar zaten var) ele
            var described = EventPayloadReader.Describe(payloadJson);
            // The set starts with the meta labels, and Add returns false for a label already
            // present, so a payload row titled "Tutar" is dropped when the amount row exists. A
            // later payload row that repeats an earlier payload label is also dropped.
            var seen = new HashSet<string>(rows.Select(r => r.Label), StringComparer.Ordinal);
            foreach (var row in described.Where(row => seen.Add(row.Label))) rows.Add(row);

            Rows.ItemsSource = rows;
            RawJson.Text = _raw;
            // An empty raw text shows the no-payload note, hides the technical section and
            // disables copying.
            NoPayloadNote.Visibility = _raw.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            TechnicalExpander.Visibility = _raw.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            CopyBtn.IsEnabled = _raw.Length > 0;
        }

        private void OnCopy(object sender, RoutedEventArgs e)
        {
            try
            {
                // The clipboard call can throw, so a failure is logged and shown on the button.
                Clipboard.SetText(_raw);
                CopyBtn.Content = "Kopyalandı ✓";
            }
            catch (Exception ex)
            {
                UiLog.Error("InspectCopy", ex);
                CopyBtn.Content = "Kopyalanamadı";
            }
        }

        private void OnClose(object sender, RoutedEventArgs e) => Close();
    }
}
