/*
 * Merges order lines into groups that share a product id, trimmed name, unit price, transfer
 * source table, kitchen stage, and whether AddedByName is "MASA QR". Each group sums quantity and
 * line total and keeps each source line's order and item ids. Groups come out in the order their
 * first line appeared. The most recently added line stands as the group's representative.
 */
namespace RalteTor.Edge.Shared;

public sealed record OrderLineMember(
    long OrderId,
    long ItemId,
    int Quantity,
    decimal LineTotal);

public sealed record OrderLineGroupInput(
    long OrderId,
    long ItemId,
    long? ProductId,
    string Name,
    int Quantity,
    decimal UnitPrice,
    decimal LineTotal,
    string TransferredFromTable,
    OrderKitchenStage Stage,
    string? AddedByName = null);

public sealed record OrderLineGroup(
    OrderLineGroupInput Latest,
    int Quantity,
    decimal LineTotal,
    IReadOnlyList<OrderLineMember> Members);

public static class OrderLineGrouping
{
    /// <summary>
    /// Runs a single pass in which the dictionary maps each key to its builder's position in the
    /// list. This gives direct lookup while the list keeps first-seen order. A null or empty input
    /// yields an empty array.
    /// </summary>
    public static IReadOnlyList<OrderLineGroup> Group(IEnumerable<OrderLineGroupInput> lines)
    {
        if (lines is null) return Array.Empty<OrderLineGroup>();
        var builders = new List<GroupBuilder>();
        var index = new Dictionary<GroupKey, int>();
        foreach (var line in lines)
        {
            var key = new GroupKey(
                line.ProductId,
                line.Name,
                line.UnitPrice,
                line.TransferredFromTable,
                line.Stage,
                line.AddedByName);
            // Keeps each line's ids so callers can still reach the individual items behind a
            // merged row.
            var member = new OrderLineMember(line.OrderId, line.ItemId, line.Quantity, line.LineTotal);
            if (index.TryGetValue(key, out var i))
                builders[i].Add(line, member);
            else
            {
                // builders.Count is read before Add, so it is exactly the new builder's index.
                index[key] = builders.Count;
                builders.Add(new GroupBuilder(line, member));
            }
        }

        if (builders.Count == 0) return Array.Empty<OrderLineGroup>();
        var result = new List<OrderLineGroup>(builders.Count);
        foreach (var item in builders) result.Add(item.Build());
        return result;
    }

    /// <summary>
    /// Name and table are trimmed, and blank values become empty, so " Tea " and "tea" land in one
    /// group when the other fields match. Different staff names still merge, because only the
    /// QR-or-not flag is compared.
    /// </summary>
    private readonly struct GroupKey(
        long? productId,
        string name,
        decimal unitPrice,
        string transferredFromTable,
        OrderKitchenStage stage,
        string? addedByName)
        : IEquatable<GroupKey>
    {
        private long? ProductId { get; } = productId;
        private string Name { get; } = string.IsNullOrWhiteSpace(name) ? string.Empty : name.Trim();
        private decimal UnitPrice { get; } = unitPrice;
        private string TransferredFromTable { get; } = string.IsNullOrWhiteSpace(transferredFromTable) ? string.Empty : transferredFromTable.Trim();
        private OrderKitchenStage Stage { get; } = stage;
        /// <summary>
        /// A null AddedByName gives false, just like any name other than "MASA QR".
        /// </summary>
        private bool IsQrOrigin { get; } = string.Equals(addedByName?.Trim(), "MASA QR", StringComparison.OrdinalIgnoreCase);

        public bool Equals(GroupKey other)
            => ProductId == other.ProductId
                   && UnitPrice == other.UnitPrice
                   && Stage == other.Stage
                   && IsQrOrigin == other.IsQrOrigin
                   && StringComparer.OrdinalIgnoreCase.Equals(Name, other.Name)
                   && StringComparer.OrdinalIgnoreCase.Equals(TransferredFromTable, other.TransferredFromTable);

        public override bool Equals(object? obj) => obj is GroupKey key && Equals(key);
        /// <summary>
        /// Hashes the strings with the same case-insensitive comparer that Equals uses, so keys
        /// that compare equal also hash equal, as the dictionary requires.
        /// </summary>
        public override int GetHashCode()
            => HashCode.Combine(ProductId, UnitPrice, Stage, IsQrOrigin,
                StringComparer.OrdinalIgnoreCase.GetHashCode(Name),
                StringComparer.OrdinalIgnoreCase.GetHashCode(TransferredFromTable));
    }

    private sealed class GroupBuilder(OrderLineGroupInput first, OrderLineMember firstMember)
    {
        private OrderLineGroupInput _latest = first;
        private int _quantity = first.Quantity;
        private decimal _lineTotal = first.LineTotal;
        private readonly List<OrderLineMember> _members = [firstMember];

        public void Add(OrderLineGroupInput next, OrderLineMember member)
        {
            // Latest is replaced on each add, so its own Quantity and LineTotal belong to that
            // last line only. For example, lines with quantities 2 and 3 and totals 20 and 30 give
            // a group of 5 and 50 with two members, and Latest is the second line.
            _latest = next;
            _quantity += next.Quantity;
            _lineTotal += next.LineTotal;
            _members.Add(member);
        }

        public OrderLineGroup Build()
            => new(_latest, _quantity, _lineTotal, _members);
    }
}
