/*
 * Defines immutable records that report a shift's cash and sales totals and list its individual
 * cash movements.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// The trailing parameters default to zero, so a summary can be built positionally from just the
/// first fifteen values.
/// </summary>
public sealed record ShiftSummary(
    long Id,
    string OpenedBy,
    DateTimeOffset OpenedAt,
    DateTimeOffset? ClosedAt,
    decimal OpeningFloat,
    decimal CashSales,
    decimal CashIn,
    decimal CashOut,
    decimal ExpectedCash,
    decimal? CountedCash,
    decimal? Variance,
    decimal CardSales,
    decimal BalanceSales,
    decimal TotalSales,
    int SessionCount,
    decimal OtherSales = 0,
    decimal TransferSales = 0,
    decimal CreditSales = 0,
    decimal OutOfShiftOut = 0,
    int OutOfShiftCount = 0,
    decimal OutOfShiftIn = 0,
    decimal LegacyTournamentEntries = 0);

/// <summary>
/// Type and PaymentMethod are plain strings that this record does not check.
/// </summary>
public sealed record CashMovementView(
    decimal Amount,
    string Type,
    string PaymentMethod,
    string Note,
    DateTimeOffset CreatedAt);
