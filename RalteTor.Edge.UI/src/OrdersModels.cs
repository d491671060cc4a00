/*
 * Immutable records with value equality for order lines, quick-sale orders, table orders and
 * device rentals; trailing parameters have defaults so callers can omit them.
 */
using System;
using System.Collections.Generic;

namespace RalteTor.Edge.UI;

/// <summary>
/// Only Name, Quantity and LineTotal are required, so a row built from those three has Id 0 and
/// UnitPrice 0.
/// </summary>
sealed record OrderItemRow(
    string Name,
    int Quantity,
    decimal LineTotal,
    long Id = 0,
    long? ProductId = null,
    decimal UnitPrice = 0,
    string? KitchenStatus = null,
    DateTimeOffset? KitchenReadyAt = null);

/// <summary>
/// Items may be null here, unlike OrderRow.
/// </summary>
sealed record QuickSaleOrderDto(
    long Id,
    string LocalUuid,
    decimal Total,
    string Status,
    List<OrderItemRow>? Items = null);

sealed record OrderRow(
    long Id,
    long? SessionId,
    long TableId,
    decimal Total,
    string Status,
    List<OrderItemRow> Items,
    string? TransferredFromTable = null,
    string? AddedByName = null);

/// <summary>
/// ReturnedAt must be passed but may be null.
/// </summary>
sealed record RentalRow(
    long Id,
    long DeviceId,
    string DeviceName,
    string CustomerName,
    DateTimeOffset RentedAt,
    DateTimeOffset? ReturnedAt,
    decimal Amount,
    string Status,
    int? MinutesLeft = null,
    bool Overdue = false,
    decimal ExtraFee = 0,
    bool IsPaid = false,
    string? PaymentMethod = null);
