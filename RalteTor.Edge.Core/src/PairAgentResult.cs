using RalteTor.Edge.Agent.Protocol;

namespace RalteTor.Edge.Core;

/// <summary>
/// Ajan eşleme sonucu.
/// </summary>
public sealed record PairAgentResult(string AgentId, string HmacSecret, long StationId);
