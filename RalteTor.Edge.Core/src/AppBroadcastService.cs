/*
 * Validates an in-app announcement locally, then passes it to the cloud client to preview its
 * audience or send it. SendAsync trims the inputs and runs Validate, and it calls the cloud only
 * if validation passes. A send that the cloud reports as ok and not replayed gets one activity-log
 * entry and a save on the shared EdgeDbContext, so a retry with the same idempotency key is not
 * logged twice.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using RalteTor.Edge.Sync;

namespace RalteTor.Edge.Core;

/// <summary>Müşteri uygulamasına buluttan iletilecek uygulama-içi duyuruyu doğrular ve
/// gönderir; başarılı ilk gönderim etkinlik günlüğüne yazılır.</summary>
public sealed class AppBroadcastService
{
    /// <summary>Kabul edilen en uzun başlık.</summary>
    public const int TitleMaxLength = 60;

    /// <summary>
    /// Longest accepted message, counted after trimming: 200 characters pass and 201 fail.
    /// </summary>
    public const int MessageMaxLength = 200;

    private readonly EdgeDbContext _db;
    private readonly ICloudClient _cloud;
    private readonly ActivityLogService _activity;

    public AppBroadcastService(EdgeDbContext db, ICloudClient cloud, ActivityLogService activity)
    {
        _db = db;
        _cloud = cloud;
        _activity = activity;
    }

    /// <summary>
    /// An invalid audience gets a local "validation" result with no cloud call; otherwise the cloud
    /// result is returned unchanged.
    /// </summary>
    public Task<AppBroadcastAudienceResult> PreviewAsync(string audience, CancellationToken ct = default)
    {
        if (!AppBroadcastAudiences.IsValid(audience))
        {
            return Task.FromResult(new AppBroadcastAudienceResult(false, 0, false,
                "validation", "Geçersiz kitle seçimi."));
        }

        return _cloud.GetAppBroadcastAudienceAsync(audience, ct);
    }

    public async Task<AppBroadcastResult> SendAsync(
        string audience, string? title, string message, string idempotencyKey, string actorLabel,
        CancellationToken ct = default)
    {
        // A null or whitespace-only title becomes null, so it skips the title length check and is
        // sent as no title.
        var trimmedTitle = string.IsNullOrWhiteSpace(title) ? null : title.Trim();
        // A null or blank message becomes empty, and Validate then rejects it as required.
        var trimmedMessage = message?.Trim() ?? "";

        // Any validation failure returns here, before the cloud is called.
        var validationError = Validate(audience, trimmedTitle, trimmedMessage, idempotencyKey);
        if (validationError is not null)
        {
            return new AppBroadcastResult(false, null, 0, false, "validation", validationError);
        }

        var result = await _cloud.SendAppBroadcastAsync(
            new AppBroadcastRequestDto(audience, trimmedTitle, trimmedMessage, idempotencyKey.Trim()), ct);

        // Tekrarlanan istek ilk gönderimde zaten günlüğe yazılmıştır; yeniden yazılmaz.
        if (result.Ok && result.Replayed != true)
        {
            await _activity.LogAsync("customer.app_broadcast",
                $"Uygulama duyurusu gönderildi (kasiyer={actorLabel}, kitle={audience}, alıcı={result.RecipientCount})",
                entityType: "customer_broadcast", entityId: result.BroadcastId, ct: ct);
            // Saves the context after logging; this is skipped when the cloud call failed or the
            // send was a replay.
            await _db.SaveChangesAsync(ct);
        }

        return result;
    }

    /// <summary>
    /// Returns the message of the first rule that fails, or null if all pass; the checks run in
    /// order: audience, empty message, message length, title length, key.
    /// </summary>
    private static string? Validate(string audience, string? title, string message, string idempotencyKey)
    {
        if (!AppBroadcastAudiences.IsValid(audience))
        {
            return "Geçersiz kitle seçimi.";
        }

        if (message.Length == 0)
        {
            return "Duyuru metni zorunludur.";
        }

        if (message.Length > MessageMaxLength)
        {
            return $"Duyuru metni en fazla {MessageMaxLength} karakter olabilir.";
        }

        if (title is not null && title.Length > TitleMaxLength)
        {
            return $"Başlık en fazla {TitleMaxLength} karakter olabilir.";
        }

        // Key length is checked after trimming, which matches the trimmed key sent to the cloud:
        // 100 characters pass and 101 fail.
        if (string.IsNullOrWhiteSpace(idempotencyKey) || idempotencyKey.Trim().Length > 100)
        {
            return "Geçersiz istek anahtarı.";
        }

        return null;
    }
}
