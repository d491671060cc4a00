namespace RalteTor.Edge.Core;

/// <summary>
/// Table pricing; the prices come from TariffPricing and PricingService.
/// Registered by Program.cs; nothing in the first commit calls it yet, so it holds no members.
/// </summary>
public sealed class TablePricingService
{
}
