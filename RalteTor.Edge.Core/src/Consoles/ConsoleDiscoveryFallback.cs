namespace RalteTor.Edge.Core.Consoles;

/// <summary>
/// Meta'da konsol politikası hiç yokken kullanılan varsayılan keşif ayarı.
/// <see cref="Disabled"/> varsayılan olarak KAPALI seçeneği taşır.
/// </summary>
public sealed record ConsoleDiscoveryFallback(ConsoleDiscoveryOptions Options)
{
    /// <summary>
    /// Used only when the policy.consoles key is missing or blank; a present but unreadable policy
    /// goes to ConsoleDiscoveryOptions.Disabled instead.
    /// </summary>
    public static ConsoleDiscoveryFallback Disabled { get; } =
        new(ConsoleDiscoveryOptions.Disabled);
}
