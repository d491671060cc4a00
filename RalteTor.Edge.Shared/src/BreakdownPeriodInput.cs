/*
 * Immutable record of one tariff period: its span, minutes and charged amount.
 */
using System;

namespace RalteTor.Edge.Shared;

public sealed record BreakdownPeriodInput(
    long TariffId,
    string TariffName,
    DateTimeOffset StartedAt,
    DateTimeOffset? EndedAt,
    int Minutes,
    decimal Amount);
