/*
 * Result records for customer phone and PIN verification, serialised to JSON under the camelCase
 * names in their attributes. A success carries the customer, verification code, expiry, method,
 * policy version and verified visits. A failure carries the error, message, retry delay and
 * remaining attempts. Every field but Ok is optional, so a result can be built from Ok and a
 * status code alone. The custom PrintMembers limits what the record's ToString writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RalteTor.Edge.Shared
{
    /// <summary>Müşteri doğrulama (telefon+PIN) sonucu.</summary>
    public sealed record CustomerVerifyResultDto(
        [property: System.Text.Json.Serialization.JsonPropertyName("ok")] bool Ok,
        [property: System.Text.Json.Serialization.JsonPropertyName("statusCode")] int StatusCode = 0,
        [property: System.Text.Json.Serialization.JsonPropertyName("customerId")] long? CustomerId = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("customer")] CustomerDto? Customer = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("verificationCode")] string? VerificationCode = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("expiresAt")] DateTimeOffset? ExpiresAt = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("method")] string? Method = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("policyVersion")] int? PolicyVersion = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("verifiedVisits")] IReadOnlyList<VerifiedVisitDto>? VerifiedVisits = null,
        // Hata sonuçları için (Ok=false):
        [property: System.Text.Json.Serialization.JsonPropertyName("error")] string? Error = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("message")] string? Message = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("retryAfterSeconds")] int? RetryAfterSeconds = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("remainingAttempts")] int? RemainingAttempts = null)
    {
        // Doğrulama kodu ToString çıktısına (ve loglara) yazılmaz.
        private bool PrintMembers(StringBuilder builder)
        {
            // Only these five members are written, so the verification code, customer, expiry,
            // visits and retry fields stay out of the text. The cast to object makes a null
            // CustomerId print as nothing, giving for example "Ok = False, StatusCode = 429,
            // CustomerId = , Method = , Error = ...".
            builder.Append("Ok = ").Append(Ok).Append(", StatusCode = ").Append(StatusCode).Append(", CustomerId = ").Append((object?)CustomerId).Append(", Method = ").Append(Method).Append(", Error = ").Append(Error);
            // Returning true tells the record's ToString that members were written, so it adds a
            // space before the closing brace.
            return true;
        }
    }

    /// <summary>
    /// One verified visit, holding its day as a string and the session UUID.
    /// </summary>
    public sealed record VerifiedVisitDto(
        [property: System.Text.Json.Serialization.JsonPropertyName("day")] string Day,
        [property: System.Text.Json.Serialization.JsonPropertyName("sessionUuid")] string SessionUuid);
}
