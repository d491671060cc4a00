namespace RalteTor.Edge.Shared;

/// <summary>Which revenue the reports focus on.</summary>
public enum RevenueFocus
{
    All, Game, Order, Total = All, OperationalOnly = Game, GoodsOnly = Order,
}
