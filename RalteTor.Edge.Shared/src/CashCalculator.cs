namespace RalteTor.Edge.Shared;

/// <summary>What the end-of-shift tally currently holds.</summary>
public sealed record CashCalculatorInput(
    decimal Sales,
    decimal OpeningCash = 0m,
    decimal DebtCollections = 0m,
    decimal MaterialPurchases = 0m,
    decimal OtherExpenses = 0m,
    decimal CreditSales = 0m,
    decimal CardSales = 0m,
    decimal OtherNonCashSales = 0m,
    decimal? CountedCash = null);

/// <summary>The tally's result.</summary>
/// <param name="ExpectedCash">Expected cash left in the drawer.</param>
/// <param name="Difference">Counted cash against expected; null when not yet counted.</param>
public sealed record CashCalculatorResult(decimal ExpectedCash, decimal? Difference);
