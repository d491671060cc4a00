using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using RalteTor.Edge.Sync;

namespace RalteTor.Edge.Core;

/// <summary>
/// Destek eklerini arka planda cloud'a yükler — kullanıcıyı ASLA beklettirmez.
/// <para>
/// Akış: ticket cloud'a push'landı (CloudId var) → bekleyen ek push'lanır.
/// CloudId yoksa ek sonraki tura kalır. Bir turda en fazla <see cref="MaxPerTurn"/> ek denenir.
/// </para>
/// <para>
/// Süresi dolan (<see cref="PendingRetention"/>) yüklenmemiş ekler "atlandı" işaretlenip dosyaları
/// silinir; diskte referansı olmayan dosyalar süpürülür.
/// </para>
/// </summary>
public sealed partial class SupportAttachmentUploader
{
    /// <summary>Bir ek için en fazla yükleme denemesi.</summary>
    public const int MaxAttempts = 5;

    /// <summary>Bir turda denenen en fazla ek — kalanlar sonraki tura kalır.</summary>
    public const int MaxPerTurn = 10;

    /// <summary>Yüklenmemiş eklerin tutulma penceresi (30 gün).</summary>
    public static readonly TimeSpan PendingRetention = TimeSpan.FromDays(30);

    /// <summary>
    /// Diskte olup referansı olmayan dosyalar için bekleme süresi. Bu sürenin altındaki
    /// dosyalara dokunulmaz: taze mesajın henüz oluşmamış ek satırı olabilir.
    /// </summary>
    public static readonly TimeSpan SweepGrace = TimeSpan.FromMinutes(10);

    private static readonly TimeSpan DefaultWait = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan MinServerWait = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromHours(1);

    /// <summary>Tek upload isteğinin süre bütçesi.</summary>
    public static readonly TimeSpan UploadBudget = TimeSpan.FromSeconds(60);

    private readonly EdgeDbContext _db;
    private readonly ICloudClient _cloud;
    private readonly SupportAttachmentStore _store;
    private readonly TimeProvider _clock;

    public SupportAttachmentUploader(EdgeDbContext db, ICloudClient cloud, SupportAttachmentStore store,
                                     TimeProvider? clock = null)
    {
        _db = db;
        _cloud = cloud;
        _store = store;
        // Passing a TimeProvider lets tests control expiry and backoff times.
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>Aynı bağımlılıklarla, farklı upload bütçesine sahip bir kopya (testler için).</summary>
    internal SupportAttachmentUploader WithBudget(TimeSpan budget) =>
        new(_db, _cloud, _store, _clock) { Budget = budget };

    /// <summary>Upload bütçesi — gerçek akışta <see cref="UploadBudget"/>; test kısa bir değerle oturur
    /// (<see cref="WithBudget"/>).</summary>
    private TimeSpan Budget { get; init; } = UploadBudget;

    /// <summary>
    /// Süresi dolanları işaretle + sweep + bekleyen ekleri cloud'a gönder.
    /// </summary>
    public async Task<SupportAttachmentUploadReport> UploadPendingAsync(CancellationToken ct)
    {
        // A single timestamp is used for expiry, sweep and due checks, so every step of one turn
        // agrees on the cutoffs.
        var now = _clock.GetUtcNow();

        // 0) Yüklenmemiş ve süresi dolmuş ekler → "atlandı" + dosya silinir.
        var skipped = await ExpireStaleAsync(now, ct);

        // 1) Sweep — diskte referansı olmayan dosyalar.
        var swept = await SweepAsync(_db, _store, SweepGrace, now, ct);

        // 2) Due (henüz yüklenmemiş, atlanmamış, beklemede olmayan) eklentiler —
        //    eskiden yeniye; her turda en fazla MaxPerTurn.
        var due = await _db.SupportAttachments
            .Where(a => a.UploadedAt == null && a.SkippedAt == null)
            .OrderBy(a => a.Id)
            .ToListAsync(ct);
        // NextAttemptAt is filtered in memory after the load, so rows still waiting out a backoff
        // are dropped here. They never use up a MaxPerTurn slot.
        due = due.Where(a => !a.NextAttemptAt.HasValue || a.NextAttemptAt <= now).ToList();

        // The report still carries the expired and swept counts when nothing is due.
        if (due.Count == 0)
            return new SupportAttachmentUploadReport(0, skipped, 0, swept);

        // Toplu çözüm: her ek için ayrı sorgu yerine ticket LocalUuid → CloudId haritası bir kerede.
        var ticketUuids = due.Select(a => a.TicketLocalUuid).Distinct().ToList();
        var cloudIds = await _db.SupportTickets
            .Where(t => ticketUuids.Contains(t.LocalUuid) && t.CloudId != null)
            .ToDictionaryAsync(t => t.LocalUuid, t => t.CloudId!.Value, StringComparer.Ordinal, ct);

        var uploaded = 0;
        var deferred = 0;
        // Attachments whose ticket has no CloudId yet are filtered out before Take, so they are
        // neither counted nor charged a slot. They are picked up on a later turn once the ticket
        // is pushed.
        foreach (var attachment in due.Where(a => cloudIds.ContainsKey(a.TicketLocalUuid)).Take(MaxPerTurn))
        {
            var outcome = await UploadOneAsync(attachment, cloudIds[attachment.TicketLocalUuid], now, ct);

            uploaded += outcome == Outcome.Uploaded ? 1 : 0;
            skipped += outcome == Outcome.Skipped ? 1 : 0;
            // StopTurn counts as deferred for the current attachment, then ends the loop. Any
            // remaining due attachments are left untouched and not counted.
            deferred += outcome is Outcome.Deferred or Outcome.StopTurn ? 1 : 0;
            if (outcome == Outcome.StopTurn)
                break;
        }

        return new SupportAttachmentUploadReport(uploaded, skipped, deferred, swept);
    }

    private async Task WaitAsync(LocalSupportAttachment attachment, DateTimeOffset until, string reason, CancellationToken ct)
    {
        // The wait is saved immediately, so a later failure in the same turn does not lose it.
        attachment.NextAttemptAt = until;
        attachment.LastError = reason;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Yüklenmemiş + <see cref="PendingRetention"/>'dan eski ekleri "atlandı" işaretle ve diskini temizle
    /// (DB satırı log amaçlı kalır).
    /// </summary>
    /// <returns>Bu turda yeni atlanan ek sayısı.</returns>
    private async Task<int> ExpireStaleAsync(DateTimeOffset now, CancellationToken ct)
    {
        // This selection also matches rows that were already skipped, so their files are deleted
        // again each turn. Only rows newly marked here add to the returned count.
        var stale = (await _db.SupportAttachments.Where(a => a.UploadedAt == null).ToListAsync(ct))
            .Where(a => now - a.CreatedAt > PendingRetention)
            .ToList();
        var expired = 0;
        foreach (var attachment in stale)
            if (attachment.SkippedAt is null)
            {
                attachment.SkippedAt = now;
                attachment.LastError = "expired";
                expired++;
            }
        // Skip marks are saved before any file is deleted. If the save throws, no files are
        // removed for rows that stay unmarked.
        await _db.SaveChangesAsync(ct);
        foreach (var attachment in stale)
            DeleteQuietly(attachment.FileName);
        return expired;
    }

    private async Task SkipAsync(
        LocalSupportAttachment attachment, DateTimeOffset now, string reason, bool deleteFile, CancellationToken ct)
    {
        attachment.SkippedAt = now;
        attachment.LastError = reason;
        await _db.SaveChangesAsync(ct);
        if (deleteFile)
            DeleteQuietly(attachment.FileName);
    }

    private void DeleteQuietly(string fileName)
    {
        // Only IO and permission errors are swallowed; any other exception propagates to the
        // caller. A file left behind here can still be removed later by the sweep.
        try { _store.Delete(fileName); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Orphan/stale dosya sweep'i: yüklenmemiş ve atlanmamış (ya da süresi henüz dolmamış) eklerin
    /// dosyaları referanslı sayılır; geri kalan dosyalar <paramref name="grace"/>'ten eskiyse silinir.
    /// </summary>
    /// <returns>Silinen dosya sayısı.</returns>
    public static async Task<int> SweepAsync(
        EdgeDbContext db, SupportAttachmentStore store, TimeSpan grace, DateTimeOffset now, CancellationToken ct)
    {
        var pending = await db.SupportAttachments
            .Where(a => a.UploadedAt == null)
            .Select(a => new { a.FileName, a.SkippedAt, a.CreatedAt })
            .ToListAsync(ct);
        // An unskipped row always keeps its file. A skipped row keeps it only while younger than
        // PendingRetention, so RetryAsync can still find it. Uploaded rows are not in the set, so
        // their files become sweepable after the grace period.
        var referenced = pending
            .Where(a => !a.SkippedAt.HasValue || now - a.CreatedAt <= PendingRetention)
            .Select(a => a.FileName)
            .ToHashSet(StringComparer.Ordinal);
        return store.Sweep(referenced, grace, now);
    }

    /// <summary>Ticket'ın atlanmış ve yüklenmemiş eklerini yeniden kuyruğa alır.
    /// Dosya halen diskte değilse sayılmaz (içerik kaybolmuşsa tekrar denemek anlamsız).</summary>
    /// <returns>Kuyruğa alınan ek sayısı.</returns>
    public async Task<int> RetryAsync(string ticketLocalUuid, CancellationToken ct)
    {
        // Skipped rows whose file is gone are left skipped and not counted. Requeuing them would
        // only fail again.
        var retryable = (await _db.SupportAttachments
                .Where(a => a.TicketLocalUuid == ticketLocalUuid && a.UploadedAt == null && a.SkippedAt != null)
                .ToListAsync(ct))
            .Where(a => _store.Exists(a.FileName))
            .ToList();
        foreach (var attachment in retryable)
        {
            // Clearing SkippedAt, Attempts and NextAttemptAt makes the row due on the very next
            // turn, with a fresh MaxAttempts budget.
            attachment.SkippedAt = null;     // uploader tekrar seçecek
            attachment.Attempts = 0;
            attachment.NextAttemptAt = null;
            attachment.LastError = null;
        }
        await _db.SaveChangesAsync(ct);
        return retryable.Count;
    }

    /// <summary>
    /// The wait is 2^attempts minutes, capped at MaxBackoff. For example, 3 attempts gives 8 min,
    /// and 6 attempts gives 64, which is capped to 60 min.
    /// </summary>
    private static TimeSpan Backoff(int attempts) =>
        TimeSpan.FromMinutes(Math.Min(Math.Pow(2, attempts), MaxBackoff.TotalMinutes));

    private static TimeSpan ServerWait(TimeSpan age)
    {
        // The wait is one eighth of age, with a negative age treated as zero, then clamped to 1–60
        // min. For example, 2 h gives 15 min, 10 h gives 75 and so 60 min, and -5 min gives 1 min.
        var wait = TimeSpan.FromTicks(Math.Max(0L, age.Ticks) / 8);
        if (wait < MinServerWait) return MinServerWait;
        return wait > MaxBackoff ? MaxBackoff : wait;
    }

    private enum Outcome
    {
        Uploaded,
        Skipped,
        Deferred,
        StopTurn,
    }
}
