/*
 * Builds the lists of QR cards to print and splits them into sheets of
 * OrderQrGeometry.CardsPerSheet. Tables turns table links into join and/or order cards. Jokers
 * makes table-less download cards that point at the venue link. The results of both are meant to
 * be passed to Sheets for pagination.
 */
namespace RalteTor.Edge.Shared;

public sealed record OrderQrCard(string? TableName, OrderQrLinkDto Link, OrderQrCardKind Kind = OrderQrCardKind.Join);

public static class OrderQrCards
{
    public const int DefaultJokerCards = 2;

    public const int MaxJokerCards = 40;

    public static IReadOnlyList<OrderQrCard> Tables(
        IReadOnlyList<OrderQrTableDto> tables,
        long? tableId,
        OrderQrCardSet set = OrderQrCardSet.JoinAndOrder)
    {
        // JoinAndOrder always yields exactly two cards and ignores fillSheet. OrderOnly, and the
        // default arm for any other set, yield one card of a single kind. When fillSheet is set
        // they yield CardsPerSheet copies instead, so one table fills a whole sheet.
        IEnumerable<OrderQrCard> CardsOf(OrderQrTableDto table, bool fillSheet) => set switch
        {
            OrderQrCardSet.JoinAndOrder => [new OrderQrCard(table.TableName, table.Link, OrderQrCardKind.Join), new OrderQrCard(table.TableName, table.Link, OrderQrCardKind.Order)],
            OrderQrCardSet.OrderOnly => Enumerable.Repeat(new OrderQrCard(table.TableName, table.Link, OrderQrCardKind.Order), fillSheet ? OrderQrGeometry.CardsPerSheet : 1),
            _ => Enumerable.Repeat(new OrderQrCard(table.TableName, table.Link, OrderQrCardKind.Join), fillSheet ? OrderQrGeometry.CardsPerSheet : 1),
        };
        // With no table filter, every table contributes cards in list order, and no sheet filling
        // is done.
        if (tableId is null)
        {
            return tables.SelectMany(table => CardsOf(table, fillSheet: false)).ToList();
        }

        var table = tables.FirstOrDefault(t => t.TableId == tableId);
        // An unknown tableId returns an empty list rather than throwing.
        return table is null ? [] : CardsOf(table, fillSheet: true).ToList();
    }

    /// <summary>
    /// The count is clamped to the range 1 to MaxJokerCards, so 0 or a negative number gives one
    /// card and 100 gives 40.
    /// </summary>
    public static IReadOnlyList<OrderQrCard> Jokers(OrderQrLinkDto venue, int count)
        => Enumerable.Repeat(new OrderQrCard(null, venue, OrderQrCardKind.Download), Math.Clamp(count, 1, MaxJokerCards)).ToList();

    /// <summary>
    /// Chunk keeps the card order. The last sheet holds the remainder and may be shorter, and an
    /// empty list gives no sheets.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<OrderQrCard>> Sheets(IReadOnlyList<OrderQrCard> cards)
        => cards.Chunk(OrderQrGeometry.CardsPerSheet).Select(sheet => (IReadOnlyList<OrderQrCard>)sheet).ToList();
}
