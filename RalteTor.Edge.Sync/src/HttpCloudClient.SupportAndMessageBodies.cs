/*
 * Holds the private body records that HttpCloudClient exchanges as JSON for support notifications,
 * reads and ratings, business approval, customer messages, message templates and app broadcasts.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Sync;

public sealed partial class HttpCloudClient : ICloudClient
{
    private partial record CustomerSignupDecisionBody(int? UnreadCount, int? PendingCount);

    private record SupportNotificationsBody(int UnreadCount, List<SupportCloudNotification> Items);
    private record SupportReadBody(int? UnreadCount);
    /// <summary>
    /// Rating, RatingComment and RatedAt are nullable, so JSON that omits them leaves them null,
    /// while a missing Ok becomes false.
    /// </summary>
    private record SupportRateBody(bool Ok, int? Rating, string? RatingComment, DateTimeOffset? RatedAt);
    private record BusinessApprovalBody(string Password);
    /// <summary>
    /// The explicit JsonPropertyName attributes fix the snake_case wire names whatever naming
    /// policy the serializer uses.
    /// </summary>
    private record CustomerMessageWireRequest(
        [property: JsonPropertyName("edge_local_uuid")] string EdgeLocalUuid,
        [property: JsonPropertyName("template")] string Template,
        [property: JsonPropertyName("title")] string Title,
        [property: JsonPropertyName("body")] string Body);
    private record MessageTemplatesWireRequest(
        [property: JsonPropertyName("templates")] IReadOnlyList<MessageTemplateWireItem> Templates);
    /// <summary>
    /// Serialized as the elements of MessageTemplatesWireRequest's templates array.
    /// </summary>
    private record MessageTemplateWireItem(
        [property: JsonPropertyName("key")] string Key,
        [property: JsonPropertyName("title")] string Title,
        [property: JsonPropertyName("body")] string Body);
    private record AppBroadcastWireRequest(
        [property: JsonPropertyName("audience")] string Audience,
        [property: JsonPropertyName("title")] string Title,
        [property: JsonPropertyName("message")] string Message);
}
