/*
 * Loads the support-attachment policy, which is kept as camelCase JSON in the Meta row keyed by
 * MetaKey, and turns a policy back into that JSON. ReadAsync returns null for a missing row, a
 * blank value, malformed JSON or a policy that IsUsable rejects, so callers see a single no-policy
 * case.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

public static class SupportAttachmentPolicyStore
{
    public const string MetaKey = "cloud.supportAttachments";

    // Meta.Value de JSON-Web stili: camelCase.
    private static readonly JsonSerializerOptions WebJson =
        new(JsonSerializerDefaults.Web);

    public static async Task<SupportAttachmentsDto?> ReadAsync(
        EdgeDbContext db, CancellationToken ct)
    {
        var meta = await db.Meta.FindAsync([MetaKey], ct);
        var value = meta?.Value;
        if (string.IsNullOrWhiteSpace(value)) return null;
        try
        {
            var policy = JsonSerializer.Deserialize<SupportAttachmentsDto>(value, WebJson);
            // A JSON literal null deserializes to null, so it is checked before IsUsable.
            return policy is not null && IsUsable(policy) ? policy : null;
        }
        catch (JsonException) { return null; } // bozuk blob → yok say
    }

    /// <summary>
    /// Null becomes an empty string, which ReadAsync reads back as no policy.
    /// </summary>
    public static string Serialize(SupportAttachmentsDto policy)
        => policy is null ? string.Empty : JsonSerializer.Serialize(policy, WebJson);

    // Sınırlardan biri 0 ise ya da ne png ne jpeg kabul ediliyorsa politika
    // kullanılamaz sayılır.
    private static bool IsUsable(SupportAttachmentsDto policy)
        => policy.MaxPerMessage > 0
           && policy.MaxPerTicket > 0
           && policy.MaxBytes > 0
           && policy.MaxLongEdge > 0
           && (SupportAttachmentCatalog.Accepts(policy, "png")
               || SupportAttachmentCatalog.Accepts(policy, "jpeg"));
}
