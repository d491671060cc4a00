/*
 * Immutable reservation record; TableId may be null, and DurationMinutes is 60 unless given.
 */
namespace RalteTor.Edge.UI;

internal sealed record ReservationRow(
    long Id, long? TableId, string TableName, string CustomerName, string Phone,
    DateTimeOffset ReservedAt, int PartySize, string Status, string Note, int DurationMinutes = 60);
