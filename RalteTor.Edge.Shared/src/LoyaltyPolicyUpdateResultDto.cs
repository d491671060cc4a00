namespace RalteTor.Edge.Shared
{
    /// <summary>
    /// Kurum sadakat kuralı (`customer_loyalty_policies`) PATCH sonucu — Web ve Edge ortak DTO.
    /// </summary>
    public sealed record LoyaltyPolicyUpdateResultDto(
        [property: System.Text.Json.Serialization.JsonPropertyName("ok")] bool Ok,
        [property: System.Text.Json.Serialization.JsonPropertyName("statusCode")] int StatusCode = 0,
        [property: System.Text.Json.Serialization.JsonPropertyName("code")] string? Code = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("message")] string? Message = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("loyaltyVerificationRequired")] bool? LoyaltyVerificationRequired = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("visitMinMinutes")] int? VisitMinMinutes = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("visitMinAmount")] decimal? VisitMinAmount = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("loyaltyPolicyVersion")] int? LoyaltyPolicyVersion = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("revision")] int? Revision = null);

}
