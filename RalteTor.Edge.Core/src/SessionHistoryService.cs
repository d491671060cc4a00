/*
 * Builds two read-only views of one session's history. The timeline combines activity-log rows for
 * the session and for each of its orders, and attaches to each row the payload of the nearest
 * outbox event with the same event type. The change list reads extension and tariff-change outbox
 * events whose idempotency key carries the session's local UUID, turns each JSON payload into a
 * change entry, and returns them newest first. Small static readers pull typed fields from
 * payloads and return null for any field that is missing or has the wrong kind.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core
{
    /// <summary>
    /// Oturum geçmişi okumaları — masa/oturum ekranlarındaki zaman çizelgesi ve değişiklik listesi (read-only).
    /// Zaman çizelgesi yerel etkinlik günlüğünden, değişiklikler outbox payload'larından türetilir.
    /// Salt okunur: oturum defterleri değiştirilmez.
    /// </summary>
    public sealed partial class SessionHistoryService
    {
        /// <summary>
        /// Shared with the table-history half of this partial class; every query goes through it
        /// with AsNoTracking.
        /// </summary>
        private readonly EdgeDbContext db;

        /// <summary>
        /// Values compared against ActivityLogs.EntityType; SessionEntity also filters close rows
        /// in TableHistoryAsync.
        /// </summary>
        private const string SessionEntity = "session";
        private const string OrderEntity = "order";

        public SessionHistoryService(EdgeDbContext db)
        {
            this.db = db;
        }

        public async Task<IReadOnlyList<SessionTimelineEntry>> TimelineAsync(long sessionId, CancellationToken ct)
        {
            // Varlık denetlenir ki var olmayan oturuma boş çizelge dönmesin.
            var exists = await db.Sessions.AsNoTracking().AnyAsync(s => s.Id == sessionId, ct);
            if (!exists)
            {
                throw new KeyNotFoundException($"Oturum bulunamadı (#{sessionId}).");
            }

            // Sipariş günlüğü satırları sipariş kimliğiyle eşlenir.
            var orderEntityIds = await db.Orders.AsNoTracking()
                .Where(o => o.SessionId == sessionId)
                .Select(o => (long?)o.Id).ToListAsync(ct);

            // Two sources in one query: rows logged against the session itself, plus rows logged
            // against any of its orders.
            var rows = await db.ActivityLogs.AsNoTracking()
                .Where(row => (row.EntityType == SessionEntity && row.EntityId == sessionId)
                    || (row.EntityType == OrderEntity
                        && orderEntityIds.Contains(row.EntityId)))
                .ToListAsync(ct);

            // Satırın payload'ı, aynı türdeki zamanca en yakın outbox olayından okunur.
            var sessionUuid = await db.Sessions.AsNoTracking()
                .Where(s => s.Id == sessionId).Select(s => s.LocalUuid).FirstOrDefaultAsync(ct);

            // When the session has no local UUID, no events are loaded, so every timeline entry
            // gets a null payload. The prefix here has no trailing colon.
            var payloads = string.IsNullOrEmpty(sessionUuid) ? [] : await db.Outbox.AsNoTracking()
                .Where(evt => evt.IdempotencyKey.StartsWith(sessionUuid))
                .Select(evt => new { evt.EventType, evt.PayloadJson, evt.CreatedAt })
                .ToListAsync(ct);

            // Picks the event of the row's action type with the smallest absolute time gap.
            // Example: a row at 12:00:05 with events at 12:00:00 and 12:00:30 gets the first one
            // (5 s against 25 s). Several rows may receive the same payload, and a row gets null
            // when no event has its type.
            string PayloadFor(string action, DateTimeOffset at)
                => payloads
                    .Where(evt => string.Equals(evt.EventType, action, StringComparison.Ordinal))
                    .OrderBy(evt => Math.Abs((evt.CreatedAt - at).Ticks))
                    .Select(evt => evt.PayloadJson)
                    .FirstOrDefault();

            // Rows with a blank description are dropped. Id breaks ties between equal timestamps,
            // and times are converted to UTC.
            return rows
                .Where(row => !string.IsNullOrWhiteSpace(row.Description))
                .OrderBy(row => row.CreatedAt).ThenBy(row => row.Id)
                .Select(row => new SessionTimelineEntry(
                    row.CreatedAt.ToUniversalTime(), row.Action, row.Description,
                    row.Amount, row.UserName, row.Via,
                    PayloadFor(row.Action, row.CreatedAt)))
                .ToList();
        }

        /// <summary>
        /// Oturumun süre, başlangıç saati, oyuncu sayısı ve tarife değişiklikleri — outbox'taki
        /// session.extended / session.tariff_changed olaylarından, en yeni önde.
        /// </summary>
        public async Task<IReadOnlyList<SessionChangeEntry>> ChangesAsync(long sessionId, CancellationToken ct)
        {
            // FirstOrDefault yields null both for an unknown id and for a session whose LocalUuid
            // is null, so both cases throw here. Only an empty UUID reaches the empty-list return
            // below.
            var sessionUuid = await db.Sessions.AsNoTracking()
                .Where(session => session.Id == sessionId).Select(session => session.LocalUuid).FirstOrDefaultAsync(ct)
                ?? throw new KeyNotFoundException($"Oturum bulunamadı (#{sessionId}).");
            if (string.IsNullOrEmpty(sessionUuid))
            {
                return Array.Empty<SessionChangeEntry>();
            }

            // The colon keeps a UUID that is a prefix of another key from matching it.
            var prefix = sessionUuid + ":";
            var events = await db.Outbox.AsNoTracking()
                .Where(evt => evt.IdempotencyKey.StartsWith(prefix)
                    && (evt.EventType == "session.extended" || evt.EventType == "session.tariff_changed"))
                .Select(evt => new { evt.Id, evt.Seq, evt.EventType, evt.PayloadJson, evt.CreatedAt })
                .ToListAsync(ct);

            // Loaded once so TariffName can fall back to catalog names without a query per event.
            var tariffNames = await db.Tariffs.AsNoTracking()
                .Select(tariff => new { tariff.Id, tariff.Name })
                .ToDictionaryAsync(tariff => tariff.Id, tariff => tariff.Name, ct);

            // Seq and Id travel with each entry so the final sort can run after filtering.
            var changes = new List<(long Seq, long Id, SessionChangeEntry Change)>();
            foreach (var evt in events)
            {
                // The using disposes the document on each iteration. Change entries hold only
                // copied strings and numbers, not JsonElements.
                using var doc = ParsePayload(evt.PayloadJson);
                // Payloads that do not parse, or whose root is not an object, are skipped.
                if (doc is null)
                {
                    continue;
                }
                // The query admits only two event types, so anything that is not a tariff change
                // is an extension.
                var change = evt.EventType == "session.tariff_changed"
                    ? TariffChange(doc.RootElement, evt.CreatedAt, tariffNames)
                    : ExtendedChange(doc.RootElement, evt.CreatedAt);
                if (change is not null)
                {
                    changes.Add((evt.Seq, evt.Id, change));
                }
            }

            // Newest first by Seq; Id orders events that share a Seq.
            return changes
                .OrderByDescending(change => change.Seq).ThenByDescending(change => change.Id)
                .Select(change => change.Change)
                .ToList();
        }

        /// <summary>
        /// session.extended payload'ı → değişiklik satırı (başlangıç saati düzeltmesi, süre sınırı,
        /// oyuncu sayısı ya da eklenen süre); tanınmayan payload sessizce atlanır.
        /// </summary>
        private static SessionChangeEntry ExtendedChange(JsonElement payload, DateTimeOffset at)
        {
            var credentialName = Text(payload, "credentialName");
            // A corrected arrival time makes the row a start_time change, whatever other fields the
            // payload holds.
            var correctedAt = Time(payload, "arrivedAt");
            if (correctedAt is { } corrected)
            {
                var previous = Time(payload, "previousArrivedAt");
                return new SessionChangeEntry(at, "start_time", credentialName, null, previous, corrected,
                    null, null, null, null, null, null, null, false, previous.HasValue);
            }
            // These checks run in a fixed order and the first match wins. Example:
            // {"kind":"set","add":30} becomes a time_limit row and its "add" is ignored.
            var action = Text(payload, "kind");
            if (action == "set" || action == "unlimited")
            {
                return new SessionChangeEntry(at, "time_limit", credentialName, Text(payload, "reason"), null, null,
                    Int(payload, "previousTotalMinutes"), Int(payload, "totalMinutes"), null, null, null, null, null, false, true);
            }
            if (Int(payload, "playerCountFrom") is { } playerCountFrom)
            {
                return new SessionChangeEntry(at, "players", credentialName, null, null, null,
                    null, null, null, null, null, playerCountFrom, Int(payload, "playerCount"), false, true);
            }
            // A zero or negative add yields no row, so {"add":0} returns null.
            if (Int(payload, "add") is { } minutes && minutes > 0)
            {
                return new SessionChangeEntry(at, "add_time", credentialName, null, null, null,
                    null, null, null, null, minutes, null, null, false, true);
            }
            return null;
        }

        /// <summary>
        /// session.tariff_changed payload'ı → değişiklik satırı. Tarife aynı kaldıysa yalnız oyuncu
        /// sayısı değişikliği gösterilir; tarife adı payload'dan, yoksa katalogdan, yoksa kimlikten gelir.
        /// </summary>
        private static SessionChangeEntry TariffChange(JsonElement payload, DateTimeOffset at, IReadOnlyDictionary<long, string> tariffNames)
        {
            var credentialName = Text(payload, "credentialName");
            // Only a JSON true literal counts; "true" as a string or 1 gives false.
            var applyFromArrival = payload.TryGetProperty("fromArrival", out var appliedElement)
                && appliedElement.ValueKind == JsonValueKind.True;
            var from = Long(payload, "fromTariffId");
            var to = Long(payload, "toTariffId");
            // Nullable equality: a payload with neither tariff id also takes this branch.
            if (from == to)
            {
                var playerCountFrom = Int(payload, "playerCountFrom");
                var playerCountTo = Int(payload, "playerCount");
                // Example: tariffs 3 → 3 with playerCountFrom 2 and playerCount 4 yields a players
                // row 2 → 4. The same counts, or no playerCountFrom, give no row.
                if (playerCountFrom is null || playerCountFrom == playerCountTo)
                {
                    return null;
                }
                return new SessionChangeEntry(at, "players", credentialName, null, null, null,
                    null, null, null, null, null, playerCountFrom, playerCountTo, applyFromArrival, true);
            }
            // Names are resolved only when the tariff actually changed.
            var fromName = TariffName(payload, "fromTariffName", from, tariffNames);
            var toName = TariffName(payload, "toTariffName", to, tariffNames);
            return new SessionChangeEntry(at, "tariff", credentialName, null, null, null,
                null, null, fromName, toName, null, null, null, applyFromArrival, true);
        }

        /// <summary>
        /// Falls back from the payload name to the catalog name to "#id". Example: id 7 with no
        /// name in the payload and no catalog entry gives "#7". With no id it gives null.
        /// </summary>
        private static string TariffName(JsonElement payload, string name, long? id, IReadOnlyDictionary<long, string> tariffNames)
            => Text(payload, name)
                ?? (id is { } catalogId && tariffNames.TryGetValue(catalogId, out var tariffName) ? tariffName : id is { } tariffId ? $"#{tariffId}" : null);

        #region payload yardımcıları

        private static JsonDocument ParsePayload(string json)
        {
            try
            {
                var doc = JsonDocument.Parse(json);
                // The caller reads properties from the root, so only an object root is returned.
                // Any other root is disposed here rather than leaked.
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    return doc;
                }
                doc.Dispose();
                return null;
            }
            catch (JsonException)
            {
                // Malformed JSON is treated like an unrecognised payload and skipped by the
                // caller.
                return null;
            }
        }

        /// <summary>
        /// Strings that are empty or whitespace-only count as absent, which lets the ?? fallbacks
        /// apply.
        /// </summary>
        private static string Text(JsonElement payload, string name)
            => payload.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(element.GetString())
                ? element.GetString()
                : null;

        /// <summary>
        /// Non-integers such as 2.5, and numbers outside the Int32 range, give null.
        /// </summary>
        private static int? Int(JsonElement payload, string name)
            => payload.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var value) ? value : null;

        private static long? Long(JsonElement payload, string name)
            => payload.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out var value) ? value : null;

        /// <summary>
        /// Only string values that TryGetDateTimeOffset can parse produce a time; a JSON number is
        /// ignored.
        /// </summary>
        private static DateTimeOffset? Time(JsonElement payload, string name)
            => payload.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String && element.TryGetDateTimeOffset(out var value) ? value : null;

        #endregion
    }
}
