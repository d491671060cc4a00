using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>
/// A promotion category the cashier can pick: its id and name.
/// </summary>
public sealed record PromotionCategoryPickVm(long Id, string Name);

/// <summary>
/// One row of the promotions list. A thin view wrapper over
/// <see cref="PromotionManageView"/>: every display property delegates to the model so
/// a delta patch carrying a new model re-reads them all. <see cref="Update"/> raises
/// <see cref="INotifyPropertyChanged"/> only when a *displayed* field moved.
/// </summary>
public sealed class PromotionRowVm : INotifyPropertyChanged
{
    /// <summary>
    /// No change notification is raised here; the first binding reads every getter directly.
    /// </summary>
    public PromotionRowVm(PromotionManageView model) => Model = model;

    /// <summary>The current record; replaced wholesale (then <see cref="Update"/>) when
    /// a delta carries a new one.</summary>
    public PromotionManageView Model { get; private set; }

    /// <summary>Stable identity the grid diffs on → the row is RECYCLED, never
    /// rebuilt.</summary>
    public string Key => CampaignRowKey.Of(Model);

    /// <summary>Title line + search haystack.</summary>
    public string Name => Model.Name;

    /// <summary>Promo schedule subtitle, refreshed when a delta is applied.</summary>
    public string ListSubtitle => CampaignFormats.ListSubtitle(Model);

    // --- Chips / tooltip derived at projection time ---
    public IReadOnlyList<CatalogBadge> Badges => CampaignBadges.Derive(Model);
    public string Tooltip => CampaignBadges.Tooltip(Model);
    /// <summary>
    /// This reads Badges, which calls CampaignBadges.Derive again on every access; nothing is
    /// cached.
    /// </summary>
    public Visibility BadgeVisibility => Badges.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// This stays null until a binding subscribes, which is why Update uses ?.Invoke.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Adopts a server record. Raises <see cref="INotifyPropertyChanged"/> only
    /// when a DISPLAYED field changed, so a record differing only in undisplayed fields
    /// leaves the bound row untouched.</summary>
    public void Update(PromotionManageView model)
    {
        // Compare before assigning Model; once it is replaced, the old record is gone and
        // SameDisplay would compare the new record with itself and always report no change.
        var displayChanged = !SameDisplay(Model, model);
        // The new record is adopted even when nothing shown differs, so the getters and the next
        // comparison work from the latest record.
        Model = model;
        // A record that differs only in undisplayed fields raises nothing, so the bound row does
        // not redraw.
        if (!displayChanged) return;
        // Key is raised too because a change to Id or PublicId may change the key. All six names
        // are raised together because each getter re-derives from Model.
        foreach (var p in new[] { nameof(Key), nameof(Name), nameof(ListSubtitle),
                nameof(Badges), nameof(Tooltip), nameof(BadgeVisibility) })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }

    // Every PromotionManageView property that something in this row binds.
    private static bool SameDisplay(PromotionManageView a, PromotionManageView b) =>
        a.Id == b.Id && a.PublicId == b.PublicId && a.Name == b.Name
        && a.Type == b.Type && a.Value == b.Value && a.IsActive == b.IsActive && a.LocalOnly == b.LocalOnly
        && a.SyncState == b.SyncState && a.PendingOps == b.PendingOps
        && a.DaysOfWeek.SequenceEqual(b.DaysOfWeek)
        && a.StartTime == b.StartTime && a.EndTime == b.EndTime;
}

/// <summary>
/// One row of the customer-promo list — the
/// <see cref="CustomerCampaignManageView"/> twin of <see cref="PromotionRowVm"/>, same
/// display rules and the same change-gate (see there).
/// </summary>
public sealed class CustomerCampaignRowVm : INotifyPropertyChanged
{
    public CustomerCampaignRowVm(CustomerCampaignManageView model) => Model = model;

    public CustomerCampaignManageView Model { get; private set; }

    public string Key => CampaignRowKey.Of(Model);

    public string Name => Model.Name;

    /// <summary>Refreshed when a delta is applied.</summary>
    public string ListSubtitle => CampaignFormats.ListSubtitle(Model);

    // --- Chips / tooltip derived at projection time -----------------------
    public IReadOnlyList<CatalogBadge> Badges => CampaignBadges.Derive(Model);
    public string Tooltip => CampaignBadges.Tooltip(Model);
    public Visibility BadgeVisibility => Badges.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Adopts a server record; raises only on a displayed change (see
    /// <see cref="PromotionRowVm.Update"/>).</summary>
    public void Update(CustomerCampaignManageView model)
    {
        // DaysOfWeek is compared in order with SequenceEqual, so the same days listed in a
        // different order count as a displayed change.
        var displayChanged = !SameDisplay(Model, model);
        // The same rule as in PromotionRowVm applies: the record is stored whether or not the
        // display changed.
        Model = model;
        if (!displayChanged) return;
        foreach (var p in new[] { nameof(Key), nameof(Name), nameof(ListSubtitle),
                nameof(Badges), nameof(Tooltip), nameof(BadgeVisibility) })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }

    // Every CustomerCampaignManageView property something in this row binds.
    private static bool SameDisplay(CustomerCampaignManageView a, CustomerCampaignManageView b) =>
        a.Id == b.Id && a.PublicId == b.PublicId && a.Name == b.Name
        && a.Type == b.Type && a.DiscountPercent == b.DiscountPercent && a.IsActive == b.IsActive && a.LocalOnly == b.LocalOnly
        && a.SyncState == b.SyncState && a.PendingOps == b.PendingOps
        && a.DaysOfWeek.SequenceEqual(b.DaysOfWeek);
}
