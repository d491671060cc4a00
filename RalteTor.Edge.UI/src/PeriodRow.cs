namespace RalteTor.Edge.UI;

/// <summary>
/// Positional record, so equality compares all six values.
/// </summary>
internal sealed record PeriodRow(long TariffId, string TariffName, DateTimeOffset StartedAt,
    DateTimeOffset? EndedAt, int Minutes, decimal Amount);

internal sealed record TransferRow(string FromTable, string TariffName, int Minutes,
    decimal Amount, DateTimeOffset At);
