/*
 * Builds and reads the customerCampaign sync payload. BuildJson shapes the local record, and
 * TryBuildFromConflictBody rebuilds the same shape from a server conflict response by mapping
 * snake_case fields onto camelCase keys. DiffFields compares two such payloads, so both builders
 * must keep identical key names under "customerCampaign". TryReadAccepted pulls the id and
 * revision out of an accepted response.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Müşteri kampanyasının yerel kaydının cloud senkron gövdesi (<c>customerCampaign</c>
/// anahtarı altında). Kampanya türünün şekli: <c>birthday</c> saat penceresi OLMADAN
/// gönderilir; diğer türler saat penceresiyle.
/// </summary>
public static class CustomerCampaignCloudState
{
    /// <summary>Tür sabitleri.</summary>
    public const string TypeHappyHour = "happy_hour";
    public const string TypeBirthday = "birthday";

    /// <summary>
    /// These are the keys handed to the comparison. id, publicId and revision are not listed, so
    /// they are not among the compared fields.
    /// </summary>
    private static readonly string[] ComparedFields =
    [
        "name", "type", "discountPercent", "daysOfWeek", "startTime", "endTime",
        "startsOn", "endsOn", "stacksWithVisitDiscount", "isActive",
    ];

    public static string BuildJson(CustomerCampaignStateInput campaign)
    {
        // A type that CatalogJson.Trimmed turns into null falls back to happy_hour. The ordinal
        // comparison means only the exact lowercase "birthday" drops the time window.
        var type = CatalogJson.Trimmed(campaign.Type) ?? TypeHappyHour;
        var isBirthday = string.Equals(type, TypeBirthday, StringComparison.Ordinal);
        return new JsonObject
        {
            ["customerCampaign"] = new JsonObject
            {
                ["id"] = campaign.Id,
                ["publicId"] = campaign.PublicId,
                ["revision"] = campaign.Revision,
                ["name"] = campaign.Name,
                ["type"] = type,
                ["discountPercent"] = CatalogJson.Scale(campaign.DiscountPercent),
                ["daysOfWeek"] = CatalogJson.Numbers(campaign.DaysOfWeek?.Select(static x => (long)x)),
                ["startTime"] = isBirthday ? null : CatalogJson.Time(campaign.StartTime),
                ["endTime"] = isBirthday ? null : CatalogJson.Time(campaign.EndTime),
                ["startsOn"] = CatalogJson.DateOnly(campaign.StartsOn),
                ["endsOn"] = CatalogJson.DateOnly(campaign.EndsOn),
                ["stacksWithVisitDiscount"] = campaign.StacksWithVisitDiscount,
                ["isActive"] = campaign.IsActive,
            },
        }.ToJsonString();
    }

    public static IReadOnlyList<string> DiffFields(string localJson, string remoteJson) =>
        CatalogJson.Diff(localJson, remoteJson, "customerCampaign", ComparedFields);

    public static CatalogCloudConflictState? TryBuildFromConflictBody(
        string? responseJson,
        long localId,
        string? publicId,
        int fallbackRevision)
    {
        var open = CatalogJson.OpenConflictBody(responseJson, fallbackRevision);
        // When the conflict body can't be opened, the method returns null and the caller gets no
        // conflict state.
        if (open is not var (_, server, revision)) return null;

        // id and publicId come from the local record. The revision is the one OpenConflictBody
        // returned, and fallbackRevision was handed to it.
        var node = new JsonObject
        {
            ["id"] = localId,
            ["publicId"] = publicId,
            ["revision"] = revision,
        };
        // If the server part is not a JSON object, the payload carries only id, publicId and
        // revision.
        if (server.ValueKind == JsonValueKind.Object)
        {
            CatalogJson.CopyString(server, node, "name", "name");
            CatalogJson.CopyString(server, node, "type", "type");
            CatalogJson.CopyDecimal(server, node, "discount_percent", "discountPercent");
            CatalogJson.CopyNumbers(server, node, "days_of_week", "daysOfWeek");
            CatalogJson.CopyTime(server, node, "start_time", "startTime");
            CatalogJson.CopyTime(server, node, "end_time", "endTime");
            CatalogJson.CopyDate(server, node, "starts_on", "startsOn");
            CatalogJson.CopyDate(server, node, "ends_on", "endsOn");
            CatalogJson.CopyBool(server, node, "stacks_with_visit_discount", "stacksWithVisitDiscount");
            CatalogJson.CopyBool(server, node, "is_active", "isActive");
        }

        var payload = new JsonObject { ["customerCampaign"] = node }.ToJsonString();
        return new CatalogCloudConflictState(payload, revision);
    }

    public static bool TryReadAccepted(string? json, out AcceptedCatalogEntity accepted)
    {
        // The out value must be assigned before the early false return, so a zeroed placeholder is
        // set first and replaced on success.
        accepted = new AcceptedCatalogEntity(0, 0, [], false);
        if (CatalogJson.OpenAccepted(json, "customerCampaign") is not var (_, id, revision)) return false;
        accepted = new AcceptedCatalogEntity(id, revision, [], false);
        return true;
    }
}
