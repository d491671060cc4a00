using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>Prices a time limit on an open session: minutes or an amount in the given mode.</summary>
public delegate Task<TimeLimitQuoteResult> TimeLimitQuoteProvider(TimeLimitMode mode, int? minutes, decimal? amount);

/// <summary>Prices the time limit of a session about to open on the given tariff.</summary>
public delegate Task<TimeLimitQuoteResult> OpeningQuoteProvider(long tariffId, TimeLimitMode mode, int? minutes, decimal? amount);
