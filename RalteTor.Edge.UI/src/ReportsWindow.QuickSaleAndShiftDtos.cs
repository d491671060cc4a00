/*
 * Declares the nested record types that ReportsWindow uses to hold snapshot product filters, quick
 * sales and shift totals; they carry no logic of their own.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using Wpf.Ui.Controls;
#pragma warning disable CA1416

namespace RalteTor.Edge.UI;

public partial class ReportsWindow : FluentWindow
{
    /// <summary>
    /// Products is nullable and defaults to null, so a filter can be built with no product list at
    /// all, which is distinct from an empty list.
    /// </summary>
    private sealed record SnapshotFilterDto(
        List<SnapshotProductFilterDto>? Products = null);

    /// <summary>
    /// IsActive defaults to true and IsIngredient to false when a caller leaves them out.
    /// </summary>
    private sealed record SnapshotProductFilterDto(
        long Id,
        string Name,
        bool IsActive = true,
        bool IsIngredient = false);

    /// <summary>
    /// Only the first six values are required; the customer, refund, payment time, member, external
    /// contact and note fields default to null.
    /// </summary>
    private sealed record QuickSaleDto(
        long Id,
        DateTimeOffset CreatedAt,
        string Summary,
        decimal Total,
        decimal Discount,
        string PaymentMethod,
        string? CustomerName = null,
        DateTimeOffset? RefundedAt = null,
        DateTimeOffset? PaidAt = null, string? CafeteriaMember = null, string? ExternalName = null,
        string? ExternalPhone = null, string? ExternalTagIdMasked = null, string? RefundReason = null,
        string? Notes = null);

    /// <summary>
    /// This record is internal rather than private, so other code in the assembly can use it;
    /// CountedCash and Variance are nullable, and each trailing value from OtherSales onward
    /// defaults to zero.
    /// </summary>
    internal sealed record ShiftDto(
        long Id,
        string OpenedBy,
        DateTimeOffset OpenedAt,
        DateTimeOffset? ClosedAt,
        decimal OpeningFloat,
        decimal CashSales,
        decimal CashIn,
        decimal CashOut,
        decimal ExpectedCash,
        decimal? CountedCash,
        decimal? Variance,
        decimal CardSales,
        decimal BalanceSales,
        decimal TotalSales,
        int SessionCount,
        decimal OtherSales = 0m,
        decimal TransferSales = 0m,
        decimal CreditSales = 0m,
        decimal OutOfShiftOut = 0m,
        int OutOfShiftCount = 0,
        decimal OutOfShiftIn = 0m,
        decimal LegacyTournamentEntries = 0m);
}
