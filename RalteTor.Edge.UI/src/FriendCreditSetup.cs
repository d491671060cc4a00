using System.Net.Http.Json;
using System.Text.Json;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>Who approves a friend-credit close: the cashier, or another staff member by their own PIN.</summary>
internal enum FriendCreditApproverKind
{
    Self,
    Remote,
}

/// <summary>The approver picked for a friend-credit close; Self carries no id.</summary>
internal sealed record FriendCreditApprover(FriendCreditApproverKind Kind, long? ApproverId, string? ApproverName);

/// <summary>
/// Closing an account whose net usage is carried on a friend's (customer's) account: the usage is
/// closed as credit on the customer the cashier picks, with the approver's PIN where one is needed.
/// </summary>
internal static class FriendCreditSetup
{
    public enum CloseOutcome
    {
        Done,
        Cancelled,
        Refused,
        Unreachable,
    }

    /// <summary>Net usage that the payable base does not cover has to be set up as friend credit.</summary>
    public static bool NetUsageNeedsSetup(int netUsageBaseUnits, decimal payableBase) =>
        netUsageBaseUnits > 0 && payableBase <= 0m;

    /// <summary>
    /// Picks the customer, asks the approver (none for Self) and posts the close as credit on that
    /// customer. When Core still asks for approval, the approver is asked once and the close is
    /// retried a single time.
    /// </summary>
    public static async Task<CloseOutcome> CloseSessionAsync(
        HttpClient http, long sessionId, Func<Task<long?>> pickCustomer, FriendCreditApprover approver,
        Func<ErrorDto?, Task<PinDialog.ElevationModalResult?>> askElevation)
    {
        if (await pickCustomer() is not long customerId)
        {
            return CloseOutcome.Cancelled;
        }

        string? managerPin = null;
        if (approver.Kind == FriendCreditApproverKind.Remote)
        {
            var grant = await askElevation(new ErrorDto("Arkadaş kredisiyle kapatma onay ister."));
            if (grant is null)
            {
                return CloseOutcome.Cancelled;
            }
            managerPin = grant.Pin;
        }

        try
        {
            for (var attempt = 0; ; attempt++)
            {
                // Nothing is collected now (finalPayment 0), so Core leaves the whole remainder on the
                // customer as a receivable.
                using var r = await http.PostAsJsonAsync($"/api/local/sessions/{sessionId}/close",
                    new { paymentMethod = PaymentMethods.Credit, customerId, managerPin, finalPayment = 0m });
                if (r.IsSuccessStatusCode)
                {
                    return CloseOutcome.Done;
                }
                ErrorDto? err = null;
                try { err = await r.Content.ReadFromJsonAsync<ErrorDto>(); } catch (JsonException) { }
                if (attempt > 0 || !(err?.RequiresManagerApproval == true || err?.Code == "long_open_approval_required"))
                {
                    return CloseOutcome.Refused;
                }
                // Self has no approver to ask, so the request is withheld and the close stops.
                var retry = await askElevation(approver.ApproverId is null ? null : err);
                if (retry is null)
                {
                    return CloseOutcome.Cancelled;
                }
                managerPin = retry.Pin;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return CloseOutcome.Unreachable;
        }
    }
}
