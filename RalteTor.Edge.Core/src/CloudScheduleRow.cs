/*
 * Immutable row holding a schedule's nullable day, start and end text, prices, active flag and
 * optional minimum charge.
 */
namespace RalteTor.Edge.Core;

public sealed record CloudScheduleRow(long Id, int? DayOfWeek, string StartTime, string EndTime, decimal Price, decimal OpeningFee, bool IsActive, decimal? MinCharge = null);
