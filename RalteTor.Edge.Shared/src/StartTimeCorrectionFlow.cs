using System;
using System.Threading.Tasks;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Edge-side start-time-only correction contract. The fast timer leaves correction to surfaces whose audience can
/// re-anchor the mutable timing row while the immutable session/order/charge
/// identity stays untouched. The confirmed wording here is exact;
/// renaming it needs a CTO decision note.
/// </summary>
public sealed record StartTimeSubmitResult(
    bool Ok,
    string? Error = null,
    bool ManagerPinRequired = false);

/// <summary>
/// Status says which exit was taken; StartedAt is set only on Corrected and Error only on Rejected.
/// </summary>
public sealed record StartTimeCorrectionOutcome(
    StartTimeCorrectionStatus Status,
    DateTimeOffset? StartedAt = null,
    string? Error = null);

public static class StartTimeCorrectionFlow
{
    /// <summary>
    /// Starts only the fast timer's start-time-only correction flow after the
    /// caller's kasa-or-above capability gate. <paramref name="confirm"/> uses
    /// the confirmed extra-charge wording when overcharge risk exists;
    /// <paramref name="submit"/> posts only startedAt to the fast timer API.
    /// Each time the API requires a Yetkili PIN,
    /// <paramref name="askManagerPin"/> is asked again until the submit
    /// succeeds, is rejected otherwise, or the prompt is cancelled.
    /// </summary>
    public static async Task<StartTimeCorrectionOutcome> RunAsync(
        TypedStartTime typed,
        Func<string, bool> confirm,
        Func<DateTimeOffset, string?, Task<StartTimeSubmitResult>> submit,
        Func<string, string?> askManagerPin)
    {
        ArgumentNullException.ThrowIfNull(typed);
        ArgumentNullException.ThrowIfNull(confirm);
        ArgumentNullException.ThrowIfNull(submit);
        ArgumentNullException.ThrowIfNull(askManagerPin);

        string? confirmation = typed.ConfirmationPrompt;
        // A null prompt means no overcharge risk, so the submit goes ahead without asking.
        if (confirmation is not null && !confirm(confirmation))
        {
            return new StartTimeCorrectionOutcome(StartTimeCorrectionStatus.Cancelled);
        }

        // The first submit carries no PIN; one is asked for only when the API reports
        // ManagerPinRequired.
        StartTimeSubmitResult result = await submit(typed.StartedAt, null);
        // The loop has no retry cap: a wrong PIN that keeps returning ManagerPinRequired
        // re-prompts until success, another rejection or cancel.
        while (!result.Ok)
        {
            if (!result.ManagerPinRequired)
            {
                return new StartTimeCorrectionOutcome(
                    StartTimeCorrectionStatus.Rejected,
                    Error: result.Error);
            }

            // The API's own error text is shown when present, e.g. a wrong-PIN message, falling
            // back to a generic approval prompt.
            string? pin = askManagerPin(result.Error ?? "Yönetici onayı gerekli.");
            // Null and empty both mean the prompt was dismissed, so an empty PIN is never
            // submitted.
            if (string.IsNullOrEmpty(pin))
            {
                return new StartTimeCorrectionOutcome(StartTimeCorrectionStatus.Cancelled);
            }

            result = await submit(typed.StartedAt, pin);
        }

        return new StartTimeCorrectionOutcome(
            StartTimeCorrectionStatus.Corrected,
            typed.StartedAt);
    }
}
