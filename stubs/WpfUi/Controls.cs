// Stand-in for the WPF-UI library (Wpf.Ui), which is not served here: window, title bar and the
// input controls the till UI uses. Looks come from Themes/Generic.xaml.
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Shell;
using WpfControls = System.Windows.Controls;

namespace Wpf.Ui.Controls;

public enum WindowBackdropType { None, Auto, Mica, Acrylic, Tabbed }

public enum ControlAppearance { Primary, Secondary, Info, Dark, Light, Danger, Success, Caution, Transparent }

/// <summary>A WPF window whose content may extend into the title bar (a ui:TitleBar then draws it).</summary>
public class FluentWindow : Window
{
    public static readonly DependencyProperty ExtendsContentIntoTitleBarProperty = DependencyProperty.Register(
        nameof(ExtendsContentIntoTitleBar), typeof(bool), typeof(FluentWindow),
        new PropertyMetadata(false, (d, e) => ((FluentWindow)d).ApplyChrome((bool)e.NewValue)));

    public static readonly DependencyProperty WindowBackdropTypeProperty = DependencyProperty.Register(
        nameof(WindowBackdropType), typeof(WindowBackdropType), typeof(FluentWindow), new PropertyMetadata(WindowBackdropType.None));

    public bool ExtendsContentIntoTitleBar
    {
        get => (bool)GetValue(ExtendsContentIntoTitleBarProperty);
        set => SetValue(ExtendsContentIntoTitleBarProperty, value);
    }

    /// <summary>Kept for the XAML that sets it; the stand-in draws no backdrop material.</summary>
    public WindowBackdropType WindowBackdropType
    {
        get => (WindowBackdropType)GetValue(WindowBackdropTypeProperty);
        set => SetValue(WindowBackdropTypeProperty, value);
    }

    public FluentWindow() => SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");

    private void ApplyChrome(bool extend) =>
        WindowChrome.SetWindowChrome(this, extend
            ? new WindowChrome { CaptionHeight = 0, GlassFrameThickness = new Thickness(0), UseAeroCaptionButtons = false, ResizeBorderThickness = new Thickness(6) }
            : null);
}

/// <summary>Title row with minimize, maximize and close buttons; dragging it moves the window.</summary>
public class TitleBar : WpfControls.Control
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(TitleBar), new PropertyMetadata(null));
    public static readonly DependencyProperty ShowMaximizeProperty = DependencyProperty.Register(
        nameof(ShowMaximize), typeof(bool), typeof(TitleBar), new PropertyMetadata(true));
    public static readonly DependencyProperty ShowMinimizeProperty = DependencyProperty.Register(
        nameof(ShowMinimize), typeof(bool), typeof(TitleBar), new PropertyMetadata(true));

    static TitleBar() => DefaultStyleKeyProperty.OverrideMetadata(typeof(TitleBar), new FrameworkPropertyMetadata(typeof(TitleBar)));

    public string? Title { get => (string?)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public bool ShowMaximize { get => (bool)GetValue(ShowMaximizeProperty); set => SetValue(ShowMaximizeProperty, value); }
    public bool ShowMinimize { get => (bool)GetValue(ShowMinimizeProperty); set => SetValue(ShowMinimizeProperty, value); }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        Hook("PART_Minimize", w => w.WindowState = WindowState.Minimized);
        Hook("PART_Maximize", w => w.WindowState = w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized);
        Hook("PART_Close", w => w.Close());
    }

    private void Hook(string part, Action<Window> act)
    {
        if (GetTemplateChild(part) is WpfControls.Button b)
            b.Click += (_, _) => { if (Window.GetWindow(this) is { } w) act(w); };
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        if (Window.GetWindow(this) is not { } w) return;
        if (e.ClickCount == 2 && ShowMaximize)
            w.WindowState = w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        else if (e.ButtonState == MouseButtonState.Pressed)
            w.DragMove();
    }
}

/// <summary>A WPF button with an appearance (colour role), an optional icon and rounded corners.</summary>
public class Button : WpfControls.Button
{
    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
        nameof(Appearance), typeof(ControlAppearance), typeof(Button), new PropertyMetadata(ControlAppearance.Secondary));
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(IconElement), typeof(Button), new PropertyMetadata(null));
    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(
        nameof(CornerRadius), typeof(CornerRadius), typeof(Button), new PropertyMetadata(new CornerRadius(4)));

    static Button() => DefaultStyleKeyProperty.OverrideMetadata(typeof(Button), new FrameworkPropertyMetadata(typeof(Button)));

    public ControlAppearance Appearance { get => (ControlAppearance)GetValue(AppearanceProperty); set => SetValue(AppearanceProperty, value); }
    public IconElement? Icon { get => (IconElement?)GetValue(IconProperty); set => SetValue(IconProperty, value); }
    public CornerRadius CornerRadius { get => (CornerRadius)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
}

/// <summary>A WPF text box that shows PlaceholderText while it is empty.</summary>
public class TextBox : WpfControls.TextBox
{
    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
        nameof(PlaceholderText), typeof(string), typeof(TextBox), new PropertyMetadata(null));

    static TextBox() => DefaultStyleKeyProperty.OverrideMetadata(typeof(TextBox), new FrameworkPropertyMetadata(typeof(TextBox)));

    public string? PlaceholderText { get => (string?)GetValue(PlaceholderTextProperty); set => SetValue(PlaceholderTextProperty, value); }
}

/// <summary>
/// A text box holding a number: typed text is parsed when focus leaves or Enter is pressed, the
/// value is clamped to Minimum..Maximum, and Up/Down (PageUp/PageDown) step by SmallChange (LargeChange).
/// An empty box holds null.
/// </summary>
public class NumberBox : TextBox
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double?), typeof(NumberBox),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, _) => ((NumberBox)d).ShowValue(), (d, v) => ((NumberBox)d).Clamp((double?)v)));
    public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
        nameof(Minimum), typeof(double), typeof(NumberBox), new PropertyMetadata(double.MinValue, (d, _) => d.CoerceValue(ValueProperty)));
    public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
        nameof(Maximum), typeof(double), typeof(NumberBox), new PropertyMetadata(double.MaxValue, (d, _) => d.CoerceValue(ValueProperty)));
    public static readonly DependencyProperty SmallChangeProperty = DependencyProperty.Register(
        nameof(SmallChange), typeof(double), typeof(NumberBox), new PropertyMetadata(1d));
    public static readonly DependencyProperty LargeChangeProperty = DependencyProperty.Register(
        nameof(LargeChange), typeof(double), typeof(NumberBox), new PropertyMetadata(10d));

    public double? Value { get => (double?)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
    public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public double SmallChange { get => (double)GetValue(SmallChangeProperty); set => SetValue(SmallChangeProperty, value); }
    public double LargeChange { get => (double)GetValue(LargeChangeProperty); set => SetValue(LargeChangeProperty, value); }

    private object? Clamp(double? v) =>
        v is not { } x || double.IsNaN(x) ? null : Math.Min(Maximum, Math.Max(Minimum, x));

    private void ShowValue()
    {
        var text = Value?.ToString(CultureInfo.CurrentCulture) ?? "";
        if (Text != text) Text = text;
    }

    private void Commit()
    {
        var t = Text.Trim();
        if (t.Length == 0) Value = null;
        else if (double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out var v)
                 || double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
            Value = v;
        ShowValue();
    }

    private void Step(double by)
    {
        Commit();
        Value = (Value ?? Math.Max(0, Minimum)) + by;
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        Commit();
        base.OnLostKeyboardFocus(e);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter: Commit(); break;
            case Key.Up: Step(SmallChange); e.Handled = true; break;
            case Key.Down: Step(-SmallChange); e.Handled = true; break;
            case Key.PageUp: Step(LargeChange); e.Handled = true; break;
            case Key.PageDown: Step(-LargeChange); e.Handled = true; break;
        }
        base.OnPreviewKeyDown(e);
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        if (e.Handled || !IsKeyboardFocusWithin) return;
        Step(e.Delta > 0 ? SmallChange : -SmallChange);
        e.Handled = true;
    }
}

/// <summary>
/// Password entry. WPF's PasswordBox is sealed, so this control hosts one (the text stays masked)
/// and swaps in a plain text box only while IsPasswordRevealed is true.
/// </summary>
public class PasswordBox : WpfControls.Control
{
    public static readonly DependencyProperty PlaceholderTextProperty = TextBox.PlaceholderTextProperty.AddOwner(typeof(PasswordBox));
    public static readonly DependencyProperty MaxLengthProperty = WpfControls.TextBox.MaxLengthProperty.AddOwner(typeof(PasswordBox));
    public static readonly DependencyProperty IsPasswordRevealedProperty = DependencyProperty.Register(
        nameof(IsPasswordRevealed), typeof(bool), typeof(PasswordBox), new PropertyMetadata(false, (d, _) => ((PasswordBox)d).Sync()));
    public static readonly DependencyProperty IsEmptyProperty = DependencyProperty.Register(
        nameof(IsEmpty), typeof(bool), typeof(PasswordBox), new PropertyMetadata(true));

    private WpfControls.PasswordBox? _masked;
    private WpfControls.TextBox? _plain;
    private string _password = "";
    private bool _syncing;

    static PasswordBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(PasswordBox), new FrameworkPropertyMetadata(typeof(PasswordBox)));
        FocusableProperty.OverrideMetadata(typeof(PasswordBox), new FrameworkPropertyMetadata(true));
    }

    public string? PlaceholderText { get => (string?)GetValue(PlaceholderTextProperty); set => SetValue(PlaceholderTextProperty, value); }
    public int MaxLength { get => (int)GetValue(MaxLengthProperty); set => SetValue(MaxLengthProperty, value); }
    public bool IsPasswordRevealed { get => (bool)GetValue(IsPasswordRevealedProperty); set => SetValue(IsPasswordRevealedProperty, value); }

    /// <summary>True while no password is typed (shows the placeholder).</summary>
    public bool IsEmpty => (bool)GetValue(IsEmptyProperty);

    public string Password
    {
        get => _password;
        set { _password = value ?? ""; Sync(); }
    }

    public event RoutedEventHandler? PasswordChanged;

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _masked = GetTemplateChild("PART_Masked") as WpfControls.PasswordBox;
        _plain = GetTemplateChild("PART_Plain") as WpfControls.TextBox;
        if (_masked != null) _masked.PasswordChanged += (_, _) => Edited(_masked.Password);
        if (_plain != null) _plain.TextChanged += (_, _) => Edited(_plain.Text);
        Sync();
    }

    private void Edited(string text)
    {
        if (_syncing || text == _password) return;
        _password = text;
        Sync();
        PasswordChanged?.Invoke(this, new RoutedEventArgs());
    }

    private void Sync()
    {
        _syncing = true;
        try
        {
            if (_masked != null)
            {
                if (_masked.Password != _password) _masked.Password = _password;
                _masked.Visibility = IsPasswordRevealed ? Visibility.Collapsed : Visibility.Visible;
            }
            if (_plain != null)
            {
                if (_plain.Text != _password) _plain.Text = _password;
                _plain.Visibility = IsPasswordRevealed ? Visibility.Visible : Visibility.Collapsed;
            }
            SetValue(IsEmptyProperty, _password.Length == 0);
        }
        finally { _syncing = false; }
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (!ReferenceEquals(e.NewFocus, this)) return;
        var inner = IsPasswordRevealed ? (UIElement?)_plain : _masked;
        inner?.Focus();
    }
}

/// <summary>An on/off switch: a WPF toggle button.</summary>
public class ToggleSwitch : WpfControls.Primitives.ToggleButton
{
    static ToggleSwitch() => DefaultStyleKeyProperty.OverrideMetadata(typeof(ToggleSwitch), new FrameworkPropertyMetadata(typeof(ToggleSwitch)));
}

/// <summary>Busy indicator: a WPF progress bar (IsIndeterminate animates it).</summary>
public class ProgressRing : WpfControls.ProgressBar
{
}
