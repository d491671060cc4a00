/*
 * Lets a cashier read and change ready message templates, with both reads and saves going through
 * the cloud client. Saving trims each title and body, checks the whole batch locally and sends it
 * to the cloud only if every entry passes. A failed check returns a "validation" result with no
 * templates and no cloud call. After the cloud accepts a save, an activity entry is logged and the
 * database context is saved, so a rejected save logs nothing.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using RalteTor.Edge.Sync;

namespace RalteTor.Edge.Core;

/// <summary>
/// Kasiyerin hazır mesaj şablonlarını okuma/düzenleme — ince proxy: okuma ve kaydetme bulut
/// istemcisine gider. Kaydetmeden önce yerelde uzunluk ve bağlantı/URL denetimi yapılır.
/// </summary>
public sealed class MessageTemplateService
{
    /// <summary>Şablon başlığı ve metni için üst sınırlar.</summary>
    public const int TitleMaxLength = 60;
    public const int BodyMaxLength = 200;

    private readonly EdgeDbContext _db;
    private readonly ICloudClient _cloud;
    private readonly ActivityLogService _activity;

    public MessageTemplateService(EdgeDbContext db, ICloudClient cloud, ActivityLogService activity)
    {
        _db = db;
        _cloud = cloud;
        _activity = activity;
    }

    /// <summary>Güncel şablon tablosu (buluttan).</summary>
    public Task<MessageTemplatesResult> GetAsync(CancellationToken ct = default) => _cloud.GetMessageTemplatesAsync(ct);

    /// <summary>
    /// Düzeltilmiş harita: boş başlık ve metin = varsayılana dön. Düzenlenemeyen anahtar veya
    /// geçersiz şablon "validation" koduyla reddedilir.
    /// </summary>
    public async Task<MessageTemplatesResult> SaveAsync(
        IReadOnlyList<MessageTemplateUpdateDto> updates,
        string actorLabel,
        CancellationToken ct = default)
    {
        // Cleaning runs before validation, so a whitespace-only title or body counts as absent.
        // For example, title "  " with body "  " becomes null and null, which means reset to
        // default.
        var cleaned = updates
            .Select(u => new MessageTemplateUpdateDto(
                u.Key,
                Clean(u.Title),
                Clean(u.Body)))
            .ToList();

        // Validation stops at the first problem, so the caller gets only one message even when
        // several entries are invalid.
        var validationError = Validate(cleaned);
        if (validationError is not null)
        {
            return new MessageTemplatesResult(
                false,
                Array.Empty<MessageTemplateDto>(),
                "validation",
                validationError,
                false);
        }

        var result = await _cloud.SaveMessageTemplatesAsync(cleaned, ct);
        // A cloud failure result is passed back unchanged and nothing is logged.
        if (!result.Ok) return result;

        await _activity.LogAsync(
            "customer.message_templates_updated",
            $"Hazır mesaj şablonları değiştirildi (kasiyer={actorLabel}, şablon={string.Join(",", cleaned.Select(u => u.Key))})",
            entityType: "customer_message_template",
            ct: ct);
        // This save runs after the log call, so any pending context changes are stored only after
        // a successful cloud save.
        await _db.SaveChangesAsync(ct);

        return result;
    }

    private static string? Clean(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string? Validate(IReadOnlyList<MessageTemplateUpdateDto> updates)
    {
        if (updates.Count == 0) return "Değiştirilecek şablon yok.";
        // Keys are compared ordinally, so "a" and "A" count as two different templates and are not
        // treated as a duplicate.
        if (updates.Select(u => u.Key).Distinct(StringComparer.Ordinal).Count() != updates.Count)
            return "Aynı şablon iki kez gönderildi.";

        foreach (var update in updates)
        {
            if (!MessageTemplateKeys.IsEditable(update.Key))
                return "Bu şablon düzenlenemez.";

            // When both fields are null the entry is a reset. It skips the length and link checks
            // but has already passed the editable-key check.
            if (update.Title is null && update.Body is null)
                continue; // sadece sıfırla

            // A title without a body is rejected, but a body without a title is allowed.
            if (update.Body is null)
                return "Şablon metni boş olamaz; varsayılana dönmek için başlığı da silin.";
            if (update.Body.Length > BodyMaxLength)
                return $"Şablon metni en fazla {BodyMaxLength} karakter olabilir.";
            if (update.Title is not null && update.Title.Length > TitleMaxLength)
                return $"Şablon başlığı en fazla {TitleMaxLength} karakter olabilir.";
            if (ContainsUrl(update.Title) || ContainsUrl(update.Body))
                return "Şablonda bağlantı (http://, https://, www.) kullanılamaz.";
        }

        return null;
    }

    private static bool ContainsUrl(string? text) =>
        text is not null
        && (text.Contains("http://", StringComparison.OrdinalIgnoreCase)
            || text.Contains("https://", StringComparison.OrdinalIgnoreCase)
            || text.Contains("www.", StringComparison.OrdinalIgnoreCase));
}
