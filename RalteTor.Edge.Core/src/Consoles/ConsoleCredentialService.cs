using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;

namespace RalteTor.Edge.Core.Consoles;

public sealed record ConsoleCredentialResult(bool Ok, string? Code);

/// <summary>
/// A console's PSN registration key (the wake credential), kept through <see cref="SecretProtector"/>
/// and never returned by any endpoint.
/// </summary>
public sealed class ConsoleCredentialService(EdgeDbContext db, TimeProvider clock)
{
    private const string Purpose = "console.wake";

    public static bool HasCredential(LocalConsoleDevice device) =>
        !string.IsNullOrEmpty(device.WakeCredentialProtected);

    /// <summary>The plain key for the wake packet, or null when none is stored or it cannot be read.</summary>
    public static string? Resolve(LocalConsoleDevice device) =>
        SecretProtector.Unprotect(device.WakeCredentialProtected, Purpose);

    public async Task<ConsoleCredentialResult> ImportAsync(long consoleId, string? registKey, CancellationToken ct)
    {
        var key = registKey?.Trim();
        if (string.IsNullOrEmpty(key))
            return new(false, "key_missing");
        var device = await db.Consoles.FirstOrDefaultAsync(c => c.Id == consoleId, ct);
        if (device is null)
            return new(false, "console_not_found");
        device.WakeCredentialProtected = SecretProtector.Protect(key, Purpose);
        device.WakeCredentialUpdatedAt = clock.GetUtcNow();
        await db.SaveChangesAsync(ct);
        return new(true, null);
    }

    public async Task<bool> ClearAsync(long consoleId, CancellationToken ct)
    {
        var device = await db.Consoles.FirstOrDefaultAsync(c => c.Id == consoleId, ct);
        if (device is null)
            return false;
        device.WakeCredentialProtected = null;
        device.WakeCredentialUpdatedAt = clock.GetUtcNow();
        await db.SaveChangesAsync(ct);
        return true;
    }
}
