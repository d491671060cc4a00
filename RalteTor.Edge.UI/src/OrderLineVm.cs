/*
 * Immutable view model for one order line that turns the line's data into display text, visibility
 * flags and a badge brush for binding. A missing kitchen badge falls back to the hidden badge, and
 * a missing member list falls back to the line itself. Edit button visibility combines CanEdit
 * with CanIncrease and the quantity.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

internal sealed record OrderLineVm(
    long OrderId,
    long ItemId,
    long? ProductId,
    string Name,
    int Quantity,
    decimal UnitPrice,
    decimal LineTotal,
    bool CanEdit,
    string TransferredFromTable = null,
    string TransferredTooltip = null,
    OrderKitchenBadge KitchenBadge = null,
    bool CanIncrease = true,
    IReadOnlyList<OrderLineMember> Members = null,
    string AddedByName = null)
{
    private OrderKitchenBadge EffectiveBadge => KitchenBadge ?? OrderKitchenBadge.Hidden;

    /// <summary>
    /// Without grouped members, the line acts as its own single member carrying its order, item,
    /// quantity and total.
    /// </summary>
    public IReadOnlyList<OrderLineMember> MemberItems => Members ?? [new OrderLineMember(OrderId, ItemId, Quantity, LineTotal)];
    public string Label => $"{Quantity} × {Name}";
    public string AmountText => $"{LineTotal:N2} ₺";
    public bool IsTransferred => !string.IsNullOrWhiteSpace(TransferredFromTable);
    public Visibility TransferredDotVisibility => IsTransferred ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The comparison is trimmed and case-insensitive, so " masa qr " counts, while a null name
    /// never counts.
    /// </summary>
    public bool IsQrOrder => string.Equals(AddedByName?.Trim(), "MASA QR", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// QR orders show the fixed label, and a null added-by name yields empty text.
    /// </summary>
    public string AddedByBadgeText => IsQrOrder ? "MASA QR" : AddedByName ?? string.Empty;
    public Visibility QrBadgeVisibility => IsQrOrder ? Visibility.Visible : Visibility.Collapsed;
    public OrderKitchenStage KitchenStage => EffectiveBadge.Stage;
    public string KitchenBadgeText => EffectiveBadge.Label;
    public Visibility KitchenBadgeVisibility => EffectiveBadge.IsVisible ? Visibility.Visible : Visibility.Collapsed;
    public double RowOpacity => EffectiveBadge.RowOpacity;

    /// <summary>
    /// A missing Application, a missing key or a non-brush resource all fall back to gray.
    /// </summary>
    public Brush KitchenBadgeBrush
        => Application.Current?.TryFindResource(EffectiveBadge.BrushKey) as Brush ?? Brushes.Gray;

    public Visibility IncreaseVisibility => CanEdit && CanIncrease ? Visibility.Visible : Visibility.Collapsed;
    public Visibility RemoveVisibility => CanEdit ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Hidden at quantity 1, so the line can be removed but never decreased to zero.
    /// </summary>
    public Visibility DecreaseVisibility => CanEdit && Quantity > 1 ? Visibility.Visible : Visibility.Collapsed;
}
