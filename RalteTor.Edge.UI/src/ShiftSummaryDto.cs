/*
 * Carries one cash shift's totals and counts; ClosedAt, CountedCash and Variance are nullable,
 * unlike the other amounts.
 */
using System;

namespace RalteTor.Edge.UI;

internal sealed record ShiftSummaryDto(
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
    decimal CardSales = 0m,
    decimal BalanceSales = 0m,
    decimal TotalSales = 0m,
    int SessionCount = 0,
    decimal OtherSales = 0m,
    decimal TransferSales = 0m,
    decimal CreditSales = 0m,
    decimal LegacyTournamentEntries = 0m);
