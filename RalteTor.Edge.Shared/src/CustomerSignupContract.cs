using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;

namespace RalteTor.Edge.Shared;

/// <summary>
/// The venue-scoped signup-request inbox: the decision names, the
/// decision-error vocabulary and the operator copy for each outcome.
/// </summary>
public static class CustomerSignupCatalog
{
    // ---- Decisions -------------------------------------------------------
    // Constants so callers cannot drift into their own decision strings.
    public const string Approve = "approve";
    /// <summary>
    /// DoneMessage matches only Approve and Reject explicitly; Snooze and any other string get the
    /// postponed wording.
    /// </summary>
    public const string Reject = "reject";
    /// <summary>
    /// A snoozed request stays in the list until a later approve or reject.
    /// </summary>
    public const string Snooze = "snooze";

    /// <summary>
    /// Exact, case-sensitive match against the three constants; null, empty or differently cased
    /// input returns false.
    /// </summary>
    public static bool IsDecision(string decision)
        => decision is Approve or Reject or Snooze;

    // ---- Result vocabulary -----------------------------------------------
    // Never a raw body, status code or exception on the display. NotPending is
    // the expected state when the request was decided elsewhere first.
    public const string ErrorOffline = "offline";
    /// <summary>
    /// Has no arm of its own in ErrorMessage, so it shows the same generic retry copy as any
    /// unknown code.
    /// </summary>
    public const string ErrorCloud = "cloud_error";
    public const string ErrorNotFound = "customer_not_found";
    /// <summary>
    /// Expected when another terminal or the panel decided first; its copy says so instead of
    /// asking for a retry.
    /// </summary>
    public const string ErrorNotPending = "not_pending";

    /// <summary>
    /// The operator copy for a decision error; anything unknown falls back to
    /// the generic retry message.
    /// </summary>
    public static string ErrorMessage(string? error) => error switch
    {
        ErrorOffline => "Buluta ulaşılamadı. İnternet bağlantısını kontrol edip yeniden deneyin.",
        ErrorNotFound => "Bu üyelik talebi bulunamadı; panelden silinmiş olabilir.",
        ErrorNotPending => "Bu talep artık onay beklemiyor; başka bir kasada ya da panelde karara bağlanmış.",
        _ => "İşlem yapılamadı. Biraz sonra yeniden deneyin.",
    };

    /// <summary>The success line shown after each outcome.</summary>
    public static string DoneMessage(string decision, string? name) => decision switch
    {
        Approve => $"{name} müşteri listesine eklendi.",
        Reject => $"{name} kaydı reddedildi.",
        _ => $"{name} bekletildi; karar verene kadar listede kalır.",
    };
}

/// <summary>
/// The customer-signup inbox view. <see cref="Unavailable"/> is the fallback
/// when the read failed — never a false all-clear: CloudAvailable is false so
/// the inbox reads as unverified instead of an empty "no pending signups".
/// </summary>
public sealed record CustomerSignupsView(bool CloudAvailable, int UnreadCount, int PendingCount, IReadOnlyList<CustomerSignupItem> Items)
{
    /// <summary>
    /// One shared instance built once; zero counts and an empty list only mean nothing is known,
    /// since CloudAvailable stays false.
    /// </summary>
    public static CustomerSignupsView Unavailable { get; } = new(
        CloudAvailable: false,
        UnreadCount: 0,
        PendingCount: 0,
        Items: Array.Empty<CustomerSignupItem>());
}

/// <summary>A decision outcome: whether the server settled it plus the follow-up inbox view.</summary>
public sealed record CustomerSignupDecisionResult(bool Ok, string Message, CustomerSignupsView View);

/// <summary>The cloud's answer to a decision: success, the refreshed counts and an optional error code.</summary>
public sealed record CustomerSignupDecisionCloudResult(bool Ok, int? UnreadCount, int? PendingCount, string? Error = null);
