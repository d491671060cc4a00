/*
 * Lets the user reorder and hide the action strip entries, and stores the result in UiPreferences.
 * The window loads the saved order and hidden set on construction. It keeps the working order in
 * _keys and each entry's check box in _checks, and rebuilds every row from those two after each
 * move or reset. Moves and check changes stay in memory and are written to preferences only when
 * OnSave runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using RalteTor.Edge.Shared;
using WpfControls = System.Windows.Controls;

namespace RalteTor.Edge.UI;

// Aksiyon satırındaki eylemleri kullanıcının yeniden sıralayıp gizlemesi için; seçim
// UiPreferences'a yazılır. Satır ekleme/çıkarma yok.
public partial class ActionMenuEditorWindow : FluentWindow
{
    /// <summary>
    /// Working order of keys, with one row per entry. Move and OnReset rewrite it, and RenderRows
    /// reads it.
    /// </summary>
    private readonly List<string> _keys = [];
    /// <summary>
    /// One check box per key. CheckFor creates each box once and reuses it across redraws, so the
    /// tick survives each rebuild of the rows.
    /// </summary>
    private readonly Dictionary<string, WpfControls.CheckBox> _checks = [];

    public ActionMenuEditorWindow()
    {
        InitializeComponent();
        LoadFromPreferences();
    }

    private void LoadFromPreferences()
    {
        IReadOnlySet<string> hidden = ActionMenuCustomization.ParseHidden(UiPreferences.ActionMenuHidden);
        _keys.Clear();
        // The order comes from the saved order passed through FullOrder. Check state is set for
        // every key in DefaultOrder and cleared only for keys in the hidden set.
        _keys.AddRange(ActionMenuCustomization.FullOrder(ActionMenuCustomization.Parse(UiPreferences.ActionMenuOrder)));
        foreach (string key in ActionMenuCustomization.DefaultOrder)
        {
            CheckFor(key).IsChecked = !hidden.Contains(key);
        }

        RenderRows();
    }

    // Satır içeriği her yeniden çizimde değişiyor; denetimler anahtara bağlı kalıcı.
    private WpfControls.CheckBox CheckFor(string key)
    {
        if (_checks.TryGetValue(key, out WpfControls.CheckBox? existing))
        {
            return existing;
        }

        WpfControls.CheckBox created = new() { Content = "Göster", VerticalAlignment = VerticalAlignment.Center, FontSize = 13, IsChecked = true };
        created.SetResourceReference(WpfControls.Control.ForegroundProperty, "Ink");
        // Checkbox'ın görünür metni "Göster" (her satırda aynı); bu yüzden ekran okuyucuya
        // hangi eylemin gösterildiği söylenmeli, yoksa liste anlamsızca "Göster, onay kutusu"
        // diye dolanır.
        AutomationProperties.SetName(created, "Göster " + ActionMenuCustomization.Label(key));
        // The box is cached before returning, so later calls for the same key get the same
        // instance.
        _checks[key] = created;
        return created;
    }

    private void RenderRows()
    {
        Rows.Children.Clear();
        for (int index = 0; index < _keys.Count; index++)
        {
            string key = _keys[index];
            Grid row = new()
            {
                MinHeight = 44,
                Margin = new Thickness(0, 2, 0, 2)
            };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(108) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            WpfControls.CheckBox check = CheckFor(key);
            // A WPF element can have only one parent panel. Clearing Rows drops the old grids, but
            // the check box is still a child of its old row, so it is detached first; otherwise
            // adding it to the new row would throw.
            if (check.Parent is WpfControls.Panel oldParent)
            {
                oldParent.Children.Remove(check);
            }

            Grid.SetColumn(check, 0);
            row.Children.Add(check);

            WpfControls.TextBlock label = new()
            {
                Text = ActionMenuCustomization.Label(key),
                FontSize = 14,
                FontWeight = FontWeights.Medium,
                VerticalAlignment = VerticalAlignment.Center
            };
            label.SetResourceReference(WpfControls.TextBlock.ForegroundProperty, "Ink");
            Grid.SetColumn(label, 1);
            row.Children.Add(label);

            // Up is disabled on the first row and Down on the last. The key travels in Tag, so one
            // handler serves every row.
            Wpf.Ui.Controls.Button up = new() { Content = "Yukarı", MinHeight = 36, MinWidth = 76, Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(8, 0, 8, 0), Tag = key, IsEnabled = index > 0 };
            up.Click += OnMoveUp;
            Grid.SetColumn(up, 2);
            row.Children.Add(up);

            Wpf.Ui.Controls.Button down = new() { Content = "Aşağı", MinHeight = 36, MinWidth = 76, Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(8, 0, 8, 0), Tag = key, IsEnabled = index < _keys.Count - 1 };
            down.Click += OnMoveDown;
            Grid.SetColumn(down, 3);
            row.Children.Add(down);

            Rows.Children.Add(row);
        }
    }

    private void OnMoveUp(object sender, RoutedEventArgs e)
    {
        // Clicks from anything that does not carry a string key in Tag are ignored.
        if (sender is not FrameworkElement element || element.Tag is not string key)
        {
            return;
        }

        Move(key, -1);
    }

    private void OnMoveDown(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.Tag is not string key)
        {
            return;
        }

        Move(key, +1);
    }

    // Test için: sıra ve onay durumu dışarıdan yoklanabilir (panel ağacına girmeden).
    internal IReadOnlyList<string> Keys => _keys;
    internal int RenderedRowCount => Rows.Children.Count;
    internal bool IsShown(string key) => CheckFor(key).IsChecked == true;
    internal void SetShown(string key, bool shown) => CheckFor(key).IsChecked = shown;

    /// <summary>
    /// Swaps the entry with its neighbour delta places away; an unknown key or a move past either
    /// end does nothing. For keys [a, b, c], Move("b", -1) gives [b, a, c], while Move("c", +1)
    /// gets to = 3 and returns unchanged.
    /// </summary>
    internal void Move(string key, int delta)
    {
        int from = _keys.IndexOf(key);
        int to = from + delta;
        if (from < 0 || to < 0 || to >= _keys.Count)
        {
            return;
        }

        (_keys[from], _keys[to]) = (_keys[to], _keys[from]);
        RenderRows();
    }

    /// <summary>
    /// Restores the default order with every entry shown, in the window only. Preferences change
    /// only when OnSave runs.
    /// </summary>
    private void OnReset(object sender, RoutedEventArgs e)
    {
        _keys.Clear();
        _keys.AddRange(ActionMenuCustomization.DefaultOrder);
        foreach (string key in _keys)
        {
            CheckFor(key).IsChecked = true;
        }

        RenderRows();
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // Every key in _keys has a box here because RenderRows called CheckFor for it, so the
        // indexer finds one.
        IReadOnlyList<string> hiddenKeys = _keys.Where(key => _checks[key].IsChecked != true).ToList();
        HashSet<string> hidden = hiddenKeys.ToHashSet(StringComparer.Ordinal);
        // When IsCustomized judges the chosen order and hidden set not customized, both
        // preferences are cleared to null instead of stored. Otherwise the order is saved, and the
        // hidden list is saved only when it is non-empty.
        if (!ActionMenuCustomization.IsCustomized(_keys, hidden))
        {
            UiPreferences.ActionMenuOrder = null;
            UiPreferences.ActionMenuHidden = null;
        }
        else
        {
            UiPreferences.ActionMenuOrder = ActionMenuCustomization.Serialize(_keys);
            UiPreferences.ActionMenuHidden = hiddenKeys.Count == 0 ? null : ActionMenuCustomization.Serialize(hiddenKeys);
        }

        // Setting DialogResult closes a window opened with ShowDialog and hands true back to the
        // caller.
        DialogResult = true;
    }
}
