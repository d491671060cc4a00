using System.Windows;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI
{
    /// <summary>
    /// Onay KODUNU belirleten diyalog. İkili doğrulama İSTEMCİDE: kod iki kez
    /// ve aynı değerde girilmeli.
    ///
    /// Şifre ekranda GİZLİDİR. Sunucu reddi (hatalı şifre / hatalı kod)
    /// ilgili alanı silip açıklamayla gösterilir.
    ///
    /// Kimlik/şifre/kod `_submit` geri çağrısıyla gönderilir; geri çağrı
    /// verilmemişse doğrulanan giriş doğrudan kabul edilir.
    /// </summary>
    public partial class ApprovalCodeDialog : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Arguments in order: approver id, account password, current code or null, new code,
        /// repeated new code. Null when the dialog was built without a submit callback.
        /// </summary>
        private readonly Func<long, string, string?, string, string, Task<ApprovalCodeAttempt>> _submit;
        private bool _busy;

        public ApprovalCodeDialog(
            IReadOnlyList<ApproverOption> people,
            ApproverOption? preselected = null,
            Func<long, string, string?, string, string, Task<ApprovalCodeAttempt>>? submit = null)
        {
            InitializeComponent();
            // The null-forgiving assignment keeps a missing callback as null; OnConfirm checks for
            // null and then accepts validated input without a server call.
            _submit = submit!;
            PersonCombo.ItemsSource = people;
            // Önceden seçilen kişi listede varsa önceliklenir.
            var pre = preselected is null ? null : people.FirstOrDefault(p => p.Id == preselected.Id);
            // A preselected person counts only if the list holds one with the same Id; otherwise a
            // list of exactly one entry is picked automatically.
            if (pre is not null)
            {
                PersonCombo.SelectedItem = pre;
            }
            else if (people.Count == 1)
            {
                PersonCombo.SelectedIndex = 0;
            }

            // Kişi seçilmemişse seçiciye, seçilmişse şifre alanına odaklanır.
            Loaded += (_, _) =>
            {
                if (PersonCombo.SelectedItem is null)
                {
                    PersonCombo.Focus();
                }
                else
                {
                    PasswordInput.Focus();
                }
            };
            // İstek sürerken kapanmayı engelle: cevabı yokken Escape/kapat,
            // bir isteğin sonucunu sahipsiz bırakırdı. Sonuç verildiyse
            // (DialogResult atandıysa) kapanış serbest.
            Closing += (_, args) => args.Cancel = _busy && DialogResult is null;
        }

        public ApproverOption? Person => PersonCombo.SelectedItem as ApproverOption;

        // async void: Click olay işleyicisi.
        private async void OnConfirm(object sender, RoutedEventArgs e)
        {
            var approver = Person;
            if (approver is null)
            {
                Err.Text = "Kodu belirlenecek kişiyi seçin.";
                return;
            }

            // The password is not trimmed, so surrounding spaces are sent as typed; only the code
            // fields are trimmed.
            var password = PasswordInput.Password ?? "";
            var currentCode = CurrentCodeInput.Password?.Trim() ?? "";
            var code = CodeInput.Password?.Trim() ?? "";
            var repeat = CodeRepeatInput.Password?.Trim() ?? "";

            if (password.Length == 0)
            {
                Err.Text = "Hesap şifresini girin.";
                PasswordInput.Focus();
                return;
            }
            // Mevcut kod isteğe bağlıdır: boş bırakılırsa gönderilmez (null),
            // girilirse biçimi denetlenir.
            if (currentCode.Length > 0 && !RemoteApprovalDialog.IsWellFormedCode(currentCode))
            {
                Err.Text = "Mevcut onay kodu 6–8 rakam olmalı.";
                CurrentCodeInput.Focus();
                return;
            }
            if (!RemoteApprovalDialog.IsWellFormedCode(code))
            {
                Err.Text = "Onay kodu 6–8 rakam olmalı.";
                CodeInput.Focus();
                return;
            }
            // Ordinal comparison of the trimmed values, so "123456" and " 123456 " match. On a
            // mismatch only the repeat field is cleared.
            if (!string.Equals(code, repeat, StringComparison.Ordinal))
            {
                Err.Text = "İki kod birbirini tutmuyor.";
                CodeRepeatInput.Password = string.Empty;
                CodeRepeatInput.Focus();
                return;
            }

            if (_submit is null)
            {
                DialogResult = true;
                return;
            }

            // The rejected field is focused only after the finally block has re-enabled the
            // controls, because a disabled box cannot take focus.
            Wpf.Ui.Controls.PasswordBox? toClear = null;
            SetBusy(true);
            Err.Text = "Bulut doğruluyor…";
            try
            {
                // The repeat is still sent after the local match check, so the server can reject
                // it under its own field name.
                var attempt = await _submit(approver.Id, password, currentCode.Length > 0 ? currentCode : null, code, repeat);
                if (attempt.Ok)
                {
                    // Setting DialogResult closes the window. The Closing handler allows this
                    // while busy because DialogResult is no longer null.
                    DialogResult = true;
                }
                else
                {
                    // A failure with no message falls back to a generic text. An unknown or
                    // missing Field clears and focuses the password box.
                    Err.Text = attempt.Error ?? "Onay kodu belirlenemedi.";
                    toClear = ClearFieldOf(attempt.Field);
                }
            }
            finally
            {
                // Pencere istek bitmeden kapandıysa kontroller artık
                // yeniden açılmaz.
                if (IsLoaded)
                {
                    SetBusy(false);
                }
            }
            toClear?.Focus();
        }

        // Reddedilen alanı silip döndürür; bilinmeyen ya da boş alan şifre
        // alanına düşer. Kod alanı silinince tekrarı da silinir.
        private Wpf.Ui.Controls.PasswordBox ClearFieldOf(string? field)
        {
            var target = field switch
            {
                "currentApprovalCode" => CurrentCodeInput,
                "approvalCode" => CodeInput,
                "approvalCodeConfirmation" => CodeRepeatInput,
                _ => PasswordInput
            };
            target.Password = string.Empty;
            // Clearing the new code also clears its repeat, so a stale confirmation never survives
            // a rejected code.
            if (ReferenceEquals(target, CodeInput))
            {
                CodeRepeatInput.Password = string.Empty;
            }

            return target;
        }

        private void SetBusy(bool busy)
        {
            // _busy drives the Closing handler; the Cancel button is disabled as well, so no exit
            // path is open during a request.
            _busy = busy;
            ConfirmBtn.IsEnabled = !busy;
            CancelBtn.IsEnabled = !busy;
            PersonCombo.IsEnabled = !busy;
            PasswordInput.IsEnabled = !busy;
            CurrentCodeInput.IsEnabled = !busy;
            CodeInput.IsEnabled = !busy;
            CodeRepeatInput.IsEnabled = !busy;
        }

        private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
    }

    /// <summary>
    /// Onay kodunu belirleme isteğinin sonucu: hata metni ve reddedilen alan
    /// istisna değil değer olarak taşınır.
    /// </summary>
    public sealed record ApprovalCodeAttempt(bool Ok, string? Error = null, string? Field = null);
}
