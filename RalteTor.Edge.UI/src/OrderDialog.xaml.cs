/*
 * Builds an order from sellable products and returns it when the window closes. Products that are
 * not ingredients are filtered by category tab and search text into a clickable tile grid. They
 * reach the cart by tile click, by barcode or exact name, or as manual off-list lines. The
 * quantity field applies once to the next added item and then resets to 1. Every cart change ends
 * in Recalc, and confirming copies the cart into Items with DialogResult true. Size limits come
 * from the owner monitor's work area and are lifted while maximized, through a window-message hook
 * that runs before the maximize.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using RalteTor.Edge.Shared;
using Wpf.Ui.Controls;
using TextBox = Wpf.Ui.Controls.TextBox;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace RalteTor.Edge.UI;

/// <summary>
/// Sipariş ekle diyaloğu (sol & sağ).
/// - Sol: kategori dikey sekmeli arayanı + arama + tıklanabilir ürün butonları (tarama/arama ile de eklenir).
/// - Sağ: fiş listesi (+/− spinner, satır sil), manuel liste dışı giriş, genel toplam, Onayla / Ödeme Al.
/// </summary>
public partial class OrderDialog : FluentWindow
{
    /// <summary>
    /// Stays empty unless OnConfirm runs with a non-empty cart, so callers should read it only
    /// after a true dialog result.
    /// </summary>
    public IReadOnlyList<OrderItemDraft> Items { get; private set; } = Array.Empty<OrderItemDraft>();

    /// <summary>
    /// Used for upper-casing tab labels, the Turkish-aware search fallback and the fallback parse
    /// of manual prices.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Built once in the constructor and never changed afterwards; both filtering and barcode
    /// lookup read from it.
    /// </summary>
    private readonly List<ProductOption> _all;
    /// <summary>
    /// AddToCart merges product lines by product Id, while manual lines have a null ProductId and
    /// are always appended as new lines.
    /// </summary>
    private readonly ObservableCollection<CartLine> _cart = new();
    private readonly ObservableCollection<ProductOption> _visible = new();   // tile ItemsSource
    /// <summary>
    /// A value of -1 selects the DİĞER tab, which shows products with no category or with a
    /// category that has no tab.
    /// </summary>
    private long? _activeCategory;                 // null = TÜMÜ

    public OrderDialog(string tableName,
        IEnumerable<ProductOption> products,
        IEnumerable<CategoryOption>? categories = null,
        SalesGridColumns gridColumns = SalesGridColumns.Auto,
        ProductNameSize nameSize = ProductNameSize.Auto)
    {
        InitializeComponent();
        HeadSub.Text = tableName;
        HeadSub.ToolTip = tableName;   // uzun masa adı → kısaltılmış başlık için tam ad
        // Set before the product list is built; the setter does nothing if the quantity box does
        // not exist yet.
        PendingQty = 1;

        // Each product is copied with a font size computed from its name length and the chosen
        // size setting.
        _all = products.Where(p => !p.IsIngredient)   // malzemeler satıştan gizli
                       .Select(p => p with { NameFontSize = ProductNameFit.FontSize(p.Name, nameSize) })
                       .ToList();
        // Ürün ızgarası: sabit "X Sütun" seçiliyse sütun sayısı o; "Otomatik" ise
        // kart genişliği kararlı kalsın diye pencere genişliğine göre (WrapPanel) dağıtılır.
        TilesItems.ItemsPanel = SalesGridLayout.ColumnCount(gridColumns) is { } columns
            ? FixedColumnsPanel(columns)
            : (ItemsPanelTemplate)Resources["TilesFlowPanel"];
        TilesColumn.MaxWidth = SalesGridLayout.MaxGridWidth(gridColumns);

        TilesItems.ItemsSource = _visible;
        CartItems.ItemsSource = _cart;
        // This event fires only when lines are added or removed, so handlers that change Quantity
        // on an existing line call Recalc themselves.
        _cart.CollectionChanged += (_, _) => Recalc();

        // Tabs are ordered by SortOrder and then by Id so equal sort orders stay stable; with no
        // categories only the TÜMÜ tab is created.
        var cats = categories?.OrderBy(c => c.SortOrder).ThenBy(c => c.Id).ToList()
                   ?? new List<CategoryOption>();
        BuildCategoryTabs(cats);
        ApplyFilter();
        Recalc();
        // The category strip is hidden when TÜMÜ is the only tab.
        CatScroll.Visibility = CatTabs.Children.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        TilesScroll.SizeChanged += (_, _) => FitTiles();
        BodyGrid.SizeChanged += (_, _) => FitCartColumn();
        Loaded += (_, _) => BarcodeBox.Focus();
        // The hook is attached on SourceInitialized because the window handle exists only from
        // that point.
        SourceInitialized += (_, _) => HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?
            .AddHook(ReleaseSizeLimitBeforeMaximize);
        // Limits are recomputed on DPI changes as well, because the work area is measured again
        // for the owner's monitor.
        SourceInitialized += (_, _) => FitToOwnerMonitor();
        DpiChanged += (_, _) => FitToOwnerMonitor();
    }

    private void FitToOwnerMonitor()
    {
        // Before the handle exists there is no monitor to measure, so the call returns without
        // changing anything.
        if (new WindowInteropHelper(this).Handle == IntPtr.Zero) return;
        ApplyWorkArea(MonitorWorkArea.GetForWindow(Owner ?? this, this));
    }

    internal void ApplyWorkArea(Rect workArea)
    {
        // The limits are stored and applied for the current state before Width and Height are set,
        // so the new size is not clamped by stale maximum values.
        var bounds = OrderDialogSizing.Fit(workArea.Width, workArea.Height);
        MinWidth = bounds.MinWidth;
        MinHeight = bounds.MinHeight;
        _normalMaxWidth = bounds.MaxWidth;
        _normalMaxHeight = bounds.MaxHeight;
        ApplySizeLimitFor(WindowState);
        Width = bounds.Width;
        Height = bounds.Height;
    }

    /// <summary>
    /// Each state change reapplies limits, so restoring from maximized brings back the finite
    /// normal maximum.
    /// </summary>
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        if (e.Property == WindowStateProperty)
            ApplySizeLimitFor((WindowState)e.NewValue);
        base.OnPropertyChanged(e);
    }

    private void ApplySizeLimitFor(WindowState state)
    {
        // Normal ve simge durumuna aktarım sırasında WPF'in kendi doğrulaması
        // çalışmaya devam eder; yalnız tam boyutta sonsuz üst sınır kalır.
        if (state == WindowState.Minimized) return;
        var maximized = state == WindowState.Maximized;
        MaxWidth = maximized ? double.PositiveInfinity : _normalMaxWidth;
        MaxHeight = maximized ? double.PositiveInfinity : _normalMaxHeight;
    }

    private IntPtr ReleaseSizeLimitBeforeMaximize(IntPtr hwnd, int msg, IntPtr wParam,
        IntPtr lParam, ref bool handled)
    {
        // WM_SYSCOMMAND uses the low four bits internally, so they are masked off before comparing
        // with SC_MAXIMIZE. The maximum is lifted before WPF maximizes, which keeps the maximized
        // window from being clamped to the normal size; returning zero with handled untouched lets
        // default processing continue.
        if (msg == WmSysCommand && (wParam.ToInt64() & ScMask) == ScMaximize)
            ApplySizeLimitFor(WindowState.Maximized);
        return IntPtr.Zero;
    }

    private void FitTiles()
    {
        var fitted = SalesGridLayout.FitTileHeight(TilesScroll.ActualHeight);
        // If the fitted height differs by less than half a pixel, the resources are not rewritten,
        // which avoids relayout on tiny size changes; the first run sets them when no double is
        // stored yet.
        if (Resources["PosTileHeight"] is double current
            && Math.Abs(current - fitted.Height) < 0.5)
            return;

        Resources["PosTileHeight"] = fitted.Height;
        Resources["PosTileImage"] = fitted.Image;
    }

    private void FitCartColumn()
    {
        // The margins are added back so the preferred cart width is based on the full area around
        // the grid.
        var available = BodyGrid.ActualWidth + BodyGrid.Margin.Left + BodyGrid.Margin.Right;
        var preferred = OrderDialogSizing.CartWidthFor(available);
        // The column width is reassigned only when it differs by more than half a pixel.
        if (Math.Abs(CartColumn.Width.Value - preferred) > 0.5)
            CartColumn.Width = new GridLength(preferred);
    }

    private static ItemsPanelTemplate FixedColumnsPanel(int columnCount)
    {
        // Top alignment keeps the UniformGrid rows from stretching to fill the viewport height.
        var grid = new FrameworkElementFactory(typeof(UniformGrid));
        grid.SetValue(UniformGrid.ColumnsProperty, columnCount);
        grid.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
        return new ItemsPanelTemplate(grid);
    }

    // ───── kategoriler + arama ─────

    private void BuildCategoryTabs(List<CategoryOption> categories)
    {
        // A tab is created only for a category that has at least one sellable product.
        var usedCategoryIds = _all.Where(p => p.CategoryId.HasValue)
                                  .Select(p => p.CategoryId!.Value).ToHashSet();

        AddTab("TÜMÜ", null, isChecked: true);
        foreach (var c in categories.Where(c => usedCategoryIds.Contains(c.Id)))
            AddTab(c.Name.ToUpper(Culture), c.Id, isChecked: false);

        // DİĞER is added only when some product lacks a known category and at least one real tab
        // exists; with TÜMÜ alone it would show nothing new.
        bool anyUncategorized = _all.Any(p =>
            !p.CategoryId.HasValue || !categories.Any(c => c.Id == p.CategoryId.Value));
        if (anyUncategorized && CatTabs.Children.Count > 1)
            AddTab("DİĞER", -1, isChecked: false);
    }

    private void AddTab(string label, long? categoryId, bool isChecked)
    {
        var pill = new RadioButton
        {
            Content = new System.Windows.Controls.TextBlock { Text = label, FontSize = 13, FontWeight = FontWeights.Bold,
                                      TextWrapping = TextWrapping.Wrap, MaxHeight = 36,
                                      TextTrimming = TextTrimming.CharacterEllipsis },
            GroupName = "cat",
            Tag = categoryId,
            IsChecked = isChecked,
            Style = (Style)Resources["CatRow"],
            ToolTip = label,
        };
        System.Windows.Automation.AutomationProperties.SetName(pill, label + " kategorisi");
        // Checked fires only when this pill becomes selected, and the TÜMÜ Tag is null, which
        // clears the filter.
        pill.Checked += (_, _) => { _activeCategory = (long?)pill.Tag; ApplyFilter(); };
        CatTabs.Children.Add(pill);
    }

    private void ApplyFilter()
    {
        var term = SearchBox?.Text?.Trim() ?? "";

        // Only positive Tags are collected, which excludes TÜMÜ (null) and DİĞER (-1); any product
        // whose category is missing here falls under DİĞER.
        var categoryIds = CatTabs.Children.OfType<RadioButton>()
                                 .Select(r => r.Tag as long?)
                                 .Where(id => id is > 0)
                                 .Select(id => id!.Value)
                                 .ToHashSet();

        _visible.Clear();
        foreach (var p in _all)
        {
            bool inCategory = _activeCategory switch
            {
                null => true,
                -1 => !p.CategoryId.HasValue || !categoryIds.Contains(p.CategoryId.Value),
                _ => p.CategoryId == _activeCategory
            };
            // The second comparison lowercases with tr-TR, so the term "içecek" finds "İÇECEK",
            // which the ordinal ignore-case check does not match.
            bool found = term.Length == 0
                         || p.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
                         || p.Name.ToLower(Culture).Contains(term.ToLower(Culture));
            if (inCategory && found) _visible.Add(p);
        }
        TilesEmpty.Visibility = _visible.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSearch(object sender, TextChangedEventArgs e) => ApplyFilter();

    // ───── ürün barkod tarama alanı spinner'ı ─────

    private int PendingQty
    {
        // Text that does not parse gives 1, and other values are clamped, so "150" reads as 99 and
        // "0" reads as 1.
        get => int.TryParse(ProductQtyBox?.Text, out var q) ? Math.Clamp(q, 1, 99) : 1;
        set { if (ProductQtyBox is not null) ProductQtyBox.Text = Math.Clamp(value, 1, 99).ToString(); }
    }

    private void OnMainQtyMinus(object sender, RoutedEventArgs e)
        => PendingQty = Math.Max(1, PendingQty - 1);

    private void OnMainQtyPlus(object sender, RoutedEventArgs e)
        => PendingQty = Math.Min(99, PendingQty + 1);

    /// <summary>
    /// Writes the normalized value back, so invalid text becomes the number that will actually be
    /// used.
    /// </summary>
    private void OnMainQtyLostFocus(object sender, RoutedEventArgs e)
        => ProductQtyBox.Text = PendingQty.ToString();

    private void OnMainQtyKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        ProductQtyBox.Text = PendingQty.ToString();
        BarcodeBox.Focus();   // sayıyı kaydet + tarama alanına dön
    }

    // ───── tile tıkla → sepete ekle ─────

    private void OnTileClick(object sender, RoutedEventArgs e)
    {
        if ((sender as System.Windows.Controls.Button)?.Tag is not ProductOption p) return;
        AddToCart(p, PendingQty);
        PendingQty = 1;   // tek seferlik; sonraki ürün için 1'e döner
    }

    // ───── sepet işlemleri ─────

    private void AddToCart(ProductOption p, int qty)
    {
        // A sold-out product only shows a shortage warning with an available amount of 0; the cart
        // is left unchanged.
        if (p.SoldOut)
        {
            BarcodeWarn.Text = StockAvailability.ShortageMessage(p.Name, 0m, qty);
            BarcodeWarn.Visibility = Visibility.Visible;
            return;
        }
        // A repeated product raises the quantity of its existing line. This path has no upper cap,
        // unlike the typed cart quantity, which stops at 999.
        var existing = _cart.FirstOrDefault(c => c.ProductId == p.Id);
        if (existing is not null) existing.Quantity += qty;
        else _cart.Add(new CartLine { ProductId = p.Id, Name = p.Name, UnitPrice = p.Price, Quantity = qty });
        Recalc();
    }

    // barkod → enter sepete ekle
    private void OnBarcodeKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        var code = BarcodeBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(code)) return;

        // A barcode match is tried first and then an exact name, both ignoring case; among
        // duplicates the first product in _all wins.
        var match = _all.FirstOrDefault(p =>
                        string.Equals(p.Barcode, code, StringComparison.OrdinalIgnoreCase))
                 ?? _all.FirstOrDefault(p =>
                        string.Equals(p.Name, code, StringComparison.OrdinalIgnoreCase));
        if (match is null)
        {
            BarcodeWarn.Text = "Barkod bulunamadı: " + code;
            BarcodeWarn.Visibility = Visibility.Visible;
            // The text is selected so that the next scan replaces it.
            BarcodeBox.SelectAll();
            return;
        }
        BarcodeWarn.Visibility = Visibility.Collapsed;
        // A sold-out match still falls through here; its warning set by AddToCart stays visible
        // while the box is cleared.
        AddToCart(match, PendingQty);
        PendingQty = 1;   // tek seferlik; sonraki ürün için 1'e döner
        BarcodeBox.Text = "";
    }

    private void OnCartPlus(object sender, RoutedEventArgs e)
    {
        if ((sender as Wpf.Ui.Controls.Button)?.Tag is CartLine line)
        {
            line.Quantity += 1;
            Recalc();
        }
    }

    private void OnCartMinus(object sender, RoutedEventArgs e)
    {
        if ((sender as Wpf.Ui.Controls.Button)?.Tag is not CartLine line) return;
        // At quantity 1 the minus button removes the line instead of reaching zero.
        if (line.Quantity <= 1) _cart.Remove(line);
        else line.Quantity -= 1;
        Recalc();
    }

    private void OnCartQtyKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not WpfTextBox tb) return;
        e.Handled = true;
        UpdateCartQtyFromTextBox(tb);
        // Enter: sayı kaydedilir, odak sonraki alana geçer.
        tb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
    }

    private void OnCartQtyLostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is WpfTextBox tb) UpdateCartQtyFromTextBox(tb);
    }

    private void UpdateCartQtyFromTextBox(WpfTextBox tb)
    {
        if (tb.Tag is not CartLine line) return;
        // Typed values are capped, so "1500" becomes 999, while zero, negative or non-numeric text
        // restores the previous quantity.
        if (int.TryParse(tb.Text, out var q) && q > 0) line.Quantity = Math.Min(999, q);
        else tb.Text = line.Quantity.ToString();   // geçersizse eski değere dön
        Recalc();
    }

    private void OnAddManual(object sender, RoutedEventArgs e)
    {
        var name = ManualName.Text?.Trim();
        if (string.IsNullOrWhiteSpace(name)) return;
        // The invariant parse excludes thousands separators so that "12,50" fails there instead of
        // being read as 1250, and then parses as 12.50 under tr-TR; "12.50" succeeds on the first
        // try. If both parses fail, nothing is added.
        if (!decimal.TryParse(ManualPrice.Text, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var price)
            && !decimal.TryParse(ManualPrice.Text, NumberStyles.Any, Culture, out price))
            return;

        _cart.Add(new CartLine { ProductId = null, Name = name, UnitPrice = price, Quantity = PendingQty });
        ManualName.Text = "";
        ManualPrice.Text = "";
        PendingQty = 1;   // tek seferlik; sonraki ürün için 1'e döner
        Recalc();
    }

    private void OnToggleManual(object sender, RoutedEventArgs e)
    {
        ShowManualEntry(ManualPanel.Visibility != Visibility.Visible);
    }

    internal void ShowManualEntry(bool show)
    {
        ManualPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        BtnManualToggle.Icon = new SymbolIcon { Symbol = show ? SymbolRegular.ChevronUp24 : SymbolRegular.Add24 };
        System.Windows.Automation.AutomationProperties.SetName(
            BtnManualToggle, show ? "Liste dışı ürün satırını kapat" : "Liste dışı ürün ekle");
        if (show) ManualName.Focus(); else BarcodeBox.Focus();
    }

    // manuel alanında enter → ad'dan fiyat'a, fiyattayken ekle
    private void OnManualKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        // Enter in the name field moves focus to the price field while the price is empty;
        // otherwise it adds the line.
        if (sender == ManualName && string.IsNullOrWhiteSpace(ManualPrice.Text))
            ManualPrice.Focus();
        else OnAddManual(sender, e);
    }

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        if ((sender as Wpf.Ui.Controls.Button)?.Tag is CartLine line)
        {
            _cart.Remove(line);
            Recalc();
        }
    }

    // ───── toplamlar & onay ─────

    private void Recalc()
    {
        // Sums price times quantity over all lines; for example 2 × 12.50 plus 1 × 5 gives 30.00
        // ₺.
        CartTotal.Text = $"{_cart.Sum(c => c.UnitPrice * c.Quantity):N2} ₺";
        CartEmpty.Visibility = _cart.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Hızlı satışta (masa yok) onay düğmesi nakit tahsilat olur ve diğer ödeme
    /// düğmesi görünür. Sepeti onaylar, tahsilat yöntemi çağırana bırakılır.
    /// </summary>
    public void UseQuickSaleActions()
    {
        // Also sets CollectCash to true, which otherwise stays false for table orders.
        BtnConfirm.Content = "Nakit Tahsil Et";
        BtnOtherPayment.Visibility = Visibility.Visible;
        CollectCash = true;
    }

    /// <summary>İşlem anı tahsilatı nakit mi (true) yoksa başka yöntem mi (false)</summary>
    public bool CollectCash { get; private set; }

    private void OnOtherPayment(object sender, RoutedEventArgs e)
    {
        // Marks the sale as a non-cash payment before running the same confirm path.
        CollectCash = false;
        OnConfirm(sender, e);
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        // An empty cart closes the dialog as cancelled, and Items stays empty.
        if (_cart.Count == 0) { DialogResult = false; return; }
        // Copies the cart lines in their current order as a snapshot.
        Items = _cart.Select(c => new OrderItemDraft(c.ProductId, c.Name, c.Quantity, c.UnitPrice)).ToList();
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

    // ───── pencere boyutu: ekrana göre + büyütüp küçültmede üst sınır ─────

    #region Window sizing & Win32 interop
    private double _normalMaxWidth = double.PositiveInfinity;
    /// <summary>
    /// Both limits stay unbounded until the first ApplyWorkArea call.
    /// </summary>
    private double _normalMaxHeight = double.PositiveInfinity;
    private const int WmSysCommand = 0x0112;
    private const long ScMask      = 0xFFF0;
    private const int ScMaximize   = 0xF030;
    #endregion
}
