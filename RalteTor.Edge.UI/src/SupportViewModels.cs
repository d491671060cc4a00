using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Media.Imaging;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>
/// "Generate a key once and reuse it" state: the same key is returned until the fingerprint changes or
/// <see cref="Reset"/> is called. Kept in memory only.
/// </summary>
internal sealed class RetryIdentity
{
    private string? _fingerprint;

    public string For(string fingerprint)
    {
        // A null fingerprint after Reset never equals a passed string, so the next call always
        // mints a new key even for an unchanged draft.
        if (fingerprint != _fingerprint)
        {
            _identity = NewIdentity();
            _fingerprint = fingerprint;
        }

        return _identity;
    }

    public void Reset() => _fingerprint = null;

    private static string NewIdentity() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Initialised so For returns a non-null key; the first call still replaces it because the
    /// stored fingerprint starts null.
    /// </summary>
    private string _identity = NewIdentity();
}

// Trimmed DTOs below mirror only the fields the support screen reads.
internal sealed record SupportErrorBody(string Error, string? Code = null);

internal sealed record RatedBody(int? Rating, string? Message = null);

internal sealed record SupportListRow(
    long? CloudId,
    string DateText,
    string CategoryLabel,
    string Subject,
    string StatusLabel,
    bool HasUnreadReply,
    string? AttachmentNote = null,
    string? LocalUuid = null,
    bool CanRetryAttachments = false)
{
    public static SupportListRow From(RalteTor.Edge.Shared.SupportTicketItem item) => new(
        item.CloudId,
        SupportDateText.Of(item.LastReplyAt ?? item.CreatedAt),
        item.CategoryLabel,
        item.Subject,
        item.StatusLabel,
        item.HasUnreadReply,
        item.AttachmentNote,
        item.LocalUuid,
        item.CanRetryAttachments);

    /// <summary>
    /// Example: unread reply, label "Açık", note "1 ek bekliyor" gives "Yeni yanıt · Açık · 1 ek
    /// bekliyor".
    /// </summary>
    public string StatusText => (HasUnreadReply ? $"Yeni yanıt · {StatusLabel}" : StatusLabel) +
        (AttachmentNote is null ? "" : $" · {AttachmentNote}");
}

internal sealed record SupportMessageRow(string AuthorLabel, string DateText, string Body,
    IReadOnlyList<SupportThreadImage> Attachments)
{
    public static SupportMessageRow From(long ticketId, RalteTor.Edge.Shared.SupportMessageItem item) => new(
        item.AuthorLabel,
        SupportDateText.Of(item.CreatedAt),
        item.Body,
        (item.Attachments ?? System.Array.Empty<RalteTor.Edge.Shared.SupportAttachmentItem>())
            .Select(attachment => new SupportThreadImage(ticketId, attachment)).ToList());
}

/// <summary>
/// One message attachment: a placeholder note until the thumbnail is shown. <see cref="Show"/> raises PropertyChanged
/// for the finished state instead of replacing the item.
/// </summary>
internal sealed class SupportThreadImage : INotifyPropertyChanged
{
    public SupportThreadImage(long ticketId, RalteTor.Edge.Shared.SupportAttachmentItem attachment)
    {
        TicketId = ticketId;
        Id = attachment.Id;
        Expired = attachment.Expired;
        // An expired attachment keeps its expiry note and is never openable, even if Show later
        // sets a thumbnail.
        Note = attachment.Expired ? "Ekin saklama süresi doldu." : "Yükleniyor…";
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public long TicketId { get; }
    public long Id { get; }
    public bool Expired { get; }
    public BitmapSource? Thumbnail { get; private set; }
    public string Note { get; private set; }
    public bool CanOpen => !Expired && Thumbnail is not null;

    /// <summary>
    /// Raises all three names because CanOpen is derived from Thumbnail and would otherwise not
    /// refresh in the view.
    /// </summary>
    public void Show(BitmapSource thumbnail, string note)
    {
        Thumbnail = thumbnail;
        Note = note;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Thumbnail)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Note)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanOpen)));
    }
}

internal static class SupportDateText
{
    // "tr-TR" keeps the local rendition stable regardless of the machine culture.
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Converts to the machine's local offset before formatting; a missing moment renders as a
    /// dash.
    /// </summary>
    public static string Of(DateTimeOffset? moment) => moment?.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Tr) ?? "—";
}
