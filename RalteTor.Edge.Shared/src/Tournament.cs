/*
 * Defines two immutable positional records for tournament data: a flat summary with match counts,
 * and a detail form that adds fee and earnings totals, placings, notes and nested participant and
 * match lists.
 */
using System;
using System.Collections.Generic;

namespace RalteTor.Edge.Shared;

/// <summary>
/// As a positional record it gets value equality, deconstruction and with-expressions from the
/// compiler; money fields are decimal, and WinnerName, StartedAt and CompletedAt may be null.
/// </summary>
public sealed record TournamentSummaryDto(
    long            Id,
    string          LocalUuid,
    string          Name,
    string          Game,
    string          Format,
    decimal         EntryFee,
    decimal         PrizePool,
    decimal         HouseCutPercent,
    string          Status,
    int             ParticipantCount,
    int             TotalMatches,
    int             CompletedMatches,
    string?         WinnerName,
    DateTimeOffset  CreatedAt,
    DateTimeOffset? StartedAt,
    DateTimeOffset? CompletedAt);

/// <summary>
/// Record equality compares Participants and Matches by list reference, not contents, so two
/// details built with separate but equal lists are unequal; IReadOnlyList blocks changes only
/// through these properties, not to the list behind them.
/// </summary>
public sealed record TournamentDetailDto(
    long                                      Id,
    string                                    LocalUuid,
    string                                    Name,
    string                                    Game,
    string                                    Format,
    decimal                                   EntryFee,
    decimal                                   PrizePool,
    decimal                                   HouseCutPercent,
    decimal                                   TotalFeesCollected,
    decimal                                   HouseEarnings,
    string                                    Status,
    string?                                   WinnerName,
    string?                                   RunnerUpName,
    string?                                   ThirdName,
    string?                                   Notes,
    DateTimeOffset                            CreatedAt,
    DateTimeOffset?                           StartedAt,
    DateTimeOffset?                           CompletedAt,
    IReadOnlyList<TournamentParticipantDto>   Participants,
    IReadOnlyList<TournamentMatchDto>         Matches);
