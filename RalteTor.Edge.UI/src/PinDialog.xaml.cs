/*
 * Runs a modal window that collects a staff PIN from the on-screen pad or the keyboard, or a
 * business password instead, and exposes it through Pin once ShowDialog returns true. The static
 * helpers first decide whether a site needs to ask at all, then open the dialog, adding the
 * lacks-permission note when needed. They return the entry, null on cancel, or an empty string
 * when no prompt is needed. Pad clicks and keystrokes share Press, which hands the work to
 * PinPadKeys.Apply using the live PinLengthContext length. Keystrokes first pass through a burst
 * guard kept per dialog. The business path hides the pad and writes its wrapped password into the
 * same _pin field.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using RalteTor.Edge.Shared;
using Wpf.Ui.Controls;
using WpfButton = Wpf.Ui.Controls.Button;

namespace RalteTor.Edge.UI;

public partial class PinDialog : FluentWindow
{
    /// <summary>
    /// The burst guard for keyboard input. Per-dialog: a fresh open starts a fresh window.
    /// </summary>
    private readonly PinPadBurstGuard _burst = new();

    /// <summary>
    /// Holds either the entered digits or the wrapped business password, and is meaningful only
    /// after ShowDialog returned true.
    /// </summary>
    public string Pin => _pin;
    private string _pin = "";

    /// <summary>
    /// <paramref name="allowBusinessPassword"/>: whether the switch to the business
    /// password is offered.
    /// </summary>
    public PinDialog(string? hint = null, bool allowBusinessPassword = true)
    {
        InitializeComponent();
        BusinessSwitch.Visibility = allowBusinessPassword ? Visibility.Visible : Visibility.Collapsed;
        // Without a caller hint, the text describes the length currently set in PinLengthContext.
        Hint.Text = hint ?? StaffPinLengths.PadHint(PinLengthContext.Current);
        BuildDots();
        BuildPad();
        // Focus is taken once the window is loaded, so typed digits reach OnPreviewKeyDown without
        // a click first.
        Loaded += (_, _) => FocusPinPad();
    }

    /// <summary>
    /// There is no separate flag: the mode is read from the panel's visibility, which
    /// OnUseBusinessPassword and OnUsePin toggle.
    /// </summary>
    private bool BusinessMode => BusinessPanel.Visibility == Visibility.Visible;

    private void FocusPinPad()
    {
        Focus();
        Keyboard.Focus(this);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While the password box is shown, keys go to it untouched.
        if (BusinessMode) return;
        var key = PinPadKeys.FromKey(e.Key.ToString(), Keyboard.Modifiers != ModifierKeys.None);
        if (key.Action == PinPadAction.None) return;
        // The key is marked handled before the burst check, so keys that are ignored or cancelled
        // still do not reach other controls.
        e.Handled = true;
        var verdict = _burst.Observe(e.Timestamp);
        // A Cancel verdict wipes the partial entry and any error and redraws empty dots, but
        // leaves the dialog open.
        if (verdict == PinPadBurstVerdict.Cancel)
        {
            _pin = "";
            Err.Text = "";
            BuildDots();
            return;
        }
        if (verdict == PinPadBurstVerdict.Ignore) return;
        Press(key);
    }

    #region The approval policy / PIN rule

    /// <summary>
    /// The wallet approval gate — <see cref="WalletApprovalPolicy.Resolve"/>, with the
    /// approver-PIN prompt allowing the business password.
    /// </summary>
    public static WalletApprovalOutcome ResolveWalletApproval(
        Window owner, StationPermissions permissions, WalletAction action, string prompt) =>
        WalletApprovalPolicy.Resolve(permissions, action, () =>
            AskApproval(owner, WalletSite(action), prompt, holdsPermission: false));

    /// <summary>
    /// The approver-pin rule — <see cref="ApprovalPinRule.Resolve"/>, falling back to a
    /// PIN prompt; the lacks-permission note is added when approval prompts are off.
    /// </summary>
    public static ApprovalPinOutcome ResolveApproverPin(
        Window owner, ApprovalPolicyDto policy, StationPermissions permissions,
        ApprovalAction action, string prompt) =>
        ApprovalPinRule.Resolve(policy, permissions, action, () =>
        {
            var dialog = new PinDialog(
                policy.ApprovalPromptsEnabled ? prompt : WithLacksPermissionNote(prompt)) { Owner = owner };
            // Closing or cancelling gives null, which the rule receives as no PIN.
            return dialog.ShowDialog() == true ? dialog.Pin : null;
        });

    /// <summary>
    /// A gated action's approval, through its <see cref="ApprovalPromptSite"/>. Empty when
    /// <see cref="ApprovalPromptsContext"/> says the site does not ask; null when cancelled
    /// (the caller abandons the action); otherwise the entered PIN or business password.
    /// </summary>
    public static string? AskApproval(
        Window owner, ApprovalPromptSite site, string prompt,
        bool holdsPermission, bool allowBusinessPassword = true)
    {
        // An empty string means "no prompt needed" and must stay distinct from null, which means
        // the user cancelled.
        if (!ApprovalPromptsContext.Asks(site, holdsPermission)) return string.Empty;
        var dialog = new PinDialog(
            ApprovalPromptsContext.ShowsLacksPermissionNote(site, holdsPermission)
                ? WithLacksPermissionNote(prompt) : prompt,
            allowBusinessPassword) { Owner = owner };
        return dialog.ShowDialog() == true ? dialog.Pin : null;
    }

    /// <summary>Appends the lacks-permission note to a prompt.</summary>
    private static string WithLacksPermissionNote(string prompt) =>
        prompt + "\nBu işlem için yetkiniz yok. Sürekli sorulmaması için rolünüze "
               + "bu yetki verilebilir (Ayarlar → Personel & Yetkiler).";

    /// <summary>The <see cref="ApprovalPromptSite"/> naming each wallet gate path.</summary>
    private static ApprovalPromptSite WalletSite(WalletAction action) => action switch
    {
        WalletAction.Credit => ApprovalPromptSite.WalletTopup,
        WalletAction.Debit => ApprovalPromptSite.WalletRefund,
        _ => ApprovalPromptSite.WalletRevert,
    };

    #endregion

    #region PIN pad

    private void BuildDots()
    {
        Dots.Children.Clear();
        // At least four dots are drawn and more appear as the entry grows. For example, two digits
        // show four dots with two filled, and six digits show six filled.
        for (var i = 0; i < Math.Max(4, _pin.Length); i++)
        {
            Dots.Children.Add(new Ellipse
            {
                Width = 14, Height = 14, Margin = new Thickness(6, 0, 6, 0),
                Stroke = (Brush)Application.Current.Resources["Stroke"]!, StrokeThickness = 1.5,
                Fill = i < _pin.Length ? (Brush)Application.Current.Resources["Primary"]! : Brushes.Transparent,
            });
        }
    }

    private void BuildPad()
    {
        string[] keys = ["1", "2", "3", "4", "5", "6", "7", "8", "9", "⌫", "0", "OK"];
        foreach (var k in keys)
        {
            // The buttons are not focusable, so keyboard focus stays on the window and typing
            // still works after a click.
            var b = new WpfButton { Content = k, FontSize = 18, Height = 56, Margin = new Thickness(5), HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center, Focusable = false };
            if (k == "OK") b.Appearance = ControlAppearance.Primary;
            b.Click += (_, _) => Press(PinPadKeys.FromButton(k));
            Pad.Children.Add(b);
        }
    }

    private void Press(PinPadKey key)
    {
        Err.Text = "";
        // Apply returns both the next PIN and an outcome, and the PIN is stored whatever the
        // outcome is.
        var step = PinPadKeys.Apply(_pin, key, PinLengthContext.Current);
        _pin = step.Pin;
        switch (step.Outcome)
        {
            case PinPadOutcome.Updated: BuildDots(); break;
            case PinPadOutcome.TooShort: Err.Text = step.Error ?? ""; break;
            // Setting DialogResult closes the modal window and becomes the ShowDialog return
            // value.
            case PinPadOutcome.Submit: DialogResult = true; break;
            case PinPadOutcome.Cancel: DialogResult = false; break;
        }
    }

    #endregion

    #region Events

    private void OnUseBusinessPassword(object sender, RoutedEventArgs e)
    {
        Err.Text = "";
        Dots.Visibility = Visibility.Collapsed; Pad.Visibility = Visibility.Collapsed;
        BusinessSwitch.Visibility = Visibility.Collapsed;
        BusinessPanel.Visibility = Visibility.Visible;
        BusinessPassword.Focus();
    }

    /// <summary>«PIN kullan» — the way back off the business path; the same dialog instance.</summary>
    private void OnUsePin(object sender, RoutedEventArgs e)
    {
        Err.Text = "";
        // The typed password is cleared so it does not linger once the user returns to the PIN
        // pad.
        BusinessPassword.Clear();
        BusinessPanel.Visibility = Visibility.Collapsed;
        Dots.Visibility = Visibility.Visible; Pad.Visibility = Visibility.Visible;
        BusinessSwitch.Visibility = Visibility.Visible;
        FocusPinPad();
    }

    private void OnBusinessSubmit(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(BusinessPassword.Password))
        {
            Err.Text = "İşletme onay şifresini girin";
            return;
        }
        // The password is wrapped so callers receive it through the same Pin property as a PIN.
        _pin = BusinessApprovalSecret.Wrap(BusinessPassword.Password);
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

    #endregion
}
