/*
 * Immutable records that group one report's figures into a single AiInsights value: table
 * occupancy, product quantities, stock against minimum levels, and six lists of recorded staff
 * actions such as cancelled bills, discounts and transfers.
 */
namespace RalteTor.Edge.Core;

public sealed record AiOccupancy(int TablesTotal, int TablesOccupied, double Rate);
public sealed record AiProductLine(string Name, int Quantity);
public sealed record AiStockLine(string Name, decimal Stock, decimal MinStock);

public sealed record AiActivityItem(string By, string At, string What);

public sealed record AiSuspiciousActivity(
    IReadOnlyList<AiActivityItem> CancelledBills,
    IReadOnlyList<AiActivityItem> Discounts,
    IReadOnlyList<AiActivityItem> RemovedProducts,
    IReadOnlyList<AiActivityItem> TariffChanged,
    IReadOnlyList<AiActivityItem> StartTimeEdits,
    IReadOnlyList<AiActivityItem> Transferred)
{
    /// <summary>
    /// A single shared instance whose six lists are all empty arrays, usable wherever no activity
    /// entries exist.
    /// </summary>
    public static AiSuspiciousActivity Empty { get; } = new(
        Array.Empty<AiActivityItem>(),
        Array.Empty<AiActivityItem>(),
        Array.Empty<AiActivityItem>(),
        Array.Empty<AiActivityItem>(),
        Array.Empty<AiActivityItem>(),
        Array.Empty<AiActivityItem>());
}

public sealed record AiInsights(
    AiPeriod Period,
    AiRevenue Revenue,
    AiSessionStats Sessions,
    AiOccupancy Occupancy,
    IReadOnlyList<AiProductLine> TopProducts,
    IReadOnlyList<AiStockLine> LowStock,
    AiSuspiciousActivity SuspiciousActivity);
