/*
 * Shows a table's time-limit dialog around the editor and turns the user's choice into a
 * TimeLimitSubmission. Each editor change refreshes the confirm button. On confirm, the submission
 * is either returned straight to the caller or sent through the submit callback. A failed send
 * shows an error and may open the reason and PIN fields for another try. The _submitting flag
 * blocks a second send while one is still pending.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI
{
    /// <summary>
    /// Süre sınırı dialog sonucu. <see cref="PrepaidDelta"/> alınan avans tutarıdır; avans alınmadıysa 0'dır.
    /// </summary>
    public sealed record TimeLimitSubmission(TimeLimitMode Mode,
        int? TotalMinutes, decimal? TotalAmount, decimal PrepaidDelta,
        string? PrepaidMethod, string Reason, string ManagerPin, string IdempotencyKey);

    /// <summary>Gönderim sonucu: hata mesajı ve onay-PIN isteği taşır.</summary>
    public sealed record TimeLimitSubmitResult(bool Ok, string? Error = null, bool ManagerPinRequired = false);

    /// <summary>
    /// Süre sınırı dialog'u. Düzenleyiciyi barındırır ve seçimi gönderir. Yönetici onayı istenirse
    /// gerekçe ve PIN bölümünü açar.
    /// </summary>
    public partial class TimeLimitDialog : FluentWindow
    {
        private readonly Func<TimeLimitSubmission, Task<TimeLimitSubmitResult>>? _submit;
        /// <summary>
        /// One key per dialog instance, so every retry from the same dialog sends the same
        /// idempotency key.
        /// </summary>
        private readonly string _submissionKey = Guid.NewGuid().ToString("N");
        private bool _submitting;

        public TimeLimitDialog(string tableName, TimeLimitQuoteProvider quote,
            Func<TimeLimitSubmission, Task<TimeLimitSubmitResult>>? submit)
        {
            InitializeComponent();
            HeadSub.Text = $"{tableName} · Süre Sınırı";
            _submit = submit;
            Editor.QuoteProvider = quote;
            Editor.StateChanged += (_, _) => RefreshConfirm();
            // The first quote is fetched only once the window has loaded, with the defaults from
            // PrepareAsync.
            Loaded += async (_, _) => await PrepareAsync();
        }

        /// <summary>Düzenleyicide yönetici PIN'i alanının gösterilip gösterilmeyeceği.</summary>
        public bool ApproverPinNeeded { get => Editor.ApproverPinNeeded; set => Editor.ApproverPinNeeded = value; }

        /// <summary>Dialog kabul ile kapandığında uygulanacak seçim.</summary>
        public TimeLimitSubmission? Submitted { get; private set; }

        /// <summary>Gönderim/onay akışı sürüyor mu.</summary>
        public bool IsSubmitting => _submitting;

        /// <summary>Düzenleyiciyi varsayılan değerlerle (60 dakika, avans yok) hazırlar.</summary>
        public Task PrepareAsync() => Editor.PrepareAsync(false, TimeLimitMode.AddMinutes, 60, null);

        private void RefreshConfirm()
        {
            ConfirmButton.Content = TimeLimitRules.ConfirmText(
                Editor.Mode, Editor.TotalMinutes, Editor.State?.CurrentTotalMinutes, Editor.TotalAmount);
            ConfirmButton.IsEnabled = !_submitting && Editor.IsValid;
            // Caution styling warns that the choice cuts into prepaid time and needs manager
            // approval.
            ConfirmButton.Appearance = Editor.ApprovalRequired
                ? ControlAppearance.Caution : ControlAppearance.Primary;
        }

        private async void OnConfirm(object sender, RoutedEventArgs e)
        {
            // This stops a second click while a send is still awaited.
            if (_submitting || !Editor.IsValid) return;
            // Minutes are sent only in AddMinutes mode, otherwise null. PrepaidDelta is 0 unless
            // the prepaid box is ticked.
            var submission = new TimeLimitSubmission(
                Editor.Mode,
                Editor.Mode != TimeLimitMode.AddMinutes ? null : Editor.TotalMinutes,
                Editor.TotalAmount,
                Editor.PrepaidTaken ? Editor.PrepaidAmount : 0m,
                Editor.PrepaidMethod,
                Editor.Reason,
                Editor.ManagerPin,
                _submissionKey);
            // With no callback, the dialog just closes with the choice for the caller to apply.
            if (_submit is null)
            {
                Submitted = submission;
                DialogResult = true;
                return;
            }

            _submitting = true;
            ConfirmButton.IsEnabled = false;
            SubmitError.Visibility = Visibility.Collapsed;
            TimeLimitSubmitResult result;
            // A thrown exception becomes a failed result, so the dialog stays open and shows the
            // message.
            try { result = await _submit(submission); }
            catch (Exception ex) { result = new TimeLimitSubmitResult(false, "Kasaya ulaşılamadı: " + ex.Message); }

            if (result.Ok)
            {
                Submitted = submission;
                DialogResult = true;
                return;
            }
            // Setting ApproverPinNeeded makes IsValid require a reason and a PIN before the user
            // can confirm again.
            if (result.ManagerPinRequired)
            {
                Editor.ApproverPinNeeded = true;
                Editor.ShowApproval(result.Error ?? "Yönetici onayı ve gerekçe gerekli.");
            }
            // The flag is cleared before RefreshConfirm so the button can enable again if the
            // editor is valid.
            _submitting = false;
            SubmitError.Text = result.Error ?? "Süre sınırı değiştirilemedi.";
            SubmitError.Visibility = Visibility.Visible;
            RefreshConfirm();
        }

        private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
