namespace RalteTor.Edge.Core;

/// <summary>
/// Tournament prize payments; paid through TournamentService.PayPrizeAsync.
/// Registered by Program.cs; nothing in the first commit calls it yet, so it holds no members.
/// </summary>
public sealed class PrizePaymentService
{
}
