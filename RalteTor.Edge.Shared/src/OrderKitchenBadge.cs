/*
 * Holds how an order line's kitchen stage is shown: a label, a brush key and a row opacity, with
 * one preset instance for each stage.
 */
namespace RalteTor.Edge.Shared;

public sealed record OrderKitchenBadge(
    OrderKitchenStage Stage,
    string Label,
    string BrushKey,
    double RowOpacity)
{
    public bool IsVisible => Stage != OrderKitchenStage.None;
    /// <summary>
    /// Only Pending and Preparing count as still in the kitchen; Ready and Served do not.
    /// </summary>
    public bool IsActiveInKitchen => Stage is OrderKitchenStage.Pending or OrderKitchenStage.Preparing;

    public static readonly OrderKitchenBadge Hidden = new(OrderKitchenStage.None, "", "Ink3", 1);
    public static readonly OrderKitchenBadge Pending = new(OrderKitchenStage.Pending, "Bekliyor", "Ink3", 1);
    public static readonly OrderKitchenBadge Preparing = new(OrderKitchenStage.Preparing, "Hazırlanıyor", "StWarn", 1);
    public static readonly OrderKitchenBadge Ready = new(OrderKitchenStage.Ready, "Hazır", "Primary", 1);
    /// <summary>
    /// Served rows are dimmed to 0.6 opacity; every other preset uses 1.
    /// </summary>
    public static readonly OrderKitchenBadge Served = new(OrderKitchenStage.Served, "Servis edildi", "Ink3", 0.6);
}
