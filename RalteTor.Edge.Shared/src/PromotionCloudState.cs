/*
 * Converts a local promotion record to the sync body under the "promotion" key and rebuilds that
 * body from a server conflict response. It also diffs two bodies over a fixed field list and reads
 * the id and revision from an accepted response. The conflict builder maps each snake_case server
 * field onto the camelCase key BuildJson writes, so the two payloads line up when DiffFields
 * compares them. A field added on one side needs the same key on the other side and in
 * ComparedFields.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RalteTor.Edge.Shared;

/// <summary>
/// İndirimlerin yerel promosyon kaydının cloud senkron gövdesi (<c>promotion</c> anahtarı
/// altında), sunucu yanıtlarının okunması ve alan farklarının bulunması.
/// </summary>
public static class PromotionCloudState
{
    /// <summary>
    /// Seventeen keys are compared. id, publicId and revision are not listed, so only content
    /// fields are passed to the comparison.
    /// </summary>
    private static readonly string[] ComparedFields =
    [
        "name", "type", "value", "maxDiscount", "minBasket", "startsAt", "endsAt",
        "daysOfWeek", "startTime", "endTime", "applicableCategories", "offlineAllowed",
        "usageLimit", "usagePerCustomer", "firstTimeOnly", "priority", "isActive",
    ];

    /// <summary>
    /// Yerel kaydı sunucunun sync gövdesine çevirir.
    /// </summary>
    public static string BuildJson(PromotionStateInput promotion) =>
        new JsonObject
        {
            ["promotion"] = new JsonObject
            {
                ["id"] = promotion.Id,
                ["publicId"] = promotion.PublicId,
                ["revision"] = promotion.Revision,
                ["name"] = promotion.Name,
                ["type"] = CatalogJson.Trimmed(promotion.Type) ?? "percentage",
                ["value"] = CatalogJson.Scale(promotion.Value),
                ["maxDiscount"] = promotion.MaxDiscount.HasValue ? CatalogJson.Scale(promotion.MaxDiscount.Value) : null,
                ["minBasket"] = promotion.MinBasket.HasValue ? CatalogJson.Scale(promotion.MinBasket.Value) : null,
                ["startsAt"] = CatalogJson.Timestamp(promotion.StartsAt),
                ["endsAt"] = CatalogJson.Timestamp(promotion.EndsAt),
                ["daysOfWeek"] = CatalogJson.Numbers(promotion.DaysOfWeek?.Select(static x => (long)x)),
                ["startTime"] = CatalogJson.Time(promotion.StartTime),
                ["endTime"] = CatalogJson.Time(promotion.EndTime),
                ["applicableCategories"] = CatalogJson.Numbers(promotion.ApplicableCategories),
                ["offlineAllowed"] = promotion.OfflineAllowed,
                ["usageLimit"] = promotion.UsageLimit,
                ["usagePerCustomer"] = promotion.UsagePerCustomer,
                ["firstTimeOnly"] = promotion.FirstTimeOnly,
                ["priority"] = promotion.Priority,
                ["isActive"] = promotion.IsActive,
            },
        }.ToJsonString();

    public static IReadOnlyList<string> DiffFields(string localJson, string remoteJson) =>
        CatalogJson.Diff(localJson, remoteJson, "promotion", ComparedFields);

    /// <summary>
    /// Çakışma yanıtındaki sunucu değerleriyle yerel kayıt gövdesini kurar; yanıt
    /// açılamazsa null döner.
    /// </summary>
    public static CatalogCloudConflictState? TryBuildFromConflictBody(
        string? responseJson,
        long localId,
        string? publicId,
        int fallbackRevision)
    {
        var open = CatalogJson.OpenConflictBody(responseJson, fallbackRevision);
        // Returns null when the conflict body can't be opened. Otherwise the revision is the one
        // OpenConflictBody returned, and fallbackRevision was handed to it.
        if (open is not var (_, server, revision)) return null;

        // id and publicId stay local, so the rebuilt payload refers to the same record as the
        // local one.
        var node = new JsonObject
        {
            ["id"] = localId,
            ["publicId"] = publicId,
            ["revision"] = revision,
        };
        // A non-object server value leaves only id, publicId and revision in the payload.
        if (server.ValueKind == JsonValueKind.Object)
        {
            CatalogJson.CopyString(server, node, "name", "name");
            CatalogJson.CopyString(server, node, "type", "type");
            CatalogJson.CopyDecimal(server, node, "value", "value");
            CatalogJson.CopyDecimal(server, node, "max_discount", "maxDiscount");
            CatalogJson.CopyDecimal(server, node, "min_basket", "minBasket");
            CatalogJson.CopyTimestamp(server, node, "starts_at", "startsAt");
            CatalogJson.CopyTimestamp(server, node, "ends_at", "endsAt");
            CatalogJson.CopyNumbers(server, node, "days_of_week", "daysOfWeek");
            CatalogJson.CopyTime(server, node, "start_time", "startTime");
            CatalogJson.CopyTime(server, node, "end_time", "endTime");
            CatalogJson.CopyNumbers(server, node, "applicable_categories", "applicableCategories");
            CatalogJson.CopyBool(server, node, "offline_allowed", "offlineAllowed");
            // Usage limits and priority are copied as integers, matching the plain values
            // BuildJson writes for them.
            CatalogJson.CopyInt(server, node, "usage_limit", "usageLimit");
            CatalogJson.CopyInt(server, node, "usage_per_customer", "usagePerCustomer");
            CatalogJson.CopyBool(server, node, "first_time_only", "firstTimeOnly");
            CatalogJson.CopyInt(server, node, "priority", "priority");
            CatalogJson.CopyBool(server, node, "is_active", "isActive");
        }

        var payload = new JsonObject { ["promotion"] = node }.ToJsonString();
        return new CatalogCloudConflictState(payload, revision);
    }

    public static bool TryReadAccepted(string? json, out AcceptedCatalogEntity accepted)
    {
        // A zeroed placeholder fills the out parameter before the early false return. On success,
        // only id and revision come from the response.
        accepted = new AcceptedCatalogEntity(0, 0, [], false);
        if (CatalogJson.OpenAccepted(json, "promotion") is not var (_, id, revision)) return false;
        accepted = new AcceptedCatalogEntity(id, revision, [], false);
        return true;
    }
}
