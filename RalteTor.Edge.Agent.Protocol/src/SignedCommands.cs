/*
 * Declares a signed agent command, its result record, the canonical text a signature is computed
 * over, and case-insensitive sets that sort command types into safe and dangerous groups.
 */
using System;
using System.Collections.Generic;

namespace RalteTor.Edge.Agent.Protocol;

public sealed record SignedAgentCommand(string CommandId, long TenantId, long SiteId, string CommandType, string Payload, long IssuedAtUnix, long ExpiresAtUnix, string Nonce, string Signature);
public sealed record AgentCommandResult(bool Accepted, string CommandId, string CommandType, string Reason, IReadOnlyList<string> PlannedSteps, string MaskedPayload);
/// <summary>
/// Joins fields with newlines in fixed order, leaving out Signature and putting Payload last, so a
/// payload containing newlines cannot shift the earlier fields.
/// </summary>
public static class AgentCanonical { public static string Build(SignedAgentCommand c)=>string.Join("\n",c.CommandId,c.TenantId,c.SiteId,c.CommandType,c.IssuedAtUnix,c.ExpiresAtUnix,c.Nonce,c.Payload); }
/// <summary>
/// OrdinalIgnoreCase means "runshell" matches "RunShell".
/// </summary>
public static class AgentCommandTypes{ public static readonly IReadOnlySet<string> Safe=new HashSet<string>(StringComparer.OrdinalIgnoreCase){"HealthCheck","CollectDiagnostics","CheckUpdateStatus","QueueSyncDryRun"}; public static readonly IReadOnlySet<string> Dangerous=new HashSet<string>(StringComparer.OrdinalIgnoreCase){"RestartService","InstallUpdate","DeleteFile","RunShell","ModifyFirewall","RegistryWrite"};}
