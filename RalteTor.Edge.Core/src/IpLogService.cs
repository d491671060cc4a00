/*
 * Records IP log entries in the database, lists them and renders them as CSV. IngestAsync
 * deduplicates on the client UUID and saves each new row together with an "iplog.created" outbox
 * message in one SaveChangesAsync call. ListAsync returns rows newest first, optionally limited to
 * one local calendar day, and its output can be passed to BuildCsv.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using System.Text;

namespace RalteTor.Edge.Core;

public sealed record IpLogView(long Id, string LocalUuid, long? SessionId,
    DateTimeOffset Timestamp, string InternalIp, string Mac, string User);

public sealed class IpLogService(EdgeDbContext db)
{
    public async Task<IpLogView> IngestAsync(IpLogIngestRequest req, CancellationToken ct)
    {
        // idempotent on LocalUuid (generated here if absent)
        var existing = await db.IpLogs.FirstOrDefaultAsync(x => x.LocalUuid == req.LocalUuid, ct);
        if (existing is not null) return Map(existing);
        var row = new LocalIpLog
        {
            LocalUuid = string.IsNullOrWhiteSpace(req.LocalUuid) ? Guid.NewGuid().ToString("N") : req.LocalUuid,
            SessionId = req.SessionId, Timestamp = req.Timestamp,
            InternalIp = req.InternalIp, Mac = req.Mac, User = req.User,
        };
        // The row and its outbox entry are staged first so that the single save below commits
        // both.
        db.IpLogs.Add(row);
        OutboxWriter.Enqueue(db, row.LocalUuid, "iplog.created",
            new { row.InternalIp, row.Mac, row.User, row.Timestamp, row.SessionId });
        await db.SaveChangesAsync(ct);
        return Map(row);
    }

    public async Task<IReadOnlyList<IpLogView>> ListAsync(DateTime? date, CancellationToken ct)
    {
        // The whole table is loaded, and the date filter then runs in memory on each timestamp's
        // local-time date.
        IEnumerable<LocalIpLog> e = await db.IpLogs.ToListAsync(ct);
        if (date is { } d) e = e.Where(x => x.Timestamp.ToLocalTime().Date == d.Date);
        return e.OrderByDescending(x => x.Timestamp).Select(Map).ToList();
    }

    public static string BuildCsv(IReadOnlyList<IpLogView> rows)
    {
        var sb = new StringBuilder();
        sb.Append('\uFEFF'); // BOM
        sb.AppendLine("Timestamp,InternalIp,Mac,User,SessionId");
        foreach (var r in rows)
            sb.AppendLine($"{r.Timestamp.ToLocalTime():yyyy-MM-dd HH:mm:ss},{Esc(r.InternalIp)},{Esc(r.Mac)},{Esc(r.User)},{r.SessionId}");
        return sb.ToString();
    }
    private static string Esc(string v)
    {
        // A value starting with =, +, -, @, tab or CR gets an apostrophe in front, so "=1" becomes
        // "'=1".
        var s = v.Length > 0 && "=+-@\t\r".IndexOf(v[0]) >= 0 ? "'" + v : v; // formula injection guard
        // A value containing a comma, quote or line break is wrapped in quotes with inner quotes
        // doubled, so a"b becomes "a""b".
        return s.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }
    private static IpLogView Map(LocalIpLog x) => new(x.Id, x.LocalUuid, x.SessionId, x.Timestamp, x.InternalIp, x.Mac, x.User);
}
