/*
 * One status entry for a device service, linked by DeviceServiceId, with an optional note and
 * staff name.
 */
namespace RalteTor.Edge.Data;

public class LocalDeviceServiceEvent
{
    public long Id { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public long DeviceServiceId { get; set; }
    public string? Note { get; set; }
    public string? StaffName { get; set; }
    public string Status { get; set; } = "";
}
