/*
 * Request bodies for creating a tournament, registering a participant, recording a match score and
 * assigning a match to a table.
 */
namespace RalteTor.Edge.Shared;

// Request bodies of the tournament endpoints.
public sealed record CreateTournamentRequest(string Name, string Game, string Format,
    decimal EntryFee, decimal HouseCutPercent = 20m, string? Notes = null);

/// <summary>
/// Payment defaults to "cash", and PaidFee stays null unless supplied.
/// </summary>
public sealed record RegisterParticipantRequest(string Name, string? Phone = null,
    long? CustomerId = null, string PaymentMethod = "cash", decimal? PaidFee = null);

public sealed record RecordMatchScoreRequest(int Score1, int Score2);

public sealed record AssignMatchTableRequest(long TableId, bool AutoStartSession = false);
