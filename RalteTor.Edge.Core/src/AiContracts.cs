namespace RalteTor.Edge.Core;

/// <summary>
/// Rapor dönemi: başlangıç, bitiş ve gün sayısı.
/// </summary>
public sealed record AiPeriod(string From, string To, int Days);

/// <summary>
/// Sessions and Orders are separate amounts in one currency.
/// </summary>
public sealed record AiRevenue(decimal Sessions, decimal Orders, decimal Total, string Currency);

public sealed record AiSessionStats(int Count);
