/*
 * A row for a facts panel that shows a label and a value, either as a plain bordered view or, when
 * Editable, as a button with an edit pencil. Both children are created once and share the grid's
 * single cell. Render switches which one is visible and rebuilds its content from the private
 * fields. Configure and the Value, Editable and Compact setters call Render, the setters only on a
 * real change. Render also runs on Loaded, so a style lookup that failed earlier gets retried.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>Paneldeki satır — etiket, değer; düzenleme kalemi yalnızca düzenlenebilir satırda görünür.
/// Düzenlenebilen satır düğme şeklindedir.</summary>
public sealed class SessionFactRow : Grid
{
    /// <summary>
    /// Borrows the WPF-UI icon foreground property so the pencil's color can follow a theme
    /// resource through SetResourceReference.
    /// </summary>
    private static readonly DependencyProperty ForegroundProperty = Wpf.Ui.Controls.IconElement.ForegroundProperty;

    private bool _editable;
    private bool _compact;
    /// <summary>
    /// Becomes true once the "SessionFactButton" style is found. Until then every Render tries the
    /// lookup again.
    /// </summary>
    private bool _styled;
    private string _label = "";
    private string _compactLabel = "";
    /// <summary>
    /// The same placeholder the Value setter substitutes for blank input, so the initial state and
    /// a cleared value look identical.
    /// </summary>
    private string _value = "—";
    private string _action = "";

    public SessionFactRow()
    {
        // No row or column is set, so both children overlap in one cell; Render keeps exactly one
        // of them visible.
        ActionButton = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Visibility = Visibility.Collapsed };
        // The 1-pixel bottom border is the row separator. Its brush is a resource reference, so it
        // follows theme changes.
        InfoView = new Border { MinHeight = 44, Padding = new Thickness(10, 0, 10, 0), BorderThickness = new Thickness(0, 0, 0, 1), Focusable = false };
        InfoView.SetResourceReference(Border.BorderBrushProperty, "Stroke");
        Children.Add(ActionButton);
        Children.Add(InfoView);
        // Properties set before the row joins the visual tree may not find their resources;
        // rendering again on Loaded picks them up.
        Loaded += (_, _) => Render();
    }

    public Button ActionButton { get; }
    public Border InfoView { get; }

    /// <summary>Düzenleme düğmesinin ipucuna eklenen açıklama; null = ipucu yok.</summary>
    public string? Hint { get; set; }

    /// <summary>Satır etiketi, dar görünüm etiketi ve düzenleme eyleminin metni.</summary>
    public void Configure(string label, string compactLabel, string action)
    {
        _label = label;
        _compactLabel = compactLabel;
        _action = action;
        Render();
    }

    public string Value
    {
        get => _value;
        set
        {
            // Null, empty and whitespace all become "—", so assigning "" and then " " counts as no
            // change and skips the render.
            var v = string.IsNullOrWhiteSpace(value) ? "—" : value;
            if (v == _value)
            {
                return;
            }
            _value = v;
            Render();
        }
    }

    public bool Editable
    {
        get => _editable;
        set
        {
            // The equality guard avoids rebuilding the content on repeated assignments.
            if (value == _editable)
            {
                return;
            }
            _editable = value;
            Render();
        }
    }

    public bool Compact
    {
        get => _compact;
        set
        {
            if (value == _compact)
            {
                return;
            }
            _compact = value;
            Render();
        }
    }

    private void Render()
    {
        if (!_styled)
        {
            // Before the row is in the tree this lookup can return null, which is why _styled is
            // only set on success.
            if (TryFindResource("SessionFactButton") is Style style)
            {
                ActionButton.Style = style;
                _styled = true;
            }
        }
        ActionButton.Visibility = _editable ? Visibility.Visible : Visibility.Collapsed;
        InfoView.Visibility = _editable ? Visibility.Collapsed : Visibility.Visible;
        // Both elements get the same automation name, so assistive tools read the same text
        // whichever one is visible.
        var automationName = SessionFactRows.AutomationName(_label, _value, _editable, _action);
        AutomationProperties.SetName(ActionButton, automationName);
        AutomationProperties.SetName(InfoView, automationName);
        // Without a Hint the tooltip is one line, such as "Label: value — action". With a Hint it
        // becomes two lines, "Label: value" and the hint, and the action text is dropped. Hint is
        // read only here, so setting it alone does not refresh the row.
        ActionButton.ToolTip = string.IsNullOrWhiteSpace(Hint)
            ? $"{_label}: {_value} — {_action}"
            : string.Join(Environment.NewLine, new[] { _label + ": " + _value, Hint });
        InfoView.ToolTip = _label + ": " + _value;
        // The hidden element gets null content, so only the visible one holds a freshly built
        // grid.
        ActionButton.Content = _editable ? BuildContent(withPencil: true) : (object?)null;
        InfoView.Child = _editable ? null : BuildContent(withPencil: false);
    }

    private FrameworkElement BuildContent(bool withPencil)
    {
        var label = new TextBlock { Text = _compact ? _compactLabel : _label, FontSize = 11, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center };
        label.SetResourceReference(TextBlock.ForegroundProperty, "Ink2");
        var value = new TextBlock { Text = _value, FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        value.SetResourceReference(TextBlock.ForegroundProperty, "Ink");

        // Three columns: the label (auto), the value (star, so it absorbs the width and trims) and
        // the pencil (auto).
        var grid = new Grid { VerticalAlignment = VerticalAlignment.Center };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        if (_compact)
        {
            // In compact mode the label sits above the value and spans the first two columns,
            // which leaves the third for the pencil.
            var stacked = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            stacked.Children.Add(label);
            stacked.Children.Add(value);
            Grid.SetColumnSpan(stacked, 2);
            grid.Children.Add(stacked);
        }
        else
        {
            // In wide mode the value is right-aligned in the star column and is cut with an
            // ellipsis when too long.
            value.HorizontalAlignment = HorizontalAlignment.Right;
            value.TextAlignment = TextAlignment.Right;
            value.Margin = new Thickness(8, 0, 0, 0);
            grid.Children.Add(label);
            Grid.SetColumn(value, 1);
            grid.Children.Add(value);
        }

        if (withPencil)
        {
            var pencil = new Wpf.Ui.Controls.SymbolIcon { Symbol = Wpf.Ui.Controls.SymbolRegular.Edit20, FontSize = 16, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            pencil.SetResourceReference(ForegroundProperty, "Ink3");
            Grid.SetColumn(pencil, 2);
            grid.Children.Add(pencil);
        }
        return grid;
    }
}
