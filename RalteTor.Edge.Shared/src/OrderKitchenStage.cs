namespace RalteTor.Edge.Shared;

/// <summary>Where an order line stands in the kitchen.</summary>
public enum OrderKitchenStage
{
    None, Pending, Preparing, Ready, Served,
}
