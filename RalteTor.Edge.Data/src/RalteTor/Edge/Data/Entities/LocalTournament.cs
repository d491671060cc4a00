/*
 * Tournament header with the entry fee, house cut, prize pool, status and lifecycle times. The
 * winner, runner-up and third place are each stored as an id plus a name.
 */
namespace RalteTor.Edge.Data;

public class LocalTournament
{
    public long Id { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public decimal EntryFee { get; set; }
    public string Format { get; set; } = "";
    public string Game { get; set; } = "";
    /// <summary>
    /// A decimal percent; nothing here computes PrizePool from it.
    /// </summary>
    public decimal HouseCutPercent { get; set; }
    public string LocalUuid { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string? Notes { get; set; }
    public decimal PrizePool { get; set; }
    public string? RunnerUpName { get; set; }
    public long? RunnerUpParticipantId { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public string Status { get; set; } = "";
    public string? ThirdName { get; set; }
    public long? ThirdParticipantId { get; set; }
    public string? WinnerName { get; set; }
    public long? WinnerParticipantId { get; set; }
    /// <summary>
    /// An int that starts at zero on a new instance.
    /// </summary>
    public int CloudRevision { get; set; }
}
