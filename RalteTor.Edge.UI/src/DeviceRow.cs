/*
 * Immutable record of one device's number, name, type and status, plus an optional rental id and
 * customer name that may be null.
 */
namespace RalteTor.Edge.UI;

internal sealed record DeviceRow(
    long Id,
    string DeviceNo,
    string Name,
    string Type,
    string Status,
    long? ActiveRentalId,
    string? CustomerName);
