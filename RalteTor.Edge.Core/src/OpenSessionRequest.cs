using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RalteTor.Edge.Agent.Protocol;
using RalteTor.Edge.Data;
using System.Text.Json;

namespace RalteTor.Edge.Core;

/// <summary>
/// Request to open a timed session on one table. PrepaidAmount and TimeBudgetAmount are separate
/// up-front amounts, and Force skips the conflict check, so a second session on the same table is
/// possible.
/// </summary>
public sealed record OpenSessionRequest(
    long TableId,
    long TariffId,
    long? CustomerId,
    int? PlannedMinutes,
    // Optional prepayment collected up-front (reception "advance money").
    // 0 = no prepaid.
    decimal PrepaidAmount = 0m,
    string PrepaidMethod = "cash",
    // Number of players (controller count) in this booking.
    int PlayerCount = 1,
    // Force-override the conflict check.
    bool Force = false,
    // Optional time budget collected up-front in rupees.
    // 0 / null = no time budget.
    decimal? TimeBudgetAmount = null);
