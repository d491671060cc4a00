/*
 * Plain records for an agent's signed envelope, heartbeat, command acknowledgement and lock
 * command, with no behaviour of their own.
 */
namespace RalteTor.Edge.Agent.Protocol;

public sealed record SignedEnvelope(string AgentId, long UnixSeconds, string Nonce, string Body, string Signature);
public sealed record HeartbeatMessage(string AgentId, long StationId, string State, long UptimeSeconds);
public sealed record CommandAck(string AgentId, string CommandId, bool Ok);
public sealed record LockCommand(string CommandId);
