/*
 * One exchange line, linked by ExchangeId. Direction is a free-form string and GameId is optional.
 */
namespace RalteTor.Edge.Data;

public class LocalGameExchangeItem
{
    public long Id { get; set; }
    public string Direction { get; set; } = "";
    public long ExchangeId { get; set; }
    public long? GameId { get; set; }
    public decimal LineTotal { get; set; }
    public string Name { get; set; } = "";
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
}
