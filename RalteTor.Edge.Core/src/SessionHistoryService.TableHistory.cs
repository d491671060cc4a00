using System.Globalization;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core
{
    /// <summary>
    /// Masa geçmiş sayfası — masanın kapanmış oturumları, en yeni önde, imleçle sayfalanır.
    /// </summary>
    public sealed partial class SessionHistoryService
    {
        public const int DefaultLimit = 20;
        public const int MaxLimit = 100;

        /// <summary>
        /// Tek masanın KAPANMIŞ oturumları, en yeni önde; imleç oturum numarası ("<sayısal>"),
        /// yoksa ISO-8601 tarih. Ödemeler ve kapanış günlüğü yalnız sayfadaki oturumlar için
        /// ayrı sorgularla okunur. Salt okunur; yazma yok.
        /// </summary>
        public async Task<TableHistoryPage> TableHistoryAsync(long tableId, int? limit, string before, CancellationToken ct)
        {
            var table = await db.Tables.FindAsync(new object[] { tableId }, ct)
                ?? throw new KeyNotFoundException($"Masa bulunamadı (#{tableId}).");
            // Null means 20; values are clamped to 1..100, so 0 gives 1 and 500 gives 100.
            var take = Math.Clamp(limit ?? DefaultLimit, 1, MaxLimit);

            // All closed and expired sessions of the table are loaded and then sorted in memory,
            // because the sort key mixes EndedAt and StartedAt.
            var closed = await db.Sessions.AsNoTracking()
                .Where(s => s.TableId == tableId && (s.Status == SessionState.Closed || s.Status == SessionState.Expired))
                .ToListAsync(ct);

            var ordered = closed
                .OrderByDescending(SortKey).ThenByDescending(session => session.Id)
                .ToList();
            if (ResolveCursor(before, ordered) is { } cursor)
            {
                // Keeps rows strictly after the anchor in (SortKey, Id) descending order. A date
                // cursor uses long.MinValue, so rows with exactly that time are all excluded.
                ordered = ordered
                    .Where(session => SortKey(session) < cursor.Cursor
                        || (SortKey(session) == cursor.Cursor && session.Id < cursor.SessionId))
                    .ToList();
            }

            // Taking one extra row shows whether another page exists without running a count
            // query.
            var page = ordered.Take(take + 1).ToList();
            var hasMore = page.Count > take;
            page = page.Take(take).ToList();

            var sessionIds = page.Select(session => (long?)session.Id).ToList();
            var payments = await db.Payments.AsNoTracking()
                .Where(payment => sessionIds.Contains(payment.SessionId))
                .ToListAsync(ct);
            var closeRows = await db.ActivityLogs.AsNoTracking()
                .Where(row => row.Action == "session.closed" && row.EntityType == SessionEntity
                    && sessionIds.Contains(row.EntityId))
                .ToListAsync(ct);

            var rows = page.Select(session => HistoryRow(session, payments, closeRows)).ToList();
            // The next cursor is the last row's session number, which ResolveCursor maps back to
            // its (SortKey, Id) position.
            return new TableHistoryPage(tableId, table.Name, rows,
                hasMore && rows.Count > 0 ? rows[^1].SessionId.ToString(CultureInfo.InvariantCulture) : null);
        }

        /// <summary>One closed session as a history row: the closing payment's method and the user who closed it.</summary>
        private static TableHistoryRow HistoryRow(LocalSession session, IReadOnlyList<LocalPayment> payments,
            IReadOnlyList<LocalActivityLog> closeRows) =>
            new(session.Id, session.ArrivedAt ?? session.StartedAt, session.EndedAt, DurationMinutes(session),
                session.TotalAmount, session.DiscountAmount, session.PaidAmount, ClosingMethod(payments, session.Id),
                session.IsFree, ClosedBy(closeRows, session.Id), session.RefundedAt is not null,
                session.Status == SessionState.Cancelled, session.FreeAmount);

        /// <summary>
        /// A session with no end time sorts by its start time.
        /// </summary>
        private static DateTimeOffset SortKey(LocalSession session) => session.EndedAt ?? session.StartedAt;

        private static int DurationMinutes(LocalSession session)
        {
            var start = session.ArrivedAt ?? session.StartedAt;
            // A missing end gives zero minutes. Example: 89.5 minutes rounds to 90, and a negative
            // span becomes 0.
            var end = session.EndedAt ?? start;
            return Math.Max(0, (int)Math.Round((end - start).TotalMinutes, MidpointRounding.AwayFromZero));
        }

        /// <summary>Oturumu kapatan ödemenin yöntemi: son "final"/"free" ödeme, yoksa son ödeme.</summary>
        private static string ClosingMethod(IReadOnlyList<LocalPayment> payments, long sessionId)
        {
            var ordered = payments
                .Where(payment => payment.SessionId == sessionId)
                .OrderBy(payment => payment.TakenAt).ThenBy(payment => payment.Id)
                .ToList();
            if (ordered.Count == 0)
            {
                return null;
            }
            // Birincil final; saf ücretsiz kapanışta free ödemesi — ikisi de kapanış ödemesi.
            var closing = ordered.LastOrDefault(payment => payment.Type == "final" || payment.Type == "free") ?? ordered[^1];
            return closing.Method;
        }

        /// <summary>closeRows: oturum kapanış günlüğü satırları — en yeni satırın kullanıcısı kapatandır.</summary>
        private static string ClosedBy(IReadOnlyList<LocalActivityLog> closeRows, long sessionId)
            => closeRows
                .Where(row => row.EntityId == sessionId)
                .OrderByDescending(row => row.Id)
                .Select(row => row.UserName)
                .FirstOrDefault();

        /// <summary>
        /// İmleç çözümü: number → o numaralı oturumun (masanın kapanmış hesaplarında)
        /// SortKey'i satır-konumu imleci; aksi ISO-8601 → doğrudan çapa. Çözülemeyen imleç
        /// sessiz başlangıca düşmez — geçersiz imleç teşhisli hata verir.
        /// </summary>
        private static (DateTimeOffset Cursor, long SessionId)? ResolveCursor(string before, List<LocalSession> ordered)
        {
            if (string.IsNullOrWhiteSpace(before))
            {
                return null;
            }
            var trimmed = before.Trim();
            if (long.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var sessionId))
            {
                // A session number from another table, or from an open session, is not in the list
                // and throws instead of silently restarting from the first page.
                var anchor = ordered.FirstOrDefault(session => session.Id == sessionId)
                    ?? throw new InvalidOperationException($"Sayfa imleci çözülemedi: bu masada #{sessionId} numaralı kapanmış hesap yok.");
                return (SortKey(anchor), anchor.Id);
            }
            // RoundtripKind keeps an explicit offset or "Z"; strings that are not numbers and not
            // dates throw below.
            if (DateTimeOffset.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var instant))
            {
                return (instant, long.MinValue);
            }
            throw new InvalidOperationException("Sayfa imleci geçersiz — oturum numarası veya ISO-8601 tarih bekleniyor.");
        }
    }
}
