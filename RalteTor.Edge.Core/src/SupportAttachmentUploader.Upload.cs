/*
 * Sends one stored support attachment to the cloud within its own time budget and turns the reply
 * into an Outcome for the caller's upload turn. Every path records the result on the attachment
 * before returning, either through SkipAsync or WaitAsync or through a direct save on success.
 */
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

public sealed partial class SupportAttachmentUploader
{
    /// <summary>
    /// Uploads one attachment within <see cref="Budget"/>. A lost file is skipped; a refusal
    /// (4xx other than 429) is skipped after <see cref="MaxAttempts"/>; a server wait or an
    /// offline cloud defers it, and an offline cloud ends the turn.
    /// </summary>
    private async Task<Outcome> UploadOneAsync(LocalSupportAttachment attachment, long ticketCloudId, DateTimeOffset now, CancellationToken ct)
    {
        var bytes = await _store.ReadAsync(attachment.FileName, ct);
        if (bytes is null)
        {
            // The read returned null, so there is no file on disk to delete.
            await SkipAsync(attachment, now, "file_missing", deleteFile: false, ct);
            return Outcome.Skipped;
        }

        // The linked source ends the call when Budget elapses or when ct is cancelled, whichever
        // comes first.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(Budget);
        SupportCloudUploadResult result;
        try
        {
            result = await _cloud.UploadSupportAttachmentAsync(ticketCloudId,
                new SupportAttachmentPayload(attachment.AttachmentUuid, attachment.Format, bytes), attachment.CredentialId, budget.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the budget's own expiry becomes a "timeout" result. Cancellation of ct still
            // propagates to the caller.
            result = new SupportCloudUploadResult(false, Error: "timeout");
        }

        // The counter is raised before the branches run, so MaxAttempts and Backoff both see the
        // attempt just made.
        attachment.Attempts++;
        // A duplicate reply counts as delivered, so the local file is removed as well.
        if (result.Ok || result.Duplicate)
        {
            attachment.UploadedAt = now;
            attachment.LastError = null;
            await _db.SaveChangesAsync(ct);
            DeleteQuietly(attachment.FileName);
            return Outcome.Uploaded;
        }
        if (result.RetryAfter is { } wait)
        {
            // A positive server wait is used as given. A zero or negative wait falls back to
            // ServerWait of the attachment's age.
            await WaitAsync(attachment, now + (wait > TimeSpan.Zero ? wait : ServerWait(now - attachment.CreatedAt)), result.Code ?? "retry_after", ct);
            return Outcome.Deferred;
        }
        if (result.HttpStatus is null or 0 or >= 500)
        {
            await WaitAsync(attachment, now + Backoff(attachment.Attempts), result.Error ?? "offline", ct);
            // With no status at all (null or 0) the whole turn stops. A 5xx status defers only
            // this attachment.
            return result.HttpStatus is null or 0 ? Outcome.StopTurn : Outcome.Deferred;
        }
        // A 4xx other than 429 is skipped at once. Any other status is skipped once Attempts
        // reaches MaxAttempts and is retried after Backoff until then.
        if (attachment.Attempts >= MaxAttempts || result.HttpStatus is >= 400 and < 500 and not 429)
        {
            await SkipAsync(attachment, now, result.Code ?? result.Error ?? "refused", deleteFile: true, ct);
            return Outcome.Skipped;
        }
        await WaitAsync(attachment, now + Backoff(attachment.Attempts), result.Code ?? "retry", ct);
        return Outcome.Deferred;
    }
}
