/*
 * Immutable records that carry remote close results, quotes and approver lists; only the outcome
 * record adds a shared constant.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

/// <summary>
/// Only Ok and Ack are required; every other field defaults to null, and Abandoned to false.
/// </summary>
internal sealed record RemoteCloseOutcome(
    bool Ok,
    RemoteCloseAck Ack,
    string? Error = null,
    string? Code = null,
    decimal? CurrentAmount = null,
    int? RetryAfterSeconds = null,
    int? RemainingAttempts = null,
    bool Abandoned = false,
    int? HttpStatus = null)
{
    /// <summary>
    /// Fixed value that callers can compare with Code.
    /// </summary>
    public const string CloudUnreachable = "CLOUD_UNREACHABLE";
}

internal sealed record RemoteApproverRow(long Id, string Name);
internal sealed record RemoteApproversResponse(IReadOnlyList<RemoteApproverRow> Approvers);
/// <summary>
/// QuotedAt is nullable, so a quote may have no timestamp.
/// </summary>
internal sealed record RemoteQuote(bool Ok, long CloudSessionId, decimal CurrentAmount, DateTimeOffset? QuotedAt, bool IsPaused);
