namespace RalteTor.Edge.Shared;

/// <summary>Tümünü oku sonucu: başarıda yeni okunmamış sayı.</summary>
public sealed record SupportCloudReadResult(bool Ok, int? UnreadCount, string? Error = null);
