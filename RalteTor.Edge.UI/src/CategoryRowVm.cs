/*
 * Wraps a category model for list display, deriving its key, subtitle, badges, tooltip and badge
 * visibility from the current Model on every read. Update stores a new model and raises change
 * notices for all six derived properties only when a display field differs.
 */
using System.ComponentModel;
using System.Windows;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

public sealed class CategoryRowVm : INotifyPropertyChanged
{
    public CategoryRowVm(ProductCategoryManageView model) { Model = model; }
    public ProductCategoryManageView Model { get; private set; }
    public string Key => CatalogRowKey.Of(Model);
    public string Name => Model.Name;
    public string ListSubtitle => ProductFormats.ListSubtitle(Model);
    public IReadOnlyList<CatalogBadge> Badges => CatalogBadges.Derive(Model);
    public string? Tooltip => CatalogBadges.Tooltip(Model);
    public Visibility BadgeVisibility => Badges.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    public event PropertyChangedEventHandler? PropertyChanged;
    public void Update(ProductCategoryManageView model)
    {
        // Compare before assigning, because afterwards Model already holds the new value. The new
        // model is stored even when nothing visible changed.
        bool changed = !SameDisplay(Model, model);
        Model = model;
        if (!changed) return;
        foreach (string p in new[] { nameof(Key), nameof(Name), nameof(ListSubtitle), nameof(Badges), nameof(Tooltip), nameof(BadgeVisibility) })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }
    /// <summary>
    /// A change to any field outside this list reaches bindings only with a later notifying update.
    /// </summary>
    private static bool SameDisplay(ProductCategoryManageView a, ProductCategoryManageView b) =>
        a.Id == b.Id && a.PublicId == b.PublicId && a.Name == b.Name && a.SortOrder == b.SortOrder
        && a.IsActive == b.IsActive && a.LocalOnly == b.LocalOnly && a.SyncState == b.SyncState && a.PendingOps == b.PendingOps;
}
