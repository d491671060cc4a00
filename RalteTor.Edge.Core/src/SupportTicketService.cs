/*
 * Manages a station's support tickets. New tickets and their image attachments are saved locally
 * in one save, together with an outbox event. Listing, detail, reply, rating and image requests go
 * to the cloud client, each under its own time budget. A local ticket is keyed by its normalized
 * mutation id (LocalUuid), and cloud tickets carry the same value, so the overview can drop local
 * rows the cloud already lists. When a cloud read fails, the code falls back to local rows or the
 * last cached notification view instead of throwing.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using RalteTor.Edge.Sync;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RalteTor.Edge.Core;

/// <summary>
/// Joins local rows from EdgeDbContext with remote data from ICloudClient. The optional
/// dependencies change behaviour. Without attachmentStore, creating a ticket with images throws.
/// Without notifications, every notification read goes to the cloud. Without actor, cloud calls get
/// a null credential and every local ticket is visible.
/// </summary>
public sealed class SupportTicketService
{
    // Bulut çağrılarının süre sınırları; ekli yanıt daha uzun bir bütçe alır.
    private static readonly TimeSpan CloudReadBudget = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan CloudReplyBudget = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Used by ReplyAsync whenever at least one image is attached; a text-only reply gets the
    /// 15-second budget instead.
    /// </summary>
    private static readonly TimeSpan CloudAttachmentReplyBudget = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Used only by AttachmentAsync when fetching an image or its thumbnail.
    /// </summary>
    private static readonly TimeSpan CloudImageBudget = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Caps only the local rows read in OverviewAsync (newest by Id first); the cloud list is
    /// passed through uncapped.
    /// </summary>
    public const int MaxListedRows = 100;

    /// <summary>
    /// NoticeFor also returns this when the cloud fails with a blank message, not only when it is
    /// offline.
    /// </summary>
    private const string OfflineNotice = "Bağlantı yok. Liste bu kasanın bildiği hâliyle gösteriliyor; yeni talep bağlantı gelince gönderilir.";
    private const string OfflineDetail = "Bağlantı yok. Mesajlar bağlantı gelince okunabilir.";
    private const string OfflineReply = "Bağlantı yok, yanıt gönderilemedi. Yazdığınız ve eklediğiniz görseller duruyor; bağlantı gelince yeniden gönderin.";
    private const string OfflineRate = "Bağlantı yok, puan gönderilemedi.";
    private const string OfflineImage = "Bağlantı yok, görsel açılamadı.";
    /// <summary>
    /// Returned when the cloud calls a reply a duplicate but a re-read of the ticket cannot confirm
    /// the reply is there.
    /// </summary>
    private const string UnconfirmedReply = "Yanıtınız bulutta henüz görünmüyor. Yazdığınız ve eklediğiniz görseller duruyor; birazdan yeniden gönderin.";

    private readonly EdgeDbContext db;
    private readonly ICloudClient cloud;
    private readonly StationContext? actor;
    private readonly SupportNotificationCache? notifications;
    private readonly SupportAttachmentStore? attachmentStore;

    public SupportTicketService(
        EdgeDbContext db,
        ICloudClient cloud,
        StationContext? actor = null,
        SupportNotificationCache? notifications = null,
        SupportAttachmentStore? attachmentStore = null)
    {
        this.db = db;
        this.cloud = cloud;
        this.actor = actor;
        this.notifications = notifications;
        this.attachmentStore = attachmentStore;
    }

    /// <summary>
    /// Validates the request, then reads and checks the images against the stored policy. It
    /// derives the local id from the mutation id. It then returns the stored ticket if this is a
    /// replay, or writes the ticket, its outbox event and its attachment rows in one SaveChanges.
    /// </summary>
    public async Task<SupportTicketItem> CreateAsync(
        CreateSupportTicketRequest request, CancellationToken ct)
    {
        var validation = SupportTicketCatalog.Validate(
            request.Category, request.Priority, request.Subject, request.Body);
        if (validation is not null)
        {
            throw new InvalidOperationException(validation);
        }

        // Sıra bilerek bu: önce bütün resimler okunup kabul edilir, sonra tek SaveChanges
        // hem talebi hem dosyalarını yazar.
        var images = await ReadAttachmentsAsync(request.Attachments, ct);
        // ReadAttachmentsAsync only needs the policy row, so the store can still be missing;
        // without this check the loop below would dereference a null store.
        if (images.Count > 0 && attachmentStore is null)
        {
            throw new InvalidOperationException(
                "Görsel eki şu an eklenemiyor: bulut bu kasadan görsel kabul etmiyor.");
        }

        // The mutation id becomes the ticket's LocalUuid, so resending the same id finds the row
        // written the first time.
        var localUuid = NormalizeLocalUuid(request.MutationId);
        // The handle is disposed when the method returns or throws, covering the replay check and
        // the save.
        using var mutation = await MutationId.AcquireAsync("support", localUuid, ct);

        var category = request.Category;
        // Categories that do not ask for a priority always store "normal", so the replay
        // comparison below also sees "normal" whatever priority was sent.
        var priority = SupportTicketCatalog.AsksPriority(category) ? request.Priority : "normal";
        var subject = request.Subject.Trim();
        var body = request.Body.Trim();

        // Dosya adı UUID'yle üretilir (yol yürütülemez); kullanıcının adı veritabanında.
        // Tekrar oynatılan iş dosya yazmadan dönsün diye hash de burada.
        var hashes = images.Select(SupportAttachmentStore.Sha256).ToList();

        // Not filtered by actor: a replayed mutation id matches the ticket whoever created it.
        var existing = await db.SupportTickets
            .FirstOrDefaultAsync(ticket => ticket.LocalUuid == localUuid, ct);

        if (existing is not null)
        {
            // Aynı mutationId farklı bir içerikle geldiyse istek hataya düşer.
            // Eklerle beraber bakılır: aynı yazı + aynı resimler tekrardır.
            var storedHashes = await db.SupportAttachments
                .Where(attachment => attachment.TicketLocalUuid == localUuid)
                .OrderBy(attachment => attachment.Position)
                .Select(attachment => attachment.Sha256)
                .ToListAsync(ct);
            // A replay must match category, priority, the trimmed subject and body, and the image
            // hashes in Position order, compared ordinally. For example, resending the same text
            // with the two images swapped gives a different hash sequence and throws.
            if (existing.Category != category || existing.Priority != priority
                || existing.Subject != subject || existing.Body != body
                || !storedHashes.SequenceEqual(hashes, StringComparer.Ordinal))
            {
                throw new InvalidOperationException(
                    "mutationId farklı bir destek kaydı için daha önce kullanılmış.");
            }

            // A replay is never marked undeliverable. Its attachment note is picked from the notes
            // of every pending attachment, so it is null once all of its images are uploaded.
            return ToLocalItem(
                existing, false, (await AttachmentNotesAsync(ct))
                    .GetValueOrDefault(localUuid));
        }

        // CreatedAt is reused for every attachment row, so a ticket and its attachments share one
        // timestamp.
        var created = new LocalSupportTicket
        {
            LocalUuid = localUuid,
            Category = category,
            Priority = priority,
            Subject = subject,
            Body = body,
            CreatedAt = DateTimeOffset.UtcNow,
            CredentialId = actor?.CredentialId
        };

        // The ticket and its outbox event are only added to the context here; they are persisted
        // by the single SaveChanges inside the try block below.
        db.SupportTickets.Add(created);
        var build = BuildInfo.FromAssembly(typeof(SupportTicketService).Assembly);
        OutboxWriter.EnqueueSupportTicket(
            db, created, build.Version, Environment.MachineName,
            SupportTicketCatalog.NormalizeScreen(request.Screen), actor);

        // Dosyalar önce yazılır, sonra tek SaveChanges talebi de ekleri de kaydeder.
        // SaveChanges bozulursa az önce yazılanlar silinir.
        var writtenFiles = new List<string>();
        // Files go to disk before the save. If any write or the save throws, including on
        // cancellation, the files written so far are deleted and the exception is rethrown.
        try
        {
            // The loop index becomes Position and also selects the matching precomputed hash. For
            // example, the second image gets Position 1 and hashes[1].
            for (var position = 0; position < images.Count; position += 1)
            {
                var format = SupportAttachmentCatalog.DetectFormat(images[position]);
                // "N" format gives 32 hex characters without hyphens; the store builds the file
                // name from this id and the detected format's extension.
                var attachmentUuid = Guid.NewGuid().ToString("N");
                // The null-forgiving operator holds because the loop only runs when there are
                // images, and then the earlier check has already required a store.
                var fileName = await attachmentStore!.WriteAsync(
                    attachmentUuid, SupportAttachmentCatalog.Extension(format), images[position], ct);
                writtenFiles.Add(fileName);

                db.SupportAttachments.Add(new LocalSupportAttachment
                {
                    AttachmentUuid = attachmentUuid,
                    TicketLocalUuid = localUuid,
                    FileName = fileName,
                    Format = format,
                    SizeBytes = images[position].Length,
                    Sha256 = hashes[position],
                    Position = position,
                    CredentialId = actor?.CredentialId,
                    CreatedAt = created.CreatedAt
                });
            }

            await db.SaveChangesAsync(ct);
        }
        catch
        {
            // The catch has no filter, so cancellation and save failures also remove the written
            // files.
            DeleteQuietly(writtenFiles);
            throw;
        }

        // A fresh ticket with images reports "Ekler gönderiliyor" with no retry; without images it
        // carries no attachment note.
        return ToLocalItem(
            created, false,
            images.Count > 0 ? new AttachmentState("Ekler gönderiliyor", false) : null);
    }

    /// <summary>Yerel talep kimliği normalize edilmiş mutationId'dir; iki nokta içeremez.</summary>
    private static string NormalizeLocalUuid(string? mutationId)
    {
        // The colon check runs on the normalized value, so a colon that survives normalization is
        // refused.
        var normalized = MutationId.Normalize(mutationId);
        if (normalized.Contains(':'))
        {
            throw new InvalidOperationException("mutationId iki nokta içeremez.");
        }
        return normalized;
    }

    /// <summary>Eklenecek görseli gönderimden önce ilkeye göre hazırlar.</summary>
    public async Task<PreparedSupportImage> PrepareAsync(
        PrepareSupportAttachmentRequest request, CancellationToken ct)
    {
        // Needs both a stored policy and Windows; either missing gives the same refusal message
        // used when the cloud accepts no images.
        var policy = await SupportAttachmentPolicyStore.ReadAsync(db, ct);
        if (policy is null || !OperatingSystem.IsWindows())
        {
            throw new InvalidOperationException(
                "Görsel eki şu an eklenemiyor: bulut bu kasadan görsel kabul etmiyor.");
        }

        // Base64 çözülmeden önce boyuna bakılır.
        var encodedLength = request.DataBase64?.Length ?? 0;
        // Estimates the decoded size as length / 4 * 3 before decoding. For example, 8,000
        // characters estimate 6,000 bytes. The long cast keeps the multiplication from overflowing
        // int. A null or empty string skips this check and fails at decoding instead.
        if (encodedLength > 0 && (long)(encodedLength / 4) * 3 > 20971523L)
        {
            throw new InvalidOperationException(SupportAttachmentCatalog.SourceTooLarge);
        }

        // A string that cannot be decoded yields null here and becomes a readable error.
        var bytes = SupportAttachmentCatalog.DecodeBase64(request.DataBase64)
            ?? throw new InvalidOperationException("Görsel okunamadı, dosya bozuk olabilir.");

        return SupportImageNormalizer.Normalize(bytes, policy);
    }

    /// <summary>Kimliği olan ve tüm talepleri görmeyen oturum yalnız kendi taleplerini görür.</summary>
    private IQueryable<LocalSupportTicket> VisibleLocalTickets()
    {
        // Matches only an actor with a non-null CredentialId. An actor without a credential, or
        // one allowed to see all tickets, falls through to every row.
        if (actor is { CredentialId: { } ownId } && !actor.SeesAllSupportTickets)
        {
            return db.SupportTickets.Where(ticket => ticket.CredentialId == ownId);
        }
        return db.SupportTickets;
    }

    public async Task<SupportOverview> OverviewAsync(CancellationToken ct)
    {
        // Ordering by Id descending before Take keeps the newest 100 local rows; AsNoTracking
        // avoids tracking rows that are only mapped to items.
        var localRows = await VisibleLocalTickets()
            .AsNoTracking()
            .OrderByDescending(ticket => ticket.Id)
            .Take(MaxListedRows)
            .ToListAsync(ct);
        // All local reads happen before the cloud call, so the failure branch can still build a
        // full list.
        var policy = await SupportAttachmentPolicyStore.ReadAsync(db, ct);
        var undeliverableKeys = await UndeliverableKeysAsync(ct);
        var attachmentNotes = await AttachmentNotesAsync(ct);

        // The linked source cancels on either the caller's token or the 6-second read budget,
        // whichever comes first.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(CloudReadBudget);

        var fromCloud = await cloud.GetSupportTicketsAsync(actor?.CredentialId, budget.Token);
        // On a cloud failure, every visible local row is listed, including already synced ones,
        // with a notice and the cloud flag false.
        if (!fromCloud.Ok)
        {
            return new SupportOverview(
                false, NoticeFor(fromCloud.Error, fromCloud.Message),
                localRows.Select(row => ToLocalItem(
                    row,
                    undeliverableKeys.Contains(OutboxWriter.SupportTicketKey(row.LocalUuid)),
                    row.LocalUuid is null ? null : attachmentNotes.GetValueOrDefault(row.LocalUuid))).ToList(),
                policy);
        }

        // Cloud tickets without a LocalUuid never match a local row and are skipped here.
        var cloudUuids = fromCloud.Tickets
            .Where(ticket => ticket.LocalUuid is not null)
            .Select(ticket => ticket.LocalUuid!)
            .ToHashSet(StringComparer.Ordinal);

        // Buluta henüz ulaşmamış yerel talepler listenin başında gösterilir.
        var waitingLocally = localRows
            .Where(row => row.SyncStatus != SyncStatus.Synced && !cloudUuids.Contains(row.LocalUuid))
            .Select(row => ToLocalItem(
                row,
                undeliverableKeys.Contains(OutboxWriter.SupportTicketKey(row.LocalUuid)),
                row.LocalUuid is null ? null : attachmentNotes.GetValueOrDefault(row.LocalUuid)));

        // Fetched only on the success path; if this second cloud call fails, the unread set comes
        // from the last cached view, or from the unavailable default when nothing is cached.
        var notification = await NotificationsAsync(ct);
        var unreadTicketIds = notification.Items.Select(item => item.TicketId).ToHashSet();

        // Unsent local rows come first, then cloud tickets in the cloud's order. A synced local
        // row appears only through its cloud copy, so it is not listed when the cloud list omits
        // it.
        return new SupportOverview(
            true, null,
            waitingLocally.Concat(fromCloud.Tickets.Select(ticket => ToCloudItem(
                ticket, unreadTicketIds.Contains(ticket.Id),
                ticket.LocalUuid is null ? null : attachmentNotes.GetValueOrDefault(ticket.LocalUuid)))).ToList(),
            policy);
    }

    /// <summary>Okunmamış yanıt bildirimleri önbellek tazeyse oradan, değilse buluttan okunur.</summary>
    public async Task<SupportNotificationsView> NotificationsAsync(CancellationToken ct)
    {
        // One timestamp serves both the freshness check and the store, so a stored view is dated
        // to when the read began.
        var now = DateTimeOffset.UtcNow;
        var credentialId = actor?.CredentialId;

        // A fresh cached view for this credential skips the cloud call entirely.
        if (notifications?.Fresh(credentialId, now) is { } fresh)
        {
            return fresh;
        }

        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(CloudReadBudget);

        var result = await cloud.GetSupportNotificationsAsync(credentialId, budget.Token);
        if (!result.Ok)
        {
            // On failure, the last stored view is returned even if stale, otherwise the
            // unavailable default. The `with` expression marks the returned copy as unavailable,
            // and nothing is stored.
            return (notifications?.Last(credentialId)
                    ?? SupportNotificationsView.Unavailable)
                with { CloudAvailable = false };
        }

        var view = new SupportNotificationsView(true, result.UnreadCount, result.Items);
        // Cached per credential id, so a null credential has its own entry.
        notifications?.Store(credentialId, view, now);
        return view;
    }

    /// <summary>Kuyrukta atlanmış ve gönderilmemiş destek talebi satırlarının anahtarları.</summary>
    private async Task<HashSet<string>> UndeliverableKeysAsync(CancellationToken ct)
    {
        // Selects ticket events that were skipped and never synced; OverviewAsync matches these
        // keys against OutboxWriter.SupportTicketKey(LocalUuid).
        var keys = await db.Outbox
            .Where(row => row.EventType == "support.ticket_created"
                && row.SkippedAt != null && row.SyncedAt == null)
            .Select(row => row.IdempotencyKey)
            .ToListAsync(ct);
        return keys.ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>Henüz yüklenmemiş eklerin talep başına durumu: biri atlanmışsa
    /// "gönderilemedi", dosyası duruyorsa yeniden denenebilir.</summary>
    private async Task<Dictionary<string, AttachmentState>> AttachmentNotesAsync(CancellationToken ct)
    {
        // Reads every attachment not yet uploaded, across all tickets and not filtered by actor;
        // callers pick the entries they need.
        var rows = await db.SupportAttachments
            .AsNoTracking()
            .Where(attachment => attachment.UploadedAt == null)
            .Select(attachment => new
            {
                attachment.TicketLocalUuid,
                attachment.FileName,
                Failed = attachment.SkippedAt != null
            })
            .ToListAsync(ct);

        // Groups by ticket. If any attachment was skipped, the note is "Ek gönderilemedi", and
        // retry is offered only while a skipped file still exists on disk. Otherwise the note is
        // "Ekler gönderiliyor" with no retry. Uploaded attachments are excluded, so a fully
        // uploaded ticket gets no entry.
        return rows.GroupBy(attachment => attachment.TicketLocalUuid, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.Any(attachment => attachment.Failed)
                    ? new AttachmentState("Ek gönderilemedi",
                        group.Any(attachment => attachment.Failed
                            && attachmentStore?.Exists(attachment.FileName) == true))
                    : new AttachmentState("Ekler gönderiliyor", false),
                StringComparer.Ordinal);
    }

    /// <summary>Bulut talebine bağlı, henüz yüklenmemiş ve hâlâ gönderilebilecek yerel eklerin sayısı.</summary>
    private async Task<int> PendingLocalAttachmentsAsync(long cloudId, CancellationToken ct)
    {
        // A cloud ticket with no local row, such as one never created through this station's
        // database, has no LocalUuid and counts zero.
        var localUuid = await db.SupportTickets
            .Where(ticket => ticket.CloudId == cloudId)
            .Select(ticket => ticket.LocalUuid)
            .FirstOrDefaultAsync(ct);
        if (localUuid is null)
        {
            return 0;
        }

        var rows = await db.SupportAttachments
            .AsNoTracking()
            .Where(attachment => attachment.TicketLocalUuid == localUuid && attachment.UploadedAt == null)
            .Select(attachment => new
            {
                attachment.FileName,
                Failed = attachment.SkippedAt != null
            })
            .ToListAsync(ct);

        // Counts attachments still waiting, plus skipped ones whose file is still on disk. For
        // example, three pending rows where one was skipped and its file is gone count 2.
        return rows.Count(attachment => !attachment.Failed
            || attachmentStore?.Exists(attachment.FileName) == true);
    }

    /// <summary>
    /// Returns either a ticket or an error code with a message. A failed or empty cloud result
    /// defaults to "cloud_error", and "offline" is replaced by the local offline text.
    /// </summary>
    public async Task<(SupportTicketDetail? Ticket, string? Error, string? Message)> DetailAsync(
        long cloudId, CancellationToken ct)
    {
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(CloudReadBudget);

        var result = await cloud.GetSupportTicketAsync(cloudId, actor?.CredentialId, budget.Token);
        if (!result.Ok || result.Ticket is null)
        {
            var error = result.Error ?? "cloud_error";
            return (null, error, error == "offline" ? OfflineDetail : result.Message);
        }

        var ticket = result.Ticket;
        // Only png and jpeg attachments are shown; a null attachment list is treated as empty.
        var messages = ticket.Messages.Select(message => new SupportMessageItem(
            SupportTicketCatalog.AuthorLabel(message.AuthorType),
            message.Body,
            message.CreatedAt,
            (message.Attachments ?? Array.Empty<SupportCloudAttachment>())
                .Where(attachment => attachment.Format is "png" or "jpeg")
                .Select(attachment => new SupportAttachmentItem(
                    attachment.Id, attachment.Format, attachment.Width,
                    attachment.Height, attachment.Expired))
                .ToList())).ToList();

        // Marks the ticket read before building the result, under its own 6-second budget; a
        // failed mark is ignored and leaves the notification cache unchanged.
        await MarkReadAsync(ticket.Id, ct);

        // Closed is derived from the raw status "closed", while the label comes from the catalog;
        // the pending count comes from local attachment rows.
        return (new SupportTicketDetail(
            ticket.Id, ticket.Subject,
            SupportTicketCatalog.CloudStatusLabel(ticket.Status),
            true, messages, ticket.Status == "closed",
            await PendingLocalAttachmentsAsync(ticket.Id, ct),
            ticket.Rating, ticket.RatingComment, ticket.RatedAt, ticket.CanRate),
            null, null);
    }

    /// <summary>Buluttaki bir eki ya da küçük resmini kasa üzerinden getirir.</summary>
    public async Task<SupportCloudImageResult> AttachmentAsync(
        long cloudId, long attachmentId, bool thumbnail, CancellationToken ct)
    {
        // The image fetch gets the 20-second budget, longer than the 6-second one used for reads.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(CloudImageBudget);

        var result = await cloud.GetSupportAttachmentAsync(
            cloudId, attachmentId, thumbnail, actor?.CredentialId, budget.Token);

        // Bağlantı yoksa gösterilecek mesaj yerelleştirilir.
        return result.Error == "offline"
            ? result with { Message = OfflineImage }
            : result;
    }

    /// <summary>
    /// Only a successful cloud mark updates the cached notifications, using the unread count the
    /// cloud returns.
    /// </summary>
    private async Task MarkReadAsync(long ticketId, CancellationToken ct)
    {
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(CloudReadBudget);

        var credentialId = actor?.CredentialId;
        var result = await cloud.MarkSupportTicketReadAsync(ticketId, credentialId, budget.Token);

        if (result.Ok)
        {
            notifications?.MarkTicketRead(credentialId, ticketId, result.UnreadCount);
        }
    }

    /// <summary>
    /// Validates the body, reads and checks the images, and sends them with ids derived from the
    /// idempotency key. Resending the same reply therefore sends the same attachment ids.
    /// </summary>
    public async Task<SupportCloudReplyResult> ReplyAsync(
        long cloudId, CreateSupportReplyRequest request, CancellationToken ct)
    {
        var bodyError = SupportTicketCatalog.ValidateBody(request.Body);
        if (bodyError is not null)
        {
            throw new InvalidOperationException(bodyError);
        }

        var localAttachments = await ReadAttachmentsAsync(request.Attachments, ct);
        var idempotencyKey = MutationId.Normalize(request.MutationId);
        var attachments = localAttachments.Select((bytes, index) => new SupportAttachmentPayload(
            ReplyAttachmentUuid(idempotencyKey, index),
            SupportAttachmentCatalog.DetectFormat(bytes),
            bytes)).ToList();

        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Picks 60 seconds when any image is attached, otherwise 15.
        budget.CancelAfter(attachments.Count > 0 ? CloudAttachmentReplyBudget : CloudReplyBudget);

        var body = request.Body.Trim();
        var result = await cloud.ReplySupportTicketAsync(
            cloudId, body, idempotencyKey, actor?.CredentialId, attachments, budget.Token);

        // A reply the cloud calls a duplicate is trusted only if re-reading the ticket shows it.
        // Otherwise a failure with "cloud_error" is returned, which FailureStatus maps to 502.
        if (result is { Ok: true, Duplicate: true } && !await ReplyIsStoredAsync(cloudId, body, ct))
        {
            return new SupportCloudReplyResult(false, "cloud_error", UnconfirmedReply, false);
        }

        // Only the offline message is replaced; other results, including other errors, pass
        // through unchanged.
        return result.Error == "offline" ? result with { Message = OfflineReply } : result;
    }

    /// <summary>
    /// Validates and normalizes the rating, sends it, and on success stores it on the local ticket
    /// row.
    /// </summary>
    public async Task<SupportCloudRateResult> RateAsync(
        long cloudId, int rating, string? comment, CancellationToken ct)
    {
        var validation = SupportTicketCatalog.ValidateRating(rating, comment);
        if (validation is not null)
        {
            throw new InvalidOperationException(validation);
        }

        var normalizedComment = SupportTicketCatalog.NormalizeRatingComment(comment);

        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(CloudReplyBudget);

        var result = await cloud.RateSupportTicketAsync(
            cloudId, rating, normalizedComment, actor?.CredentialId, budget.Token);
        if (!result.Ok)
        {
            return LocalizeRating(result);
        }

        // Fills fields the cloud left null from the request. For example, an Ok result with a null
        // Rating stores the requested value, such as 4.
        var stored = result with
        {
            Rating = result.Rating ?? rating,
            RatingComment = result.RatingComment ?? normalizedComment
        };

        await StoreRatingAsync(cloudId, stored, ct);
        return stored;
    }

    /// <summary>
    /// Maps known error codes to local messages; an unknown code keeps the cloud's message unless
    /// it is blank.
    /// </summary>
    private static SupportCloudRateResult LocalizeRating(SupportCloudRateResult result) => result.Error switch
    {
        "offline" => result with { Message = OfflineRate },
        "already_rated" => result with { Message = "Bu talep zaten puanlandı." },
        "not_closed" => result with { Message = "Yalnız kapanmış talepler puanlanabilir." },
        _ => string.IsNullOrWhiteSpace(result.Message)
            ? result with { Message = "Puan gönderilemedi." }
            : result
    };

    /// <summary>
    /// Returns without writing when no rating is present or no local ticket has this cloud id.
    /// </summary>
    private async Task StoreRatingAsync(
        long cloudId, SupportCloudRateResult result, CancellationToken ct)
    {
        if (result.Rating is not { } rating)
        {
            return;
        }

        var ticket = await db.SupportTickets
            .FirstOrDefaultAsync(ticket => ticket.CloudId == cloudId, ct);
        if (ticket is null)
        {
            return;
        }

        ticket.Rating = rating;
        ticket.RatingComment = result.RatingComment;
        ticket.RatedAt = result.RatedAt;
        // Once rated, the local row is marked unratable; RatedAt is copied from the cloud result
        // and may be null.
        ticket.CanRate = false;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Tekrar sayılan yanıtın bulutta gerçekten durduğu, talepteki son
    /// işletme mesajının gövdesiyle doğrulanır.</summary>
    private async Task<bool> ReplyIsStoredAsync(long cloudId, string body, CancellationToken ct)
    {
        // Gets a fresh 6-second budget linked to the caller's token, separate from the reply
        // budget already spent.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(CloudReadBudget);

        var detail = await cloud.GetSupportTicketAsync(cloudId, actor?.CredentialId, budget.Token);
        var last = detail.Ticket?.Messages.LastOrDefault(message => message.AuthorType == "tenant");

        // Fails when the read fails, even if a ticket came back. Only the last message with
        // AuthorType "tenant" is compared, by exact string against the trimmed body.
        return detail.Ok && last?.Body == body;
    }

    /// <summary>
    /// Hashes the UTF-8 text "key:index" with SHA-256, keeps the first 32 hex characters and
    /// lowercases them. The same key and index always give the same id, with the same length as the
    /// "N"-format ids used when creating tickets.
    /// </summary>
    public static string ReplyAttachmentUuid(string idempotencyKey, int index) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{idempotencyKey}:{index}")))
            .Substring(0, 32)
            .ToLowerInvariant();

    /// <summary>Yüklenen görseller çözülür ve ilkeye göre denetlenir; biri geçmezse
    /// istek reddedilir.</summary>
    private async Task<List<byte[]>> ReadAttachmentsAsync(
        IReadOnlyList<SupportAttachmentUpload>? uploads, CancellationToken ct)
    {
        // Null or empty uploads return without reading the policy, so text-only requests work even
        // when no policy is stored.
        if (uploads is null || uploads.Count == 0)
        {
            return [];
        }

        var policy = await SupportAttachmentPolicyStore.ReadAsync(db, ct)
            ?? throw new InvalidOperationException(
                "Görsel eki şu an eklenemiyor: bulut bu kasadan görsel kabul etmiyor.");

        // Zero is passed as the existing count, so only the uploads in this request count toward
        // the policy limit.
        var countError = SupportAttachmentCatalog.ValidateCount(uploads.Count, 0, policy);
        if (countError is not null)
        {
            throw new InvalidOperationException(countError);
        }

        var images = new List<byte[]>(uploads.Count);
        // Images are checked in order and the first failure throws. With more than one upload the
        // message carries a 1-based position; for example, a bad third image gives RefusedImage(3,
        // error).
        for (var index = 0; index < uploads.Count; index += 1)
        {
            var bytes = SupportAttachmentCatalog.DecodeBase64(uploads[index].DataBase64);
            var error = bytes is null
                ? "Görsel okunamadı, dosya bozuk olabilir."
                : SupportAttachmentCatalog.ValidatePrepared(bytes, policy);
            if (error is not null)
            {
                throw new InvalidOperationException(
                    uploads.Count > 1
                        ? SupportAttachmentCatalog.RefusedImage(index + 1, error) : error);
            }

            // The null-forgiving operator holds because a null decode already produced an error
            // and threw.
            images.Add(bytes!);
        }

        return images;
    }

    /// <summary>Yarıda kalan kaydın yazdığı dosyalar sessizce silinir.</summary>
    private void DeleteQuietly(IEnumerable<string> fileNames)
    {
        // Only I/O and access errors are swallowed; other exceptions from the store propagate out
        // of the caller's catch block.
        foreach (var fileName in fileNames)
        {
            try { attachmentStore?.Delete(fileName); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Maps cloud error codes to HTTP status codes; null or unknown codes give 502. For example,
    /// "stale" and "already_rated" give 409.
    /// </summary>
    public static int FailureStatus(string? error) => error switch
    {
        "offline" or "busy" => 503,
        "not_found" => 404,
        "too_large" or "closed" or "not_closed" or "validation" => 422,
        "forbidden" => 403,
        "rate_limited" => 429,
        "stale" or "already_rated" => 409,
        _ => 502
    };

    /// <summary>
    /// The offline case always uses the local notice; other errors use the cloud message unless it
    /// is blank.
    /// </summary>
    private static string NoticeFor(string? error, string? message) =>
        error == "offline" || string.IsNullOrWhiteSpace(message) ? OfflineNotice : message;

    /// <summary>
    /// Local items have no last reply time, are not cloud-backed and never show an unread reply.
    /// </summary>
    private static SupportTicketItem ToLocalItem(
        LocalSupportTicket ticket, bool undeliverable, AttachmentState? attachments) => new(
            ticket.CloudId, ticket.LocalUuid,
            ticket.Category, SupportTicketCatalog.CategoryLabel(ticket.Category),
            ticket.Priority, SupportTicketCatalog.PriorityLabel(ticket.Priority),
            ticket.Subject, ticket.CreatedAt, null,
            LocalStatusLabel(ticket, undeliverable),
            false, false, attachments?.Note, attachments?.CanRetry ?? false,
            ticket.Rating, ticket.RatingComment, ticket.RatedAt, ticket.CanRate);

    /// <summary>
    /// A synced row reads "Gönderildi". An unsynced row reads "Gönderilemedi" when its outbox event
    /// was skipped, otherwise "Gönderilecek".
    /// </summary>
    private static string LocalStatusLabel(LocalSupportTicket ticket, bool undeliverable)
    {
        if (ticket.SyncStatus == SyncStatus.Synced)
        {
            return "Gönderildi";
        }

        return undeliverable ? "Gönderilemedi" : "Gönderilecek";
    }

    /// <summary>
    /// A null cloud category is stored as the "support" code, while the label is still built from
    /// the raw null value.
    /// </summary>
    private static SupportTicketItem ToCloudItem(
        SupportCloudTicket ticket, bool hasUnreadReply, AttachmentState? attachments) => new(
            ticket.Id, ticket.LocalUuid,
            ticket.Category ?? "support", SupportTicketCatalog.CategoryLabel(ticket.Category),
            ticket.Priority, SupportTicketCatalog.PriorityLabel(ticket.Priority),
            ticket.Subject, ticket.CreatedAt, ticket.LastReplyAt,
            SupportTicketCatalog.CloudStatusLabel(ticket.Status),
            true, hasUnreadReply, attachments?.Note, attachments?.CanRetry ?? false,
            ticket.Rating, ticket.RatingComment, ticket.RatedAt, ticket.CanRate);

    // Ek durumu etiketi ve dosya hâlâ duruyorsa yeniden denenebilir olup olmadığı.
    private sealed record AttachmentState(string Note, bool CanRetry);
}
