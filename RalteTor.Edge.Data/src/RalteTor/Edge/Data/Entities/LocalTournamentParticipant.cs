/*
 * One tournament entrant with seed, fee paid and method, an optional customer link, an elimination
 * flag, a final rank and a prize.
 */
namespace RalteTor.Edge.Data;

public class LocalTournamentParticipant
{
    public long Id { get; set; }
    public long? CustomerId { get; set; }
    public bool Eliminated { get; set; }
    /// <summary>
    /// Nullable, like PrizeAmount.
    /// </summary>
    public int? FinalRank { get; set; }
    public string LocalUuid { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public decimal PaidFee { get; set; }
    public string PaymentMethod { get; set; } = "";
    public string? Phone { get; set; }
    public decimal? PrizeAmount { get; set; }
    public DateTimeOffset RegisteredAt { get; set; }
    public int Seed { get; set; }
    public long TournamentId { get; set; }
}
