/*
 * Holds session data as immutable records: an open session's identifiers, timing, player count,
 * minimum charge and transfers, and a closed session's amounts, planned minutes and points.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using RalteTor.Edge.Shared;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

/// <summary>
/// Only the first five values are required; PlayerCount defaults to 1, MinCharge to zero, and
/// ArrivedAt, Transfers and TotalPlannedMinutes to null.
/// </summary>
internal sealed record SessionInfoRow(
    long Id,
    long TariffId,
    DateTimeOffset StartedAt,
    int? PlannedMinutes,
    int ActiveSeconds,
    int PlayerCount = 1,
    DateTimeOffset? ArrivedAt = null,
    decimal MinCharge = 0m,
    List<TransferRow>? Transfers = null,
    int? TotalPlannedMinutes = null)
{
    /// <summary>
    /// Gösterilecek başlangıç zamanı. ArrivedAt varsa onu kullan, yoksa StartedAt.
    /// </summary>
    public DateTimeOffset DisplayStartedAt => ArrivedAt ?? StartedAt;
}

/// <summary>
/// Every field is optional, so it can be built with no arguments: amounts start at zero, while
/// planned minutes and points start null.
/// </summary>
internal sealed record ClosedSessionView(
    decimal LiveAmount = 0m,
    decimal OpenOrdersTotal = 0m,
    decimal TransferredAmount = 0m,
    decimal TotalAmount = 0m,
    decimal DiscountAmount = 0m,
    decimal PaidAmount = 0m,
    decimal RemainingAmount = 0m,
    int? PlannedMinutes = null,
    int? PointsEarned = null,
    int? PointsBalanceAfter = null);
