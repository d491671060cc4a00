/*
 * One price pairing with an opening fee and an optional minimum charge.
 */
namespace RalteTor.Edge.Shared;

public readonly record struct TariffPlanCell(decimal Price, decimal OpeningFee, decimal? MinCharge = null);
