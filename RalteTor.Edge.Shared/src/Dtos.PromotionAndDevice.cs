using System;

namespace RalteTor.Edge.Shared
{
    /// <summary>
    /// Wire shape of a promotion as returned by the master server. Kept as a
    /// small record (no DTO-mapping helpers) on purpose: both the edge agent
    /// and any other client read the JSON shape. Centralising the shape here
    /// keeps the round-trip honest: the push endpoint deserialises the same
    /// record the pull endpoint serialises, so a new field added in one place
    /// can't silently go missing on the other side.
    /// </summary>
    public sealed record PromotionDto(
        long      Id,
        string    Name,
        string    Type,
        decimal   Value,
        decimal?  MaxDiscount,
        bool      IsActive,
        DateTimeOffset? StartsAt,
        DateTimeOffset? EndsAt,
        // ── Happy-hour extensions ──────────────────────────────────────
        // All null/0 by default so older payloads still parse.
        string?   DaysOfWeekCsv         = null,
        string?   StartTime             = null,
        string?   EndTime               = null,
        decimal?  MinBasket             = null,
        string?   ApplicableCategoriesCsv = null,
        // Add-only field (deployment-safe): default false on payloads
        // from older masters that don't yet emit it.
        bool      OfflineAllowed        = false,
        int?      UsageLimit            = null,
        int?      UsagePerCustomer      = null,
        bool      FirstTimeOnly         = false,
        int       UsageCount            = 0,
        // Used to choose the better deal when several promotions apply.
        // Defaulted so old payloads still parse.
        int       Priority              = 0,
        string?   PublicId              = null,
        // ── Optimistic-concurrency revision counter ────────────────────
        // Add-only contract: defaulted to 0 so payloads from older masters
        // don't trip the parser.
        int       Revision              = 0
    );

    /// <summary>
    /// Wire shape of a device as returned by the master. Lets clients hold
    /// the same canonical snapshot without depending on each other's types.
    /// </summary>
    public sealed record DeviceDto(
        long   Id,
        string DeviceNo,
        string? Name,
        string Type,
        string Status
    );
}
