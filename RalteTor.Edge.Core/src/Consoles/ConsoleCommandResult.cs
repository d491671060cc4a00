namespace RalteTor.Edge.Core.Consoles;

/// <summary>
/// The outcome of one delivery attempt, together with a short machine-readable code the outbox stores
/// next to the command so the admin panel can show <i>why</i> a command ended where it did.
/// </summary>
public sealed record ConsoleCommandResult(ConsoleCommandDelivery Delivery, string ResultCode, string? Message = null)
{
    /// <summary>
    /// The command was delivered.
    /// </summary>
    public static ConsoleCommandResult Ok(string code = "delivered")
        => new(ConsoleCommandDelivery.Delivered, code);

    /// <summary>
    /// The console did not answer; the command may be retried later.
    /// </summary>
    public static ConsoleCommandResult Offline(string code = "device_offline")
        => new(ConsoleCommandDelivery.DeviceOffline, code);

    /// <summary>
    /// Something prevented delivery that no power state would change: no bound host, no
    /// credential, a corrupt credential blob.
    /// </summary>
    public static ConsoleCommandResult Fail(string code, string? message = null)
        => new(ConsoleCommandDelivery.Failed, code, message);
}
