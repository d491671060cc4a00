/*
 * Immutable records carry a console command request into a queue, report whether enqueueing
 * created it, and summarize one drain round's counts.
 */
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core.Consoles;

/// <summary>Alvo de um comando a um console.</summary>
public sealed record ConsoleCommandTarget(
    ConsoleFamily Family,
    string? Address,
    string? HostId,
    string? Credential);

/// <summary>
/// Only the first five values are required; the rest default to null, except MaxAttempts, which
/// defaults to 3.
/// </summary>
public sealed record ConsoleCommandRequest(
    long ConsoleDeviceId,
    ConsoleCommandKind Kind,
    ConsoleCommandSource Source,
    string? IdempotencyKey,
    TimeSpan Ttl,
    long? SessionId = null,
    string? CreatedBy = null,
    string? CorrelationId = null,
    ConsolePowerState? ExpectedState = null,
    int MaxAttempts = 3,
    long? CloudCommandId = null);

public sealed record ConsoleCommandEnqueueResult(bool Created, string? PublicId, string? Reason)
{
    /// <summary>
    /// A rejection sets Created to false, leaves PublicId null and keeps only the reason.
    /// </summary>
    public static ConsoleCommandEnqueueResult Rejected(string reason) => new(false, null, reason);
}

/// <summary>Resumo de uma rodada de drenagem de uma fila.</summary>
public sealed record ConsoleCommandRound(int Executed, int Succeeded, int Skipped, int Failed, int Awaiting = 0, int NotConfirmed = 0)
{
    /// <summary>
    /// A single shared instance with every count at zero, including Awaiting and NotConfirmed
    /// through their defaults.
    /// </summary>
    public static ConsoleCommandRound Empty { get; } = new(0, 0, 0, 0);
}
