/*
 * Immutable records carry tournament data: participants, and matches that refer to participants by
 * id and also hold their names. Both records carry a TournamentId.
 */
namespace RalteTor.Edge.Shared;

/// <summary>
/// PrizePaid is the only parameter with a default, false, so callers can leave it out.
/// </summary>
public sealed record TournamentParticipantDto(
    long Id,
    string LocalUuid,
    long TournamentId,
    long? CustomerId,
    string Name,
    string? Phone,
    int Seed,
    decimal PaidFee,
    string PaymentMethod,
    bool Eliminated,
    int? FinalRank,
    decimal? PrizeAmount,
    DateTimeOffset RegisteredAt,
    bool PrizePaid = false);

/// <summary>
/// Participant, winner, table and session ids are nullable, each paired with a nullable name.
/// </summary>
public sealed record TournamentMatchDto(
    long Id,
    string LocalUuid,
    long TournamentId,
    int Round,
    string? RoundName,
    int MatchIndex,
    long? Participant1Id,
    string? Participant1Name,
    long? Participant2Id,
    string? Participant2Name,
    int? Score1,
    int? Score2,
    long? WinnerParticipantId,
    string? WinnerName,
    long? TableId,
    string? TableName,
    long? SessionId,
    string Status,
    long? NextMatchId,
    int? NextMatchSlot,
    DateTimeOffset? StartedAt,
    DateTimeOffset? CompletedAt);
