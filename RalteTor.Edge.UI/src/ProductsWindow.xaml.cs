/*
 * Edits products, product groups and product recipes through a local HTTP API on the loopback
 * address, with a filtered list and an edit form for each tab. Data comes in from GET requests and
 * passes through Reconcile, which reuses existing row objects by key, into the bound
 * ObservableCollections. Saves go out as PUT or POST, then the whole catalogue is reloaded and the
 * saved row is selected again. Each form keeps a baseline draft read back from its own controls,
 * and the dirty checks compare the live controls against it; leaving a dirty form asks whether to
 * save, discard or stay. A shared _busy flag keeps saves, actions and the conflict dialog from
 * overlapping, and a five-second timer refreshes sync status only when nothing is busy or unsaved.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// Ürün ve ürün grubu yöneticisi.
///
/// Ürünler solda süzülür, seçilen ürün sağdaki düzenleme kartında açılır; üstte
/// eşitleme durumu, görsel, görünürlük anahtarı ve eylemler. Değişiklikler yerel
/// API'ye kaydedilir; formda kaydedilmemiş değişiklik yokken durum 5 sn'de bir
/// yenilenir.
public partial class ProductsWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Every request path in this window is relative to this loopback base address.
    /// </summary>
    private const string LocalApi = "http://127.0.0.1:9477";

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive property matching for every
    /// request and response body in this window.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Turkish culture is used when formatting stock quantities, so the decimal separator is a
    /// comma.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// One client is kept for the window's lifetime. The 8-second timeout bounds each request, and
    /// a request that times out surfaces as an exception, which the calling method catches.
    /// </summary>
    private readonly HttpClient _http = new() { BaseAddress = new Uri(LocalApi), Timeout = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// These collections are bound to the lists. Reconcile reuses their row objects across reloads
    /// instead of recreating them.
    /// </summary>
    private readonly ObservableCollection<ProductRowVm> _products = new();
    private readonly ObservableCollection<CategoryRowVm> _categories = new();
    /// <summary>
    /// Working recipe lines of the open product; _recipeOriginal holds the snapshot they are
    /// compared with.
    /// </summary>
    private readonly ObservableCollection<RecipeLineVm> _recipe = new();
    /// <summary>
    /// Restarted on every keystroke in either search box, so the views refresh once, 200 ms after
    /// typing stops.
    /// </summary>
    private readonly DispatcherTimer _searchDebounce;
    /// <summary>
    /// Periodic status refresh, started only after the first load has completed.
    /// </summary>
    private readonly DispatcherTimer _refresh;

    private ICollectionView _productView;
    private ICollectionView _categoryView;
    /// <summary>
    /// Latest category models as received; they feed the form's group picker, the product image
    /// lookup and the default group of a new product.
    /// </summary>
    private IReadOnlyList<ProductCategoryManageView> _categoryModels = Array.Empty<ProductCategoryManageView>();
    /// <summary>
    /// PublicId-to-name map built in ApplyCategories. It supplies row captions and filtering, and
    /// it is handed to the conflict dialog.
    /// </summary>
    private Dictionary<string, string> _categoryNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stock rows keyed by product Id; this map is empty when the station lacks stock.manage.
    /// </summary>
    private Dictionary<long, StockRowView> _stock = new();
    /// <summary>
    /// Snapshot taken when the form is filled; IsRecipeDirty compares _recipe against it position
    /// by position.
    /// </summary>
    private List<RecipeLineVm> _recipeOriginal = new();

    private ProductRowVm _selectedProduct;
    private CategoryRowVm _selectedCategory;
    /// <summary>
    /// Baseline read back from the controls after the form is filled. A null baseline makes
    /// IsProductDirty report false.
    /// </summary>
    private ProductFormDraft _productOriginal;
    private ProductCategoryFormDraft _categoryOriginal;
    /// <summary>
    /// Null while a new, unsaved product is being edited. It decides between POST and PUT and keeps
    /// recipe editing out of new products.
    /// </summary>
    private long? _productId;
    private long? _categoryId;

    /// <summary>
    /// Filter values are copied here from the controls by CaptureFilters, so the view predicates
    /// read fields instead of controls for every row.
    /// </summary>
    private string _filterQuery = string.Empty;
    private string _filterCategoryPublicId;
    private ProductStateFilter _filterState;
    private TariffSyncFilter _filterSync;
    private string _categoryQuery = string.Empty;

    /// <summary>
    /// False until the first LoadAllAsync finishes; the search and filter handlers ignore events
    /// before then.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Set during saves, actions and the conflict dialog. While set, it blocks further saves and
    /// actions as well as the timed refresh.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Keeps a timer tick from starting while the previous refresh is still awaiting its requests.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// True while code writes form controls, so any dirty check made during that write reports
    /// false.
    /// </summary>
    private bool _populatingForm;
    /// <summary>
    /// True while code sets a list's SelectedItem, so the selection handlers ignore the event that
    /// this triggers.
    /// </summary>
    private bool _syncingSelection;

    /// <summary>
    /// Set by the opener through an object initializer. The token is sent as a request header, and
    /// Permissions gates every editing control.
    /// </summary>
    public string StationToken { get; init; }
    public StationPermissions Permissions { get; init; }

    public ProductsWindow()
    {
        InitializeComponent();

        // Each tick stops the timer first, so one burst of typing produces a single RefreshViews.
        _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _searchDebounce.Tick += (_, _) =>
        {
            _searchDebounce.Stop();
            RefreshViews();
        };

        _refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // The tick handler is async; RefreshStatusAsync uses _refreshing to skip a tick that would
        // overlap an earlier one.
        _refresh.Tick += async (_, _) => await RefreshStatusAsync();

        Loaded += OnWindowLoaded;
        // Both timers are stopped on close so that no tick touches the window afterwards.
        Closing += (_, _) =>
        {
            _refresh.Stop();
            _searchDebounce.Stop();
        };
    }

    /// <summary>
    /// When Permissions is missing, every permission is denied.
    /// </summary>
    private bool Can(string permission) => Permissions?.Can(permission) ?? false;

    private bool CanManage => Can("catalog.manage");

    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        // The header is set only for a non-blank token. Removing it before adding keeps a single
        // header value if this handler runs again.
        if (!string.IsNullOrWhiteSpace(StationToken))
        {
            _http.DefaultRequestHeaders.Remove("X-Edge-Auth");
            _http.DefaultRequestHeaders.Add("X-Edge-Auth", StationToken);
        }

        // Filters are attached before the lists are bound, so the lists never show unfiltered
        // rows. The predicates read the captured filter fields.
        _productView = CollectionViewSource.GetDefaultView(_products);
        _productView.Filter = FilterProductRow;
        ProductList.ItemsSource = _productView;

        _categoryView = CollectionViewSource.GetDefaultView(_categories);
        _categoryView.Filter = FilterCategoryRow;
        CategoryList.ItemsSource = _categoryView;

        RecipeLines.ItemsSource = _recipe;

        // Buttons are hidden before any data arrives; the status renderers later show the retry
        // and conflict buttons according to each row's state.
        ApplyPermissionVisibility();
        // The timer starts only after the initial load, so RefreshStatusAsync never runs while
        // _loaded is still false.
        await LoadAllAsync();
        _refresh.Start();
    }

    private void ApplyPermissionVisibility()
    {
        // Without catalog.manage, every create, save, toggle and recipe button is collapsed. Both
        // retry buttons start collapsed in every case and are shown by the status renderers only
        // for failed rows.
        var manage = CanManage ? Visibility.Visible : Visibility.Collapsed;
        BtnNewProduct.Visibility = manage;
        BtnProductSave.Visibility = manage;
        BtnProductToggleActive.Visibility = manage;
        BtnProductRetry.Visibility = Visibility.Collapsed;
        BtnRecipeSave.Visibility = manage;
        BtnRecipeAdd.Visibility = manage;
        BtnNewCategory.Visibility = manage;
        BtnCategorySave.Visibility = manage;
        BtnCategoryToggleActive.Visibility = manage;
        BtnCategoryRetry.Visibility = Visibility.Collapsed;
    }

    // ── Yükleme ───────────────────────────────────────────────────────────

    private async Task LoadAllAsync()
    {
        // Categories load first because product Reconcile reads _categoryNames. _loaded and
        // RefreshViews still run when a load fails, and the failed list keeps its earlier rows.
        await LoadCategoriesAsync();
        await LoadStockAsync();
        await LoadProductsAsync();
        _loaded = true;
        RefreshViews();
    }

    private async Task LoadCategoriesAsync()
    {
        List<ProductCategoryManageView> rows;
        try
        {
            // A null body is treated as an empty list. On any exception the previous categories
            // are kept and a hint is written.
            rows = await _http.GetFromJsonAsync<List<ProductCategoryManageView>>("/api/local/product-categories/manage", Json)
                   ?? new List<ProductCategoryManageView>();
        }
        catch (Exception ex)
        {
            UiLog.Error("ProductsWindow.LoadCategories", ex);
            CategoryListHint.Text = "Ürün grupları okunamadı — Core çalışıyor mu?";
            return;
        }
        ApplyCategories(rows);
    }

    private void ApplyCategories(IReadOnlyList<ProductCategoryManageView> rows)
    {
        // The names map keeps only rows with a non-empty PublicId. When two rows share a PublicId
        // ignoring case, the first row's name wins; for example, 'ab' and 'AB' produce one entry.
        _categoryModels = rows;
        _categoryNames = rows
            .Where(c => c.PublicId is { Length: > 0 })
            .GroupBy(c => c.PublicId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Name, StringComparer.OrdinalIgnoreCase);

        // The current filter choice is remembered by PublicId before ItemsSource is replaced and
        // is then reselected. If that group is gone, the 'Tümü' entry, whose PublicId is null, is
        // chosen instead.
        var selectedFilter = (ProductCategoryFilter.SelectedItem as ProductCategoryFilterVm)?.PublicId;
        var options = new List<ProductCategoryFilterVm> { new ProductCategoryFilterVm(null, "Tümü") };
        options.AddRange(rows.Select(c => new ProductCategoryFilterVm(c.PublicId, c.Name)));
        ProductCategoryFilter.ItemsSource = options;
        ProductCategoryFilter.SelectedItem = options.FirstOrDefault(o => o.PublicId == selectedFilter) ?? options[0];

        // Category rows are reconciled after the filter list is rebuilt, so the existing row
        // objects and the list selection survive the refresh.
        Reconcile(rows);
    }

    private async Task LoadStockAsync()
    {
        // Without stock.manage the stock endpoint is not called and the map is emptied, so
        // RenderStock falls back to the product's own tracking flag.
        if (!Can("stock.manage"))
        {
            _stock = new Dictionary<long, StockRowView>();
            return;
        }
        try
        {
            var rows = await _http.GetFromJsonAsync<List<StockRowView>>("/api/local/stock", Json)
                       ?? new List<StockRowView>();
            // Rows with a duplicate ProductId collapse to the first one. On failure the previous
            // map is kept.
            _stock = rows.GroupBy(r => r.ProductId).ToDictionary(g => g.Key, g => g.First());
        }
        catch (Exception ex)
        {
            UiLog.Error("ProductsWindow.LoadStock", ex);
        }
    }

    private async Task LoadProductsAsync()
    {
        List<ProductManageView> rows;
        try
        {
            // On failure the current rows stay as they are and a hint is written.
            rows = await _http.GetFromJsonAsync<List<ProductManageView>>("/api/local/products/manage", Json)
                   ?? new List<ProductManageView>();
        }
        catch (Exception ex)
        {
            UiLog.Error("ProductsWindow.LoadProducts", ex);
            ProductListHint.Text = "Ürünler okunamadı — Core çalışıyor mu?";
            return;
        }
        Reconcile(rows);
    }

    private async Task RefreshStatusAsync()
    {
        // The tick does nothing while a save or action is running, while a previous tick is still
        // in flight, before the first load, or while any form or recipe has unsaved changes.
        if (_busy || _refreshing || !_loaded || IsProductDirty() || IsCategoryDirty() || IsRecipeDirty())
        {
            return;
        }

        _refreshing = true;
        try
        {
            // Both lists are fetched before anything is applied, so a null from either one leaves
            // the UI untouched. Stock is not refreshed here.
            var products = await _http.GetFromJsonAsync<List<ProductManageView>>("/api/local/products/manage", Json);
            var categories = await _http.GetFromJsonAsync<List<ProductCategoryManageView>>("/api/local/product-categories/manage", Json);
            if (products == null || categories == null)
            {
                return;
            }

            // Categories are applied before products so the product rows receive current group
            // names.
            ApplyCategories(categories);
            Reconcile(products);
            UpdateHints();
            // The open forms keep their field values. Only the status strips are redrawn, from
            // _selectedProduct.Model and _selectedCategory.Model.
            if (_selectedProduct != null)
            {
                RenderProductStatus(_selectedProduct.Model);
            }
            if (_selectedCategory != null)
            {
                RenderCategoryStatus(_selectedCategory.Model);
            }
        }
        catch (Exception ex)
        {
            UiLog.Error("ProductsWindow.RefreshStatus", ex);
        }
        finally
        {
            _refreshing = false;
        }
    }

    // Satırlar yeniden kullanılır ki seçim ve kaydırma konumu yenilemede kaybolmasın.
    private void Reconcile(IReadOnlyList<ProductManageView> incoming)
    {
        // Existing rows are indexed by Key with ordinal comparison; if two live rows share a key,
        // the later one wins.
        var existing = new Dictionary<string, ProductRowVm>(StringComparer.Ordinal);
        foreach (var row in _products)
        {
            existing[row.Key] = row;
        }

        // The target list is built in server order, and each live row can be reused at most once,
        // which the reused set tracks. For example, if two incoming models have key K and one live
        // row has K, the first model updates that row and the second gets a new row.
        var ordered = new List<ProductRowVm>(incoming.Count);
        var reused = new HashSet<ProductRowVm>();
        foreach (var model in incoming)
        {
            // The group name is null when the model has no group id or when that id is not in
            // _categoryNames.
            var categoryName = model.CategoryPublicId is { Length: > 0 } categoryId && _categoryNames.TryGetValue(categoryId, out var name)
                ? name
                : null;
            if (existing.TryGetValue(CatalogRowKey.Of(model), out var known) && reused.Add(known))
            {
                known.Update(model, categoryName);
                ordered.Add(known);
            }
            else
            {
                ordered.Add(new ProductRowVm(model, categoryName));
            }
        }
        // Sync applies the target order to the bound collection through removes, moves and inserts
        // instead of replacing its contents.
        Sync(_products, ordered);
    }

    /// <summary>
    /// Uses the same reuse-by-key scheme as the product overload, without the group-name lookup.
    /// </summary>
    private void Reconcile(IReadOnlyList<ProductCategoryManageView> incoming)
    {
        var existing = new Dictionary<string, CategoryRowVm>(StringComparer.Ordinal);
        foreach (var row in _categories)
        {
            existing[row.Key] = row;
        }

        var ordered = new List<CategoryRowVm>(incoming.Count);
        var reused = new HashSet<CategoryRowVm>();
        foreach (var model in incoming)
        {
            if (existing.TryGetValue(CatalogRowKey.Of(model), out var known) && reused.Add(known))
            {
                known.Update(model);
                ordered.Add(known);
            }
            else
            {
                ordered.Add(new CategoryRowVm(model));
            }
        }
        Sync(_categories, ordered);
    }

    /// <summary>
    /// Turns live into the same sequence as ordered. For example, with live [A,B,C] and ordered
    /// [C,A,D]: B is removed, giving [A,C]; C moves from 1 to 0, giving [C,A]; A is already at 1; D
    /// is inserted at 2, giving [C,A,D].
    /// </summary>
    private static void Sync<T>(ObservableCollection<T> live, List<T> ordered) where T : class
    {
        var keep = new HashSet<T>(ordered);
        // Removal runs backwards so that indexes not yet visited stay valid after each RemoveAt.
        for (var i = live.Count - 1; i >= 0; i--)
        {
            if (!keep.Contains(live[i]))
            {
                live.RemoveAt(i);
            }
        }

        // After removal, every live item is also in ordered. Placing each target index in turn
        // therefore leaves all positions before it final.
        for (var target = 0; target < ordered.Count; target++)
        {
            var current = live.IndexOf(ordered[target]);
            if (current < 0)
            {
                live.Insert(target, ordered[target]);
            }
            else if (current != target)
            {
                live.Move(current, target);
            }
        }
    }

    // ── Süzgeçler ─────────────────────────────────────────────────────────

    private void OnTabChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from the lists and combo boxes inside the tabs, so only
        // events raised by Tabs itself refresh the views.
        if (!_loaded || !ReferenceEquals(e.OriginalSource, Tabs))
        {
            return;
        }
        RefreshViews();
    }

    private void OnProductSearchChanged(object sender, TextChangedEventArgs e)
    {
        if (!_loaded)
        {
            return;
        }
        // Stop followed by Start restarts the 200 ms interval; both search boxes share this one
        // timer.
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    private void OnCategorySearchChanged(object sender, TextChangedEventArgs e)
    {
        if (!_loaded)
        {
            return;
        }
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    /// <summary>
    /// Dropdown filters refresh at once, without the debounce.
    /// </summary>
    private void OnProductFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loaded)
        {
            return;
        }
        RefreshViews();
    }

    private void CaptureFilters()
    {
        // Missing or unparsable tags fall back to showing active products in all sync states.
        _filterQuery = ProductSearch.Text ?? string.Empty;
        _filterCategoryPublicId = (ProductCategoryFilter.SelectedItem as ProductCategoryFilterVm)?.PublicId;
        _filterState = SelectedEnum(ProductStateFilterBox, ProductStateFilter.Active);
        _filterSync = SelectedEnum(ProductSyncFilter, TariffSyncFilter.All);
        _categoryQuery = CategorySearch.Text ?? string.Empty;
    }

    private void RefreshViews()
    {
        // Filters are captured before Refresh because the predicates read only the captured
        // fields.
        CaptureFilters();
        _productView?.Refresh();
        _categoryView?.Refresh();
        UpdateHints();
    }

    private bool FilterProductRow(object item)
    {
        if (item is not ProductRowVm row)
        {
            return false;
        }
        // Düzenlenmekte olan ürün süzgeçten düşmesin.
        if (ReferenceEquals(row, _selectedProduct) && IsProductFormOpen)
        {
            return true;
        }
        return ProductListFilter.Matches(row.Model, _filterQuery, _filterCategoryPublicId, _filterState, _filterSync, _categoryNames);
    }

    private bool FilterCategoryRow(object item)
    {
        if (item is not CategoryRowVm row)
        {
            return false;
        }
        // The group being edited stays visible even if it no longer matches the search.
        if (ReferenceEquals(row, _selectedCategory) && IsCategoryFormOpen)
        {
            return true;
        }
        // Groups are filtered by the search text alone; the state and sync filters are forced to
        // All.
        return ProductListFilter.Matches(row.Model, _categoryQuery, ProductStateFilter.All, TariffSyncFilter.All);
    }

    private void UpdateHints()
    {
        // Counts rows by enumerating the filtered view. For example, 40 products with 12 matching
        // give '12 / 40 ürün gösteriliyor', and 40 out of 40 give '40 ürün'.
        var shownProducts = _productView?.Cast<object>().Count() ?? 0;
        var totalProducts = _products.Count;
        ProductListHint.Text = totalProducts == 0
            ? "Ürün bulunamadı."
            : shownProducts < totalProducts
                ? $"{shownProducts} / {totalProducts} ürün gösteriliyor"
                : $"{totalProducts} ürün";
        // The empty pane says why nothing is shown: either the filters hide every row, or no
        // product has been picked yet.
        ProductEmptyText.Text = totalProducts > 0 && shownProducts == 0
            ? "Süzgeçlere uyan ürün yok."
            : "Soldan bir ürün seçin.";

        var shownCategories = _categoryView?.Cast<object>().Count() ?? 0;
        var totalCategories = _categories.Count;
        CategoryListHint.Text = totalCategories == 0
            ? "Ürün grubu bulunamadı."
            : shownCategories < totalCategories
                ? $"{shownCategories} / {totalCategories} grup gösteriliyor"
                : $"{totalCategories} grup";
    }

    /// <summary>
    /// The form's visibility serves as the 'form open' state used by the filters and the dirty
    /// checks.
    /// </summary>
    private bool IsProductFormOpen => ProductFormPane.Visibility == Visibility.Visible;

    private bool IsCategoryFormOpen => CategoryFormPane.Visibility == Visibility.Visible;

    // ── Ürün formu ────────────────────────────────────────────────────────

    private async void OnProductSelected(object sender, SelectionChangedEventArgs e)
    {
        // Ignores the event raised when code itself sets SelectedItem.
        if (_syncingSelection)
        {
            return;
        }
        // Clearing the selection or reselecting the current row does nothing.
        if (ProductList.SelectedItem is not ProductRowVm row || ReferenceEquals(row, _selectedProduct))
        {
            return;
        }
        // On Cancel, or when the save fails, the list snaps back to the previous row. After a
        // successful save the lists have been reloaded before the new row is taken.
        if ((IsProductDirty() || IsRecipeDirty()) && !await ConfirmLeaveProductAsync())
        {
            RestoreProductSelection(_selectedProduct);
            return;
        }

        // RestoreProductSelection keeps the list in step with the chosen row after the dialog and
        // any reload.
        _selectedProduct = row;
        _productId = row.Model.Id;
        RestoreProductSelection(row);
        PopulateProductForm(row.Model);
    }

    /// <summary>
    /// Sets the list selection without re-entering OnProductSelected; passing null clears it.
    /// </summary>
    private void RestoreProductSelection(ProductRowVm row)
    {
        _syncingSelection = true;
        ProductList.SelectedItem = row;
        _syncingSelection = false;
    }

    private async void OnNewProduct(object sender, RoutedEventArgs e)
    {
        if ((IsProductDirty() || IsRecipeDirty()) && !await ConfirmLeaveProductAsync())
        {
            return;
        }

        // A new product has no row and no Id. A null _productId makes the save a POST and keeps
        // recipe edits out.
        _selectedProduct = null;
        _productId = null;
        RestoreProductSelection(null);

        ProductFormTitle.Text = "Yeni Ürün";
        ProductFormSub.Text = "Kaydedildiğinde bu cihazda hemen geçerli olur, ardından cloud'a gönderilir.";
        ProductFormImage.Source = ProductImageCache.Get("Yeni Ürün", null);
        ProductFormPane.Visibility = Visibility.Visible;
        ProductEmptyPane.Visibility = Visibility.Collapsed;

        // A new product defaults to the group picked in the list filter, or else to the first
        // active group.
        var draft = ProductFormDraft.NewDefault(_filterCategoryPublicId ?? FirstActiveCategoryPublicId());
        WriteProductForm(draft);
        // The baseline is read back from the controls rather than taken from the draft. This way,
        // adjustments made while writing, such as a combo falling back to its first item, don't
        // count as edits.
        _productOriginal = ReadProductForm();
        // The recipe is emptied along with a matching empty baseline, so IsRecipeDirty starts out
        // false.
        _recipe.Clear();
        _recipeOriginal = new List<RecipeLineVm>();
        RenderNewProductStatus();
        FormProductName.Focus();
    }

    private string FirstActiveCategoryPublicId()
    {
        // Prefers an active group with a PublicId, then any group that has one; the result is null
        // when no group has a PublicId.
        return _categoryModels.FirstOrDefault(c => c.IsActive && c.PublicId is { Length: > 0 })?.PublicId
               ?? _categoryModels.FirstOrDefault(c => c.PublicId is { Length: > 0 })?.PublicId;
    }

    private void PopulateProductForm(ProductManageView model)
    {
        ProductFormPane.Visibility = Visibility.Visible;
        ProductEmptyPane.Visibility = Visibility.Collapsed;
        ProductFormTitle.Text = model.Name;
        ProductFormSub.Text = model.Barcode is { Length: > 0 } barcode ? "Barkod " + barcode : "Barkodsuz ürün";
        // The image is looked up by product name and group name; the group name is null when the
        // product's group is not among the loaded categories.
        ProductFormImage.Source = ProductImageCache.Get(
            model.Name,
            _categoryModels.FirstOrDefault(c => c.PublicId == model.CategoryPublicId)?.Name);

        // The baseline is read back from the controls for the same reason as in OnNewProduct.
        WriteProductForm(ProductFormDraft.From(model));
        _productOriginal = ReadProductForm();

        _recipe.Clear();
        // Lines without a component PublicId are skipped. Component names come from the loaded
        // product rows.
        foreach (var line in model.Recipe.Where(l => l.ComponentPublicId.Length > 0))
        {
            _recipe.Add(new RecipeLineVm(line.ComponentPublicId, ComponentName(line.ComponentPublicId), line.Quantity));
        }
        // The snapshot holds the same line objects, so any added or removed line shows up as a
        // difference.
        _recipeOriginal = _recipe.ToList();

        RenderStock(model);
        RenderProductStatus(model);
        // Component options are rebuilt after _productId is set, so the product itself is left out
        // of them.
        RefreshComponentOptions();
        ProductFormScroll.ScrollToTop();
    }

    private void WriteProductForm(ProductFormDraft draft)
    {
        // While this flag is set, the control writes below cannot make the form look dirty.
        _populatingForm = true;
        FormProductName.Text = draft.Name;
        FormProductPrice.Text = draft.Price;
        FormProductCost.Text = draft.Cost;
        FormProductTaxRate.Text = draft.TaxRate;
        FormProductBarcode.Text = draft.Barcode;
        FormProductDescription.Text = draft.Description;
        FormProductMinStock.Text = draft.MinStock;
        FormProductSortOrder.Text = draft.SortOrder;
        FormProductActive.IsChecked = draft.IsActive;
        FormProductTracksStock.IsChecked = draft.TracksStock;
        FormProductIsIngredient.IsChecked = draft.IsIngredient;
        // SelectByTag picks the first item when no item carries the tag.
        SelectByTag(FormProductUnit, draft.Unit);
        SelectByTag(FormProductPrepStation, draft.PrepStation);

        // Pasif gruplar listelenmez; ürün zaten pasif bir gruptaysa o grup işaretlenerek kalır.
        var categories = _categoryModels
            .Where(c => c.PublicId is { Length: > 0 })
            .Where(c => c.IsActive || c.PublicId == draft.CategoryPublicId)
            .Select(c => new ProductCategoryPickVm(c.PublicId, c.IsActive ? c.Name : c.Name + " (pasif)", c.IsActive))
            .ToList();
        // If the draft's group is not in this list, SelectedItem becomes null and ReadProductForm
        // then reports an empty group id.
        FormProductCategory.ItemsSource = categories;
        FormProductCategory.SelectedItem = categories.FirstOrDefault(o => o.PublicId == draft.CategoryPublicId);

        ClearProductError();
        _populatingForm = false;
    }

    private ProductFormDraft ReadProductForm()
    {
        // Null texts become empty strings and unselected combos use their fallback tags, so the
        // draft's text fields are never null.
        return new ProductFormDraft
        {
            Name = FormProductName.Text ?? string.Empty,
            CategoryPublicId = (FormProductCategory.SelectedItem as ProductCategoryPickVm)?.PublicId ?? string.Empty,
            Price = FormProductPrice.Text ?? string.Empty,
            Cost = FormProductCost.Text ?? string.Empty,
            TaxRate = FormProductTaxRate.Text ?? string.Empty,
            Barcode = FormProductBarcode.Text ?? string.Empty,
            Description = FormProductDescription.Text ?? string.Empty,
            Unit = SelectedTag(FormProductUnit, "adet"),
            IsIngredient = FormProductIsIngredient.IsChecked == true,
            TracksStock = FormProductTracksStock.IsChecked == true,
            MinStock = FormProductMinStock.Text ?? string.Empty,
            IsActive = FormProductActive.IsChecked == true,
            PrepStation = SelectedTag(FormProductPrepStation, "none"),
            SortOrder = FormProductSortOrder.Text ?? string.Empty,
        };
    }

    private bool IsProductDirty()
    {
        // The form counts as dirty only when it is open, is not being written, has a baseline and
        // differs from that baseline; SameAs decides what counts as a difference.
        return IsProductFormOpen
               && !_populatingForm
               && _productOriginal is { } original
               && !ReadProductForm().SameAs(original);
    }

    private void RenderStock(ProductManageView model)
    {
        // A stock row from the stock endpoint takes precedence over the product's own flag. For
        // example, 12.5 formatted with tr-TR and '0.###' shows as '12,5' followed by the unit
        // label.
        if (_stock.TryGetValue(model.Id, out var stock))
        {
            ProductStockText.Text = stock.TracksStock
                ? stock.Stock.ToString("0.###", Tr) + " " + ProductFormats.UnitLabel(model.Unit)
                : "Stok takibi kapalı";
            return;
        }
        // With no stock row for this Id, a tracked product shows a dash.
        ProductStockText.Text = model.TracksStock ? "—" : "Stok takibi kapalı";
    }

    private void RenderProductStatus(ProductManageView model)
    {
        // The status text is the sync description and its explanation, plus notes for inactive and
        // local-only products, all joined with ' · '.
        var parts = new List<string>
        {
            CatalogSyncLabels.Describe(model.SyncState),
            CatalogSyncLabels.Explain(model.SyncState),
        };
        if (!model.IsActive)
        {
            parts.Add("Bu ürün pasif; menüde gösterilmez.");
        }
        if (model.LocalOnly)
        {
            parts.Add("Yerel değişiklik: yalnızca bu cihazda oluşturuldu.");
        }
        ProductStatusText.Text = string.Join(" · ", parts);
        PaintStatus(ProductStatusStrip, ProductStatusIcon, model.SyncState);

        // The conflict button needs manage permission, the 'conflict' state and an open conflict
        // Id. The retry button needs manage permission and the 'failed' state.
        BtnProductConflict.Visibility = CanManage && model.SyncState == "conflict" && model.OpenConflictId.HasValue
            ? Visibility.Visible
            : Visibility.Collapsed;
        BtnProductRetry.Visibility = CanManage && model.SyncState == "failed" ? Visibility.Visible : Visibility.Collapsed;
        BtnProductToggleActive.Content = model.IsActive ? "Pasife Al" : "Aktif Et";
        // Re-enables the buttons that RenderNewProductStatus disabled for an unsaved product.
        BtnProductToggleActive.IsEnabled = true;
        BtnRecipeSave.IsEnabled = true;
        ProductStockCard.Visibility = Visibility.Visible;
    }

    private void RenderNewProductStatus()
    {
        ProductStatusText.Text = "Yeni ürün · Kaydedildiğinde bu cihazda hemen geçerli olur, ardından cloud'a gönderilir.";
        PaintStatus(ProductStatusStrip, ProductStatusIcon, "pending");
        BtnProductConflict.Visibility = Visibility.Collapsed;
        BtnProductRetry.Visibility = Visibility.Collapsed;
        BtnProductToggleActive.IsEnabled = false;
        BtnRecipeSave.IsEnabled = false;
        ProductStockCard.Visibility = Visibility.Collapsed;
        RecipeHint.Text = "Reçete, ürün kaydedildikten sonra düzenlenebilir.";
    }

    private static void PaintStatus(Border strip, Wpf.Ui.Controls.SymbolIcon icon, string syncState)
    {
        // The values are resource keys, applied with SetResourceReference so the brushes follow
        // resource changes. Any state not listed, including null, gets the neutral checkmark look.
        var (foreground, background, border, symbol) = syncState switch
        {
            "conflict" => ("StExpired", "DangerSoft", "DangerLine", Wpf.Ui.Controls.SymbolRegular.Warning24),
            "failed" => ("StWarn", "WarnSoft", "WarnLine", Wpf.Ui.Controls.SymbolRegular.Warning24),
            "syncing" => ("Primary", "PrimaryTint", "PrimaryLine", Wpf.Ui.Controls.SymbolRegular.ArrowSync24),
            "pending" => ("Ink3", "Surface2", "Stroke", Wpf.Ui.Controls.SymbolRegular.Clock24),
            _ => ("Ink3", "Surface2", "Stroke", Wpf.Ui.Controls.SymbolRegular.CheckmarkCircle24),
        };
        icon.SetResourceReference(Wpf.Ui.Controls.IconElement.ForegroundProperty, foreground);
        strip.SetResourceReference(Border.BackgroundProperty, background);
        strip.SetResourceReference(Border.BorderBrushProperty, border);
        icon.Symbol = symbol;
    }

    private async void OnProductSave(object sender, RoutedEventArgs e)
    {
        await TrySaveProductAsync();
    }

    /// <summary>
    /// Returns whether the save went through, so ConfirmLeaveProductAsync continues only after a
    /// success.
    /// </summary>
    private async Task<bool> TrySaveProductAsync()
    {
        if (_busy || !CanManage)
        {
            return false;
        }

        // Parse validates the form text. On failure, the distinct messages are shown one per line
        // and focus moves to the field of the first error.
        var result = ReadProductForm().Parse();
        if (!result.Ok)
        {
            ShowProductError(string.Join("\n", result.Errors.Select(err => err.Message).Distinct()));
            FocusProductField(result.Errors[0].Field);
            return false;
        }

        _busy = true;
        BtnProductSave.IsEnabled = false;
        // The button caption is restored in finally, whatever the outcome.
        var savedContent = BtnProductSave.Content;
        BtnProductSave.Content = "Kaydediliyor…";
        ClearProductError();
        try
        {
            // An existing product is updated with PUT on its Id; a new one is created with POST.
            var response = _productId is long id
                ? await _http.PutAsJsonAsync($"/api/local/products/{id}", result.Draft, Json)
                : await _http.PostAsJsonAsync("/api/local/products", result.Draft, Json);
            if (!response.IsSuccessStatusCode)
            {
                ShowProductError(await ReadErrorAsync(response));
                return false;
            }

            // The saved model is used only to find its row again after the full reload.
            var saved = await response.Content.ReadFromJsonAsync<ProductManageView>(Json);
            await ReloadAndSelectProductAsync(saved);
            return true;
        }
        catch (Exception ex)
        {
            UiLog.Error("ProductsWindow.SaveProduct", ex);
            ShowProductError("Kaydedilemedi — Core çalışıyor mu?");
            return false;
        }
        finally
        {
            _busy = false;
            BtnProductSave.IsEnabled = true;
            BtnProductSave.Content = savedContent;
        }
    }

    private void FocusProductField(string field)
    {
        // The field names match those reported by Parse; an unknown name leaves focus where it
        // was.
        Control target = field switch
        {
            "name" => FormProductName,
            "categoryPublicId" => FormProductCategory,
            "price" => FormProductPrice,
            "cost" => FormProductCost,
            "taxRate" => FormProductTaxRate,
            "barcode" => FormProductBarcode,
            "description" => FormProductDescription,
            "unit" => FormProductUnit,
            "minStock" => FormProductMinStock,
            "prepStation" => FormProductPrepStation,
            "sortOrder" => FormProductSortOrder,
            _ => null,
        };
        target?.Focus();
    }

    private async Task ReloadAndSelectProductAsync(ProductManageView saved)
    {
        // The reload runs before the null check, so a save whose body can't be read still
        // refreshes the lists.
        await LoadAllAsync();
        if (saved == null)
        {
            return;
        }

        var key = CatalogRowKey.Of(saved);
        // The row is found by key first, then by Id when no row has the saved key.
        var row = _products.FirstOrDefault(r => r.Key == key)
                  ?? _products.FirstOrDefault(r => r.Model.Id == saved.Id);
        if (row == null)
        {
            return;
        }

        _selectedProduct = row;
        _productId = row.Model.Id;
        RestoreProductSelection(row);
        PopulateProductForm(row.Model);
    }

    private void OnProductCancel(object sender, RoutedEventArgs e)
    {
        // With unsaved changes, Cancel asks once; answering No keeps the edits.
        if ((IsProductDirty() || IsRecipeDirty())
            && MessageBox.Show(
                "Kaydedilmemiş değişiklikler var.\n\nDeğişiklikleri atmak istediğinize emin misiniz?",
                "Değişiklikleri at",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // For an existing product, the controls and the recipe are rewritten from its model. For a
        // new product, the form closes and its baseline is dropped.
        if (_selectedProduct is { } row)
        {
            PopulateProductForm(row.Model);
            return;
        }

        _productOriginal = null;
        ProductFormPane.Visibility = Visibility.Collapsed;
        ProductEmptyPane.Visibility = Visibility.Visible;
    }

    private async void OnProductToggleActive(object sender, RoutedEventArgs e)
    {
        var row = _selectedProduct;
        if (row == null || _busy || !CanManage)
        {
            return;
        }

        var model = row.Model;
        // Only deactivation asks for confirmation; activation proceeds directly.
        if (model.IsActive
            && MessageBox.Show(
                "'" + model.Name + "' pasife alınacak.\n\nMenüde artık görünmeyecek. Geçmiş satışlar ve stok kaydı etkilenmez.\n\nDevam edilsin mi?",
                "Ürünü pasife al",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // The action is chosen from the current model and posted with no body.
        var action = model.IsActive ? "deactivate" : "activate";
        await PostProductActionAsync($"/api/local/products/{model.Id}/{action}");
    }

    private async void OnProductRetry(object sender, RoutedEventArgs e)
    {
        var row = _selectedProduct;
        if (row == null || _busy || !CanManage)
        {
            return;
        }
        await PostProductActionAsync($"/api/local/products/{row.Model.Id}/retry-sync");
    }

    private async Task PostProductActionAsync(string url)
    {
        // On success, _busy is cleared before the reload; finally clears it again on every path.
        _busy = true;
        try
        {
            var response = await _http.PostAsync(url, null);
            if (!response.IsSuccessStatusCode)
            {
                ShowProductError(await ReadErrorAsync(response));
                return;
            }

            var saved = await response.Content.ReadFromJsonAsync<ProductManageView>(Json);
            _busy = false;
            await ReloadAndSelectProductAsync(saved);
        }
        catch (Exception ex)
        {
            UiLog.Error("ProductsWindow.ProductAction", ex);
            ShowProductError("İşlem tamamlanamadı — Core çalışıyor mu?");
        }
        finally
        {
            _busy = false;
        }
    }

    private async void OnProductConflict(object sender, RoutedEventArgs e)
    {
        // Requires an open conflict Id on the selected row and no operation in progress.
        if (_busy || _selectedProduct is not { } row || row.Model.OpenConflictId is not long conflictId)
        {
            return;
        }
        // When the conflict is resolved, the model captured here is used to find the row again by
        // its key or Id.
        await ShowConflictAsync(conflictId, () => ReloadAndSelectProductAsync(row.Model));
    }

    private async Task ShowConflictAsync(long conflictId, Func<Task> reload)
    {
        var dialog = new CatalogConflictDialog(conflictId)
        {
            Owner = this,
            StationToken = StationToken,
            Permissions = Permissions,
            CategoryNames = _categoryNames,
        };

        // _busy stays set while the modal dialog is open. Timer ticks still run during ShowDialog,
        // but they skip the refresh, and other saves are refused.
        _busy = true;
        bool resolved;
        try
        {
            dialog.ShowDialog();
            resolved = dialog.Resolved;
        }
        finally
        {
            _busy = false;
        }

        // The lists reload only when the dialog reports that the conflict was resolved.
        if (resolved)
        {
            await reload();
        }
    }

    /// <summary>
    /// Returns true when the caller may leave the form, either after discarding or after every
    /// needed save succeeded.
    /// </summary>
    private async Task<bool> ConfirmLeaveProductAsync()
    {
        var choice = MessageBox.Show(
            "Kaydedilmemiş değişiklikler var.\n\nEvet: kaydet ve devam et\nHayır: değişiklikleri at\nİptal: formda kal",
            "Kaydedilmemiş değişiklikler",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Warning);
        if (choice == MessageBoxResult.Cancel)
        {
            return false;
        }
        // Discard: a null baseline makes IsProductDirty false and a fresh recipe snapshot makes
        // IsRecipeDirty false, without touching the controls.
        if (choice == MessageBoxResult.No)
        {
            _productOriginal = null;
            _recipeOriginal = _recipe.ToList();
            return true;
        }

        // The product is saved before the recipe. A successful product save reloads the form from
        // the server, which resets the recipe to its saved state, so the pending recipe lines are
        // captured first and put back before the recipe is saved.
        var recipeDirty = IsRecipeDirty();
        var pendingRecipe = _recipe.ToList();
        // The product save is skipped when only the recipe has changed.
        var ok = !IsProductDirty() || await TrySaveProductAsync();
        if (ok && recipeDirty)
        {
            _recipe.Clear();
            foreach (var line in pendingRecipe)
            {
                _recipe.Add(line);
            }
            ok = await TrySaveRecipeAsync();
        }
        return ok;
    }

    // ── Reçete ────────────────────────────────────────────────────────────

    private bool IsRecipeDirty()
    {
        // No recipe is tracked for a closed form or an unsaved product. Otherwise, a change in
        // length or any position whose line differs from the snapshot under != counts as dirty, so
        // reordering alone counts too.
        if (!IsProductFormOpen || _productId is null)
        {
            return false;
        }
        return _recipe.Count != _recipeOriginal.Count
               || _recipe.Where((line, index) => line != _recipeOriginal[index]).Any();
    }

    private string ComponentName(string publicId)
    {
        // Looks up the component among the loaded products, ignoring case; an unknown id gets a
        // placeholder name.
        return _products.FirstOrDefault(p => string.Equals(p.Model.PublicId, publicId, StringComparison.OrdinalIgnoreCase))?.Model.Name
               ?? "(bilinmeyen bileşen)";
    }

    private void OnRecipeFilterChanged(object sender, RoutedEventArgs e)
    {
        RefreshComponentOptions();
    }

    private void RefreshComponentOptions()
    {
        // Options leave out rows without a PublicId as well as the open product itself.
        // Ingredients come first, then names in current-culture order, and the checkbox limits the
        // list to ingredients.
        var onlyIngredients = RecipeOnlyIngredients.IsChecked == true;
        var options = _products
            .Select(p => p.Model)
            .Where(p => p.PublicId is { Length: > 0 })
            .Where(p => _productId is not long currentId || p.Id != currentId)
            .Where(p => !onlyIngredients || p.IsIngredient)
            .OrderByDescending(p => p.IsIngredient)
            .ThenBy(p => p.Name, StringComparer.CurrentCulture)
            .Select(p => new RecipeComponentVm(p.PublicId, p.IsIngredient ? p.Name + " · malzeme" : p.Name, p.IsIngredient))
            .ToList();
        RecipeComponent.ItemsSource = options;
    }

    private void OnRecipeAdd(object sender, RoutedEventArgs e)
    {
        if (!CanManage)
        {
            return;
        }
        if (RecipeComponent.SelectedItem is not RecipeComponentVm component)
        {
            ShowProductError("Reçeteye eklenecek bileşeni seçin.");
            return;
        }
        // The quantity is read with the money parser and must be at least 0.001. A component may
        // appear only once, compared ignoring case.
        if (!TariffFormDraft.TryMoney(RecipeQuantity.Text, out var quantity) || quantity < 0.001m)
        {
            ShowProductError("Reçete miktarı en az 0,001 olmalı.");
            return;
        }
        if (_recipe.Any(l => string.Equals(l.ComponentPublicId, component.PublicId, StringComparison.OrdinalIgnoreCase)))
        {
            ShowProductError("Aynı bileşen reçetede iki kez yer alamaz.");
            return;
        }

        // The line is added locally only; it reaches the server with the recipe save.
        _recipe.Add(new RecipeLineVm(component.PublicId, ComponentName(component.PublicId), quantity));
        RecipeQuantity.Text = string.Empty;
        RecipeComponent.SelectedItem = null;
        ClearProductError();
    }

    private void OnRecipeRemove(object sender, RoutedEventArgs e)
    {
        // The line to remove comes from the Tag of the clicked element.
        if (!CanManage || sender is not FrameworkElement { Tag: RecipeLineVm line })
        {
            return;
        }
        _recipe.Remove(line);
    }

    private async void OnRecipeSave(object sender, RoutedEventArgs e)
    {
        await TrySaveRecipeAsync();
    }

    private async Task<bool> TrySaveRecipeAsync()
    {
        // Requires a saved product; a new product cannot save a recipe.
        if (_busy || !CanManage || _productId is not long productId)
        {
            return false;
        }

        _busy = true;
        BtnRecipeSave.IsEnabled = false;
        ClearProductError();
        try
        {
            // The body carries the whole recipe. With the Web options it serialises as 'lines',
            // each holding 'componentPublicId' and 'quantity'.
            var body = new
            {
                Lines = _recipe.Select(l => new { l.ComponentPublicId, l.Quantity }).ToList(),
            };
            var response = await _http.PostAsJsonAsync($"/api/local/products/{productId}/recipe", body, Json);
            if (!response.IsSuccessStatusCode)
            {
                ShowProductError(await ReadErrorAsync(response));
                return false;
            }

            // The returned product is used only to find and reopen its row after the reload.
            var saved = await response.Content.ReadFromJsonAsync<ProductManageView>(Json);
            _busy = false;
            await ReloadAndSelectProductAsync(saved);
            return true;
        }
        catch (Exception ex)
        {
            UiLog.Error("ProductsWindow.SaveRecipe", ex);
            ShowProductError("Reçete kaydedilemedi — Core çalışıyor mu?");
            return false;
        }
        finally
        {
            _busy = false;
            BtnRecipeSave.IsEnabled = true;
        }
    }

    // ── Ürün grubu formu ──────────────────────────────────────────────────

    private async void OnCategorySelected(object sender, SelectionChangedEventArgs e)
    {
        // Follows the same flow as product selection, with the selection guard written inline.
        if (_syncingSelection || CategoryList.SelectedItem is not CategoryRowVm row)
        {
            return;
        }
        if (ReferenceEquals(row, _selectedCategory))
        {
            return;
        }
        // On Cancel, or when the save fails, the list reselects the previous group.
        if (IsCategoryDirty() && !await ConfirmLeaveCategoryAsync())
        {
            _syncingSelection = true;
            CategoryList.SelectedItem = _selectedCategory;
            _syncingSelection = false;
            return;
        }

        _selectedCategory = row;
        _categoryId = row.Model.Id;
        _syncingSelection = true;
        CategoryList.SelectedItem = row;
        _syncingSelection = false;
        PopulateCategoryForm(row.Model);
    }

    private async void OnNewCategory(object sender, RoutedEventArgs e)
    {
        if (IsCategoryDirty() && !await ConfirmLeaveCategoryAsync())
        {
            return;
        }

        _selectedCategory = null;
        _categoryId = null;
        _syncingSelection = true;
        CategoryList.SelectedItem = null;
        _syncingSelection = false;

        CategoryFormPane.Visibility = Visibility.Visible;
        CategoryEmptyPane.Visibility = Visibility.Collapsed;
        CategoryFormTitle.Text = "Yeni Ürün Grubu";
        CategoryFormSub.Text = "Kaydedildiğinde bu cihazda hemen geçerli olur, ardından cloud'a gönderilir.";
        // The baseline is read back from the controls, as for products. The toggle stays disabled
        // until the group exists.
        WriteCategoryForm(ProductCategoryFormDraft.NewDefault());
        _categoryOriginal = ReadCategoryForm();

        CategoryStatusText.Text = "Yeni grup · Kaydedildiğinde bu cihazda hemen geçerli olur, ardından cloud'a gönderilir.";
        PaintStatus(CategoryStatusStrip, CategoryStatusIcon, "pending");
        BtnCategoryConflict.Visibility = Visibility.Collapsed;
        BtnCategoryRetry.Visibility = Visibility.Collapsed;
        BtnCategoryToggleActive.IsEnabled = false;
        FormCategoryName.Focus();
    }

    private void PopulateCategoryForm(ProductCategoryManageView model)
    {
        CategoryFormPane.Visibility = Visibility.Visible;
        CategoryEmptyPane.Visibility = Visibility.Collapsed;
        CategoryFormTitle.Text = model.Name;
        // The subtitle shows the sort order and the active-state label.
        CategoryFormSub.Text = $"Sıra {model.SortOrder} · {ProductFormats.StateLabel(model.IsActive)}";
        WriteCategoryForm(ProductCategoryFormDraft.From(model));
        _categoryOriginal = ReadCategoryForm();
        RenderCategoryStatus(model);
    }

    private void WriteCategoryForm(ProductCategoryFormDraft draft)
    {
        // Uses the same guard as WriteProductForm, so the dirty checks stay false while these
        // controls are written.
        _populatingForm = true;
        FormCategoryName.Text = draft.Name;
        FormCategorySortOrder.Text = draft.SortOrder;
        FormCategoryActive.IsChecked = draft.IsActive;
        ClearCategoryError();
        _populatingForm = false;
    }

    private ProductCategoryFormDraft ReadCategoryForm()
    {
        return new ProductCategoryFormDraft
        {
            Name = FormCategoryName.Text ?? string.Empty,
            SortOrder = FormCategorySortOrder.Text ?? string.Empty,
            IsActive = FormCategoryActive.IsChecked == true,
        };
    }

    private bool IsCategoryDirty()
    {
        // Follows the same rule as IsProductDirty, without a recipe part.
        return IsCategoryFormOpen
               && !_populatingForm
               && _categoryOriginal is { } original
               && !ReadCategoryForm().SameAs(original);
    }

    private void RenderCategoryStatus(ProductCategoryManageView model)
    {
        var parts = new List<string>
        {
            CatalogSyncLabels.Describe(model.SyncState),
            CatalogSyncLabels.Explain(model.SyncState),
        };
        if (!model.IsActive)
        {
            parts.Add("Bu grup pasif; menüde gösterilmez.");
        }
        if (model.LocalOnly)
        {
            parts.Add("Yerel değişiklik: yalnızca bu cihazda oluşturuldu.");
        }
        CategoryStatusText.Text = string.Join(" · ", parts);
        PaintStatus(CategoryStatusStrip, CategoryStatusIcon, model.SyncState);

        // Button rules match the product status strip; there are no stock or recipe parts.
        BtnCategoryConflict.Visibility = CanManage && model.SyncState == "conflict" && model.OpenConflictId.HasValue
            ? Visibility.Visible
            : Visibility.Collapsed;
        BtnCategoryRetry.Visibility = CanManage && model.SyncState == "failed" ? Visibility.Visible : Visibility.Collapsed;
        BtnCategoryToggleActive.Content = model.IsActive ? "Pasife Al" : "Aktif Et";
        BtnCategoryToggleActive.IsEnabled = true;
    }

    private async void OnCategorySave(object sender, RoutedEventArgs e)
    {
        await TrySaveCategoryAsync();
    }

    private async Task<bool> TrySaveCategoryAsync()
    {
        if (_busy || !CanManage)
        {
            return false;
        }

        // The first validation error focuses the name box when it concerns 'name', and the
        // sort-order box otherwise.
        var result = ReadCategoryForm().Parse();
        if (!result.Ok)
        {
            ShowCategoryError(string.Join("\n", result.Errors.Select(err => err.Message).Distinct()));
            (result.Errors[0].Field == "name" ? FormCategoryName : FormCategorySortOrder).Focus();
            return false;
        }

        _busy = true;
        BtnCategorySave.IsEnabled = false;
        ClearCategoryError();
        try
        {
            // PUT for an existing group Id, POST for a new group.
            var response = _categoryId is long id
                ? await _http.PutAsJsonAsync($"/api/local/product-categories/{id}", result.Draft, Json)
                : await _http.PostAsJsonAsync("/api/local/product-categories", result.Draft, Json);
            if (!response.IsSuccessStatusCode)
            {
                ShowCategoryError(await ReadErrorAsync(response));
                return false;
            }

            var saved = await response.Content.ReadFromJsonAsync<ProductCategoryManageView>(Json);
            _busy = false;
            await ReloadAndSelectCategoryAsync(saved);
            return true;
        }
        catch (Exception ex)
        {
            UiLog.Error("ProductsWindow.SaveCategory", ex);
            ShowCategoryError("Kaydedilemedi — Core çalışıyor mu?");
            return false;
        }
        finally
        {
            _busy = false;
            BtnCategorySave.IsEnabled = true;
        }
    }

    private async Task ReloadAndSelectCategoryAsync(ProductCategoryManageView saved)
    {
        // Reloads everything, because group names also appear in product captions and pickers.
        await LoadAllAsync();
        if (saved == null)
        {
            return;
        }

        var key = CatalogRowKey.Of(saved);
        var row = _categories.FirstOrDefault(r => r.Key == key)
                  ?? _categories.FirstOrDefault(r => r.Model.Id == saved.Id);
        if (row == null)
        {
            return;
        }

        _selectedCategory = row;
        _categoryId = row.Model.Id;
        _syncingSelection = true;
        CategoryList.SelectedItem = row;
        _syncingSelection = false;
        PopulateCategoryForm(row.Model);
    }

    private void OnCategoryCancel(object sender, RoutedEventArgs e)
    {
        // Uses the same discard prompt as the product form. With no selected group, the form
        // closes.
        if (IsCategoryDirty()
            && MessageBox.Show(
                "Kaydedilmemiş değişiklikler var.\n\nDeğişiklikleri atmak istediğinize emin misiniz?",
                "Değişiklikleri at",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        if (_selectedCategory is { } row)
        {
            PopulateCategoryForm(row.Model);
            return;
        }

        _categoryOriginal = null;
        CategoryFormPane.Visibility = Visibility.Collapsed;
        CategoryEmptyPane.Visibility = Visibility.Visible;
    }

    private async void OnCategoryToggleActive(object sender, RoutedEventArgs e)
    {
        var row = _selectedCategory;
        if (row == null || _busy || !CanManage)
        {
            return;
        }

        var model = row.Model;
        // Only deactivation asks for confirmation.
        if (model.IsActive
            && MessageBox.Show(
                "'" + model.Name + "' grubu pasife alınacak.\n\nGrup ve içindeki ürünler menüde görünmez. Kayıtlar silinmez.\n\nDevam edilsin mi?",
                "Grubu pasife al",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        var action = model.IsActive ? "deactivate" : "activate";
        await PostCategoryActionAsync($"/api/local/product-categories/{model.Id}/{action}");
    }

    private async void OnCategoryRetry(object sender, RoutedEventArgs e)
    {
        var row = _selectedCategory;
        if (row == null || _busy || !CanManage)
        {
            return;
        }
        await PostCategoryActionAsync($"/api/local/product-categories/{row.Model.Id}/retry-sync");
    }

    private async Task PostCategoryActionAsync(string url)
    {
        // Busy handling matches PostProductActionAsync.
        _busy = true;
        try
        {
            var response = await _http.PostAsync(url, null);
            if (!response.IsSuccessStatusCode)
            {
                ShowCategoryError(await ReadErrorAsync(response));
                return;
            }

            var saved = await response.Content.ReadFromJsonAsync<ProductCategoryManageView>(Json);
            _busy = false;
            await ReloadAndSelectCategoryAsync(saved);
        }
        catch (Exception ex)
        {
            UiLog.Error("ProductsWindow.CategoryAction", ex);
            ShowCategoryError("İşlem tamamlanamadı — Core çalışıyor mu?");
        }
        finally
        {
            _busy = false;
        }
    }

    private async void OnCategoryConflict(object sender, RoutedEventArgs e)
    {
        if (_busy || _selectedCategory is not { } row || row.Model.OpenConflictId is not long conflictId)
        {
            return;
        }
        await ShowConflictAsync(conflictId, () => ReloadAndSelectCategoryAsync(row.Model));
    }

    /// <summary>
    /// Groups have no recipe, so Yes simply returns the result of the category save.
    /// </summary>
    private async Task<bool> ConfirmLeaveCategoryAsync()
    {
        var choice = MessageBox.Show(
            "Kaydedilmemiş değişiklikler var.\n\nEvet: kaydet ve devam et\nHayır: değişiklikleri at\nİptal: formda kal",
            "Kaydedilmemiş değişiklikler",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Warning);
        if (choice == MessageBoxResult.Cancel)
        {
            return false;
        }
        if (choice == MessageBoxResult.No)
        {
            _categoryOriginal = null;
            return true;
        }
        return await TrySaveCategoryAsync();
    }

    // ── Yardımcılar ───────────────────────────────────────────────────────

    private void ShowProductError(string message)
    {
        ProductErrorText.Text = message;
        ProductErrorPanel.Visibility = Visibility.Visible;
    }

    private void ClearProductError()
    {
        ProductErrorText.Text = string.Empty;
        ProductErrorPanel.Visibility = Visibility.Collapsed;
    }

    private void ShowCategoryError(string message)
    {
        CategoryErrorText.Text = message;
        CategoryErrorPanel.Visibility = Visibility.Visible;
    }

    private void ClearCategoryError()
    {
        CategoryErrorText.Text = string.Empty;
        CategoryErrorPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// A 403 gets a fixed permission message. Otherwise the body's string 'error' property is used
    /// when it is present and non-empty, and any read or parse failure, including a non-string
    /// 'error', falls through to the generic message.
    /// </summary>
    private static async Task<string> ReadErrorAsync(HttpResponseMessage response)
    {
        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            return "Bu işlem için yetkiniz yok.";
        }
        try
        {
            var body = await response.Content.ReadFromJsonAsync<JsonElement>(Json);
            if (body.ValueKind == JsonValueKind.Object
                && body.TryGetProperty("error", out var error)
                && error.GetString() is { Length: > 0 } message)
            {
                return message;
            }
        }
        catch
        {
        }
        return "İşlem tamamlanamadı. Lütfen tekrar deneyin.";
    }

    private static string SelectedTag(ComboBox box, string fallback)
    {
        // Returns the selected item's string Tag, or the fallback when nothing is selected or the
        // tag isn't a string.
        return (box.SelectedItem as ComboBoxItem)?.Tag as string ?? fallback;
    }

    private static void SelectByTag(ComboBox box, string tag)
    {
        // Selects the first item whose Tag equals the value; with no match, index 0 is selected.
        foreach (var item in box.Items.OfType<ComboBoxItem>())
        {
            if (item.Tag as string == tag)
            {
                box.SelectedItem = item;
                return;
            }
        }
        box.SelectedIndex = 0;
    }

    private static TEnum SelectedEnum<TEnum>(ComboBox box, TEnum fallback) where TEnum : struct, Enum
    {
        // Parses the selected item's Tag as an enum value; no selection, a missing tag or an
        // unknown name gives the fallback.
        return Enum.TryParse<TEnum>((box.SelectedItem as ComboBoxItem)?.Tag as string, out var value)
            ? value
            : fallback;
    }
}
