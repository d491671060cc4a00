/*
 * Shows a modal window where the user picks an approver and enters a 6–8 digit approval code. It
 * then either hands that choice back to the caller or awaits an optional submit callback, whose
 * ApprovalAttempt decides whether the window closes. While that call runs, a shared _busy flag set
 * through SetBusy disables every input and makes the Closing handler refuse to close until a
 * DialogResult exists. An optional setCode callback makes an extra button visible. The notice it
 * returns reselects the matching approver, replaces the info text and clears the code box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Wpf.Ui.Controls;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>
/// IsCurrent marks the entry the constructor preselects. Without one, a lone entry is chosen
/// instead.
/// </summary>
public sealed record ApproverOption(long Id, string Name, bool IsCurrent = false);

public sealed record ApprovalCodeSetNotice(string Info, long PersonId);

/// <summary>
/// Onay denemesinin sonucu: <c>true</c> = işlem tamam, pencere kapanır; <c>false</c> = kapanmaz,
/// <see cref="ApprovalAttempt.Error"/> varsa kullanıcıya gösterilir.
/// </summary>
public sealed record ApprovalAttempt(bool Close, string? Error = null);

/// <summary>
/// Bulut onaylı yönetici girişi: "Onay Kişisi" seçici + 6-8 haneli onay kodu + İptal/Doğrula.
/// İptal her zaman <c>DialogResult=false</c> döner.
/// </summary>
public partial class RemoteApprovalDialog : FluentWindow
{
    /// <summary>
    /// Receives the approver Id and the trimmed code. When it is null, OnConfirm closes with true
    /// after only the local format checks, leaving verification to the caller.
    /// </summary>
    private readonly Func<long, string, Task<ApprovalAttempt>>? _submit;

    private readonly Func<ApproverOption, ApprovalCodeSetNotice>? _setCode;

    /// <summary>
    /// Kod belirlendikten sonra bildirilen kişiyi seçicide bulmak için tutulan liste.
    /// </summary>
    private readonly IReadOnlyList<ApproverOption> _approvers;

    public RemoteApprovalDialog(
        string title,
        string subtitle,
        IReadOnlyList<ApproverOption> approvers,
        Func<long, string, Task<ApprovalAttempt>>? submit = null,
        Func<ApproverOption, ApprovalCodeSetNotice>? setCode = null)
    {
        InitializeComponent();
        _submit = submit;
        _setCode = setCode;
        _approvers = approvers;
        if (setCode is not null) SetCodeBtn.Visibility = Visibility.Visible;
        InfoText.Text = ApprovalCodeGuidance.PromptInfo(setCode is not null);
        HeadTitle.Text = title;
        HeadSub.Text = subtitle;
        ApproverCombo.ItemsSource = approvers;
        // The first IsCurrent entry wins. Otherwise a one-item list selects its only item, and
        // anything else leaves the combo empty. For example, two approvers with neither current
        // start with no selection.
        ApproverCombo.SelectedItem = approvers.FirstOrDefault(a => a.IsCurrent) ??
                                     (approvers.Count == 1 ? approvers[0] : null);

        Loaded += (_, _) =>
        {
            // Focus goes to the first input the user still has to fill.
            if (ApproverCombo.SelectedItem is null) ApproverCombo.Focus();
            else CodeBox.Focus();
        };
        // Doğrulama sürerken, sonuç belirlenmeden pencere kapatılmaz.
        Closing += (_, args) =>
        {
            // A close is refused only while busy and with no result yet. Once DialogResult is set,
            // the window closes normally.
            args.Cancel = _busy && !DialogResult.HasValue;
        };
    }

    public ApproverOption? Approver => ApproverCombo.SelectedItem as ApproverOption;

    /// <summary>
    /// Onay kodu 6, 7 ya da 8 ASCII rakamdan oluşmalı.
    /// </summary>
    internal static bool IsWellFormedCode(string? code)
    {
        // For example, "123456" passes, while "12345", "123456789" and "12a456" fail. Null does
        // not match the pattern.
        return code is { Length: >= 6 and <= 8 }
            && code.All(char.IsAsciiDigit);
    }

    private async void OnConfirm(object sender, RoutedEventArgs e)
    {
        if (Approver is not { } approver)
        {
            Err.Text = "Onaylayacak kişiyi seçin.";
            return;
        }

        // Trimming means surrounding spaces neither count toward the 6–8 length nor reach the
        // submit callback.
        var code = CodeBox.Password?.Trim() ?? "";
        if (!IsWellFormedCode(code))
        {
            Err.Text = "Onay kodu 6–8 rakam olmalı.";
            return;
        }

        // Doğrulama çağıran tarafa bırakılmışsa yalnızca seçim ve kod döndürülür.
        if (_submit is null)
        {
            DialogResult = true;
            return;
        }

        SetBusy(true);
        Err.Text = "Bulut onayı doğruluyor…";
        try
        {
            // The window stays busy for the whole await, so the approver, code and Cancel cannot
            // change mid-check.
            var attempt = await _submit(approver.Id, code);
            if (attempt.Close)
            {
                DialogResult = true;
                return;
            }

            // A failure keeps the window open, clears the rejected code and refocuses the box for
            // a retry.
            Err.Text = attempt.Error ?? "Onay alınamadı.";
            CodeBox.Password = string.Empty;
            CodeBox.Focus();
        }
        finally
        {
            // Inputs are re-enabled only while the window is still loaded.
            if (IsLoaded) SetBusy(false);
        }
    }

    private bool _busy;

    private void SetBusy(bool busy)
    {
        _busy = busy;
        ConfirmBtn.IsEnabled = !busy;
        CancelBtn.IsEnabled = !busy;
        ApproverCombo.IsEnabled = !busy;
        CodeBox.IsEnabled = !busy;
        SetCodeBtn.IsEnabled = !busy;
    }

    private void OnSetCode(object? sender, RoutedEventArgs e)
    {
        // Ignored while a submit is in progress or when no setCode callback was supplied.
        if (_busy || _setCode is null) return;
        var notice = _setCode(Approver!);
        if (notice is not null)
        {
            // The lookup uses PersonId, so the combo can switch to a different person than the one
            // passed in. An unknown id leaves the selection as it was.
            var same = _approvers.FirstOrDefault(a => a.Id == notice.PersonId);
            if (same is not null) ApproverCombo.SelectedItem = same;
            InfoText.Text = notice.Info;
            Err.Text = string.Empty;
            CodeBox.Password = string.Empty;
            CodeBox.Focus();
        }
    }

    /// <summary>
    /// The Closing handler lets this through because DialogResult now has a value. SetBusy disables
    /// the button while a check runs.
    /// </summary>
    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
