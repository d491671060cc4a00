/*
 * One bracket match in a tournament, with round and index, two optional participants and their
 * scores, an optional table and session, and the winner.
 */
namespace RalteTor.Edge.Data;

public class LocalTournamentMatch
{
    public long Id { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public string LocalUuid { get; set; } = Guid.NewGuid().ToString("N");
    public int MatchIndex { get; set; }
    /// <summary>
    /// Together with NextMatchSlot, names a later match and a slot; both are nullable.
    /// </summary>
    public long? NextMatchId { get; set; }
    public int? NextMatchSlot { get; set; }
    public long? Participant1Id { get; set; }
    public string? Participant1Name { get; set; }
    public long? Participant2Id { get; set; }
    public string? Participant2Name { get; set; }
    public int Round { get; set; }
    public string RoundName { get; set; } = "";
    /// <summary>
    /// Scores are nullable, so having no score is different from a score of zero.
    /// </summary>
    public int? Score1 { get; set; }
    public int? Score2 { get; set; }
    public long? SessionId { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public string Status { get; set; } = "";
    public long? TableId { get; set; }
    public string? TableName { get; set; }
    public long TournamentId { get; set; }
    public string? WinnerName { get; set; }
    public long? WinnerParticipantId { get; set; }
}
