/*
 * Collects a mandatory reason for closing a table free of charge and, when the constructor is told
 * a PIN is required, a PIN typed on the keyboard or on a keypad built in code. The constructor
 * fills the heading and amount line from the table total and any amount already paid, and shows
 * the PIN section only when needed. Keystrokes and pad clicks both end in Press or ClearPin, which
 * rewrite _pin and redraw the dot row. OnConfirm validates the reason and PIN length, then stores
 * Reason and sets DialogResult, after which callers read Reason and Pin.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using RalteTor.Edge.Shared;
using WpfApplication = System.Windows.Application;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace RalteTor.Edge.UI;

/// <summary>
/// "Ücretsiz kapat" dialogu — ikram. Gerekçe her zaman zorunlu; gerekirse yönetici PIN'i de istenir.
/// Masada daha önce ödeme alınmışsa bu bilgi gerekçe alanının üstünde gösterilir.
/// </summary>
public partial class FreeCloseDialog : Wpf.Ui.Controls.FluentWindow
{
    private readonly bool _pinRequired;
    public string? Reason { get; private set; }
    /// <summary>
    /// Returns null when no PIN was asked for, so callers can tell "not asked" apart from an
    /// entered value.
    /// </summary>
    public string? Pin => _pinRequired ? _pin : null;
    private string _pin = "";
    /// <summary>
    /// Judges each PIN keystroke by its event timestamp; OnPreviewKeyDown wipes the PIN on a Clear
    /// verdict and drops the key on Swallow.
    /// </summary>
    private readonly PinPadBurstGuard _burst = new();

    /// <summary>
    /// <paramref name="amount"/>: masanın toplam tutarı (yalnız bilgi). <paramref name="paidSoFar"/> > 0 ise
    /// masada daha önce alınmış bir ödeme var ve diyalog "Bu hesabın KALANI ikram edilecek." oluyor — bilgi
    /// satırı alınan tutarın kasada kaldığını, kalanın ikram edileceğini söyler.
    /// </summary>
    public FreeCloseDialog(string tableName, decimal amount, bool pinRequired, decimal paidSoFar = 0m)
    {
        InitializeComponent();
        _pinRequired = pinRequired;
        HeadSub.Text = tableName;
        // Negative paid amounts count as zero, and an overpayment leaves zero remaining. Example:
        // amount 500 and paidSoFar 200 give collected 200 and remaining 300, shown with two
        // decimals.
        var collected = Math.Max(0m, paidSoFar);
        var remaining = Math.Max(0m, amount - collected);
        // When nothing is paid and the total is zero, neither branch runs and AmountBox keeps its
        // declared visibility.
        if (collected > 0m)
        {
            Head.Text = "Bu hesabın KALANI ikram edilecek.";
            AmountBox.Visibility = Visibility.Visible;
            AmountText.Text = $"Alınan ₺{collected:N2} kasada kalır, kalan ₺{remaining:N2} ikram edilir.";
        }
        else if (amount > 0m)
        {
            AmountBox.Visibility = Visibility.Visible;
            AmountText.Text = $"Toplam ₺{amount:N0} olan hesap ücretsiz kapatılacak.";
        }
        // The no-permission note goes on a new line under the table name, or stands alone when the
        // table name is empty.
        if (_pinRequired)
        {
            // PIN isteniyorsa kullanıcının bu işleme yetkisi yok; onay istemleri kapalıysa bunu söyle.
            if (!ApprovalPromptsContext.Enabled)
                HeadSub.Text = string.IsNullOrEmpty(HeadSub.Text)
                    ? "Bu işlem için yetkiniz yok. Sürekli sorulmaması için rolünüze bu yetki verilebilir (Ayarlar → Personel & Yetkiler)."
                    : $"{ HeadSub.Text}\nBu işlem için yetkiniz yok. Sürekli sorulmaması için rolünüze bu yetki verilebilir (Ayarlar → Personel & Yetkiler).";
            PinSection.Visibility = Visibility.Visible;
            BuildDots();
            BuildPad();
        }
        // Focus waits for Loaded so the reason box holds keyboard focus once the window is shown.
        Loaded += (_, _) => ReasonBox.Focus();
    }

    /// <summary>
    /// Clicking the PIN area takes focus off ReasonBox, which OnPreviewKeyDown needs before it
    /// routes keys to the PIN.
    /// </summary>
    private void OnPinSectionMouseDown(object sender, MouseButtonEventArgs e) => PinSection.Focus();

    private void OnPreviewKeyDown(object sender, WpfKeyEventArgs e)
    {
        // Keys typed into the reason box are left to the text box.
        if (!_pinRequired || ReasonBox.IsKeyboardFocusWithin) return;
        var stroke = PinPadKeys.FromKey(e.Key.ToString(), Keyboard.Modifiers != ModifierKeys.None);
        var action = stroke.Action;
        // Ignored and paste keys return before the burst guard, so they never count toward its
        // timing.
        if (action == PinPadAction.Ignore || action == PinPadAction.Paste) return;
        switch (_burst.Observe(e.Timestamp))
        {
            case PinPadBurstVerdict.Clear:
                e.Handled = true;
                ClearPin();
                return;
            case PinPadBurstVerdict.Swallow:
                e.Handled = true;
                return;
        }

        // Odaktaki bir buton Enter'ı kendisi işlesin.
        if (action == PinPadAction.Submit && Keyboard.FocusedElement is System.Windows.Controls.Primitives.ButtonBase) return;
        // The key is marked handled here so the same digit cannot reach another control.
        e.Handled = true;
        // A submit key runs the same checks as the confirm button.
        if (action == PinPadAction.Submit) OnConfirm(this, e);
        else Press(stroke);
    }

    private void BuildDots()
    {
        Dots.Children.Clear();
        // At least four dots are always drawn and longer PINs grow the row: "12" gives four dots
        // with two filled, "123456" gives six filled.
        var length = Math.Max(4, _pin.Length);
        for (var i = 0; i < length; i++)
        {
            Dots.Children.Add(new Ellipse
            {
                Width = 14,
                Height = 14,
                Margin = new Thickness(6, 0, 6, 0),
                Stroke = (Brush)WpfApplication.Current.Resources["Stroke"],
                StrokeThickness = 1.5,
                Fill = i < _pin.Length ? (Brush)WpfApplication.Current.Resources["Primary"] : Brushes.Transparent,
            });
        }
    }

    private void BuildPad()
    {
        // "C" is handled in OnPadButton; every other label, including the erase key, goes through
        // PinPadKeys.FromButton.
        var layout = new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "⌫", "0", "C" };
        foreach (var key in layout)
        {
            // Pad buttons cannot take focus, so a click never moves focus into the reason box.
            var button = new Wpf.Ui.Controls.Button
            {
                Content = key,
                FontSize = 17,
                Height = 44,
                Margin = new Thickness(4),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Focusable = false,
            };
            // Each lambda captures its own key because the foreach variable is fresh on every
            // iteration.
            button.Click += (_, _) => OnPadButton(key);
            Pad.Children.Add(button);
        }
    }

    private void OnPadButton(string label)
    {
        // Moving focus to the PIN section makes later physical keys go to the PIN, not to the
        // reason box.
        PinSection.Focus();
        if (label == "C")
        {
            ClearPin();
            return;
        }
        Press(PinPadKeys.FromButton(label));
    }

    private void Press(PinPadKey key)
    {
        Err.Text = "";
        // Apply receives the current PIN, the key and the configured PIN length; only the
        // resulting Pin is kept.
        _pin = PinPadKeys.Apply(_pin, key, PinLengthContext.Current).Pin;
        BuildDots();
    }

    private void ClearPin()
    {
        Err.Text = "";
        _pin = "";
        BuildDots();
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        // A reason made only of whitespace trims to empty and is rejected.
        var reason = ReasonBox.Text?.Trim() ?? "";
        if (reason.Length == 0) { Err.Text = "İkram için gerekçe zorunlu."; ReasonBox.Focus(); return; }
        // Only a minimum of four digits is checked here, while the message quotes the lengths from
        // StaffPinLengths.DigitsText.
        if (_pinRequired && _pin.Length < 4)
        {
            Err.Text = "Ücretsiz kapatma için yönetici PIN'i girin (" + StaffPinLengths.DigitsText(PinLengthContext.Current) + " hane).";
            PinSection.Focus();
            return;
        }
        Reason = reason;
        // Setting DialogResult closes a window shown with ShowDialog; Reason is only set on this
        // path.
        DialogResult = true;
    }

    /// <summary>
    /// On cancel Reason stays null.
    /// </summary>
    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
