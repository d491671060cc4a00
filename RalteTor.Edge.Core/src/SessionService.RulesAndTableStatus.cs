using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>The session service.</summary>
public sealed partial class SessionService
{
    /// <summary>
    /// Session close while the booking still holds 'seated'. A no-show reverts the booking
    /// to 'booked' and releases the session link; otherwise the booking becomes 'completed'
    /// and reservation.completed is enqueued. No-op when no seated booking holds this
    /// session. The caller owns the SaveChangesAsync.
    /// </summary>
    private async Task CloseSeatedReservationAsync(long sessionId, bool revertToBooked, CancellationToken ct)
    {
        LocalReservation? holder = await db.Reservations
            .FirstOrDefaultAsync(r => r.SessionId == sessionId, ct);
        // Only the first booking linked to this session is examined; if it is not 'seated' nothing
        // changes, even when another booking shares the session.
        if (holder is null || holder.Status != "seated")
        {
            return;
        }

        if (revertToBooked)
        {
            // No-show: the seat was held, no service happened — the booking stays a wish.
            holder.Status = "booked";
            // Clearing the link lets the booking be seated again by a later session.
            holder.SessionId = null;
            return;
        }

        holder.Status = "completed";
        Enqueue(holder.LocalUuid, "reservation.completed", new
        {
            sessionId = sessionId,
            at = _clock.GetUtcNow(),
        });
    }

    private static void EnsureCanonicalPaymentMethod(string? method)
    {
        // Null passes both checks; only a given method must be canonical.
        if (method != null && !PaymentMethods.IsCanonical(method))
        {
            throw new InvalidOperationException("Geçersiz ödeme yöntemi: " + method);
        }
    }

    private static void EnsureSelectablePaymentMethod(string? method)
    {
        // Checkout-selectable is checked separately from canonical, so a canonical method can
        // still be refused here.
        if (method != null && !PaymentMethods.IsCheckoutSelectable(method))
        {
            throw new InvalidOperationException("Geçersiz ödeme yöntemi: " + method);
        }
    }

    /// <summary>Joins the automatic discount labels and the cashier's reason; null when both are absent.</summary>
    private static string? ComposeDiscountReason(IReadOnlyList<DiscountLine> autoLines, string? manualReason)
    {
        // A line without a label falls back to its type, so every automatic line contributes one
        // part.
        List<string> parts = autoLines.Select(line => line.Label ?? line.Type).ToList();
        if (!string.IsNullOrWhiteSpace(manualReason))
        {
            parts.Add(manualReason.Trim());
        }

        // Parts are joined with " + "; for example auto labels A and B with manual reason "x" give
        // "A + B + x".
        return parts.Count != 0 ? string.Join(" + ", parts) : null;
    }

    private static DiscountLine[] ManualLine(decimal amount, string? reason)
    {
        // Written as a negated comparison so that zero and negative amounts both yield no manual
        // line.
        if (!(amount > 0m))
        {
            return Array.Empty<DiscountLine>();
        }

        // With no reason given, the manual line is labelled "kasiyer".
        return new[] { new DiscountLine("manual", amount, reason ?? "kasiyer") };
    }

    /// <summary>
    /// Splits a collected amount into per-method legs. Non-mixed methods yield one leg; a
    /// mixed payment takes the card amount first, falling back to the cash amount when the
    /// card covers everything.
    /// </summary>
    internal static IReadOnlyList<(string Method, decimal Amount)> SplitFinalCollection(
        string method, decimal collected, decimal? cashAmount, decimal? cardAmount)
    {
        if (method != "mixed")
        {
            return [(method, collected)];
        }

        // Card is taken first and clamped to [0, collected], so an oversized card figure can never
        // leave a negative cash leg. Example: collected 100, card 120 gives card 100, cash 0.
        decimal card = Math.Clamp(Math.Round(cardAmount.GetValueOrDefault(), 2, MidpointRounding.AwayFromZero), 0m, collected);
        decimal cash = Math.Round(collected - card, 2, MidpointRounding.AwayFromZero);
        // Only when the card figure covers the whole amount does the cash figure get a say; it is
        // then clamped and the card takes the remainder. Example: collected 100, card 100, cash 40
        // gives cash 40, card 60.
        if (cash <= 0m && cashAmount is > 0m)
        {
            cash = Math.Clamp(Math.Round(cashAmount.Value, 2, MidpointRounding.AwayFromZero), 0m, collected);
            card = Math.Round(collected - cash, 2, MidpointRounding.AwayFromZero);
        }

        var legs = new List<(string Method, decimal Amount)>(2);
        if (cash > 0m)
        {
            legs.Add(("cash", cash));
        }

        if (card > 0m)
        {
            legs.Add(("card", card));
        }

        // Zero or negative collections still yield one leg, so callers always get at least one
        // entry.
        if (legs.Count == 0)
        {
            legs.Add(("cash", collected));
        }

        return legs;
    }

    /// <summary>
    /// "queued" and unknown codes both map to null, meaning no message is shown.
    /// </summary>
    private static string? ConsoleAutomationMessage(string? code) => code switch
    {
        "queued" => null,
        "no_console_bound" => "masaya bağlı konsol yok",
        "console_automation_off" => "bu konsolda otomasyon kapalı",
        "no_credential" => "konsolun PSN kayıt anahtarı tanımlı değil",
        "consoles_disabled" => "konsol modülü kapalı",
        _ => null,
    };

    /// <summary>Session start tolerance in minutes; 30 when the setting is absent, unparsable or negative.</summary>
    private async Task<int> ReadStartToleranceMinutesAsync(CancellationToken ct)
    {
        string? raw = await db.Meta
            .Where(m => m.Key == "settings.sessionStartToleranceMinutes")
            .Select(m => m.Value)
            .FirstOrDefaultAsync(ct);
        // Zero is accepted as a tolerance; only a missing, non-integer or negative setting falls
        // back to 30.
        return int.TryParse(raw, out var minutes) && minutes >= 0 ? minutes : DefaultStartToleranceMinutes;
    }

    /// <summary>
    /// Masa declared out of service / back to service. Closes nothing: 'maintenance' requires
    /// the masa to have no open session, 'available' requires no active booking on it and
    /// refuses to release a still-occupied masa (that is a session close, not a status change).
    /// Gated by device.manage, with the manager PIN for devices whose cashier lacks it.
    /// </summary>
    public async Task<object> SetTableServiceStatusAsync(long tableId, string status, string? managerPin, string? reason, CancellationToken ct, bool rolePermit = false)
    {
        if (status is not ("maintenance" or "available"))
        {
            throw new InvalidOperationException("Masa durumu yalnız 'maintenance' veya 'available' olabilir.");
        }

        var (_, _, via) = await AuthorizeReversalAsync(rolePermit, managerPin, "device.manage",
            "Masa durumunu değiştirmek için cihaz yönetimi yetkisi veya yönetici PIN'i gerekli.", ct);

        SnapshotTable table = await db.Tables.FindAsync(new object[] { tableId }, ct)
            ?? throw new KeyNotFoundException($"table {tableId} not found");
        string previous = table.Status;
        // An unchanged status returns before the session and booking checks, so no event, log or
        // save happens for a repeat request.
        if (previous == status)
        {
            return new { tableId = tableId, status = status, previous = previous, changed = false };
        }

        // Only Active and Paused sessions block maintenance; any other session status does not
        // count as open.
        if (status == "maintenance"
            && await db.Sessions.AnyAsync(x => x.TableId == tableId
                && (x.Status == SessionState.Active || x.Status == SessionState.Paused), ct))
        {
            throw new InvalidOperationException("Masada açık oturum var — önce hesabı kapatın.");
        }

        // Checked before the booking query: an occupied masa is refused even when no booking holds
        // it, because freeing it belongs to the session close.
        if (status == "available" && previous == "occupied")
        {
            throw new InvalidOperationException("Dolu masa bu uçtan boşaltılamaz — hesabı kapatın.");
        }

        // Only 'booked' and 'confirmed' count as holding the masa; a 'seated' booking is not
        // checked here.
        if (status == "available"
            && await db.Reservations.AnyAsync(r => r.TableId == tableId
                && (r.Status == "booked" || r.Status == "confirmed"), ct))
        {
            throw new InvalidOperationException("Masayı tutan bir rezervasyon var — önce rezervasyonu iptal edin.");
        }

        // The status change, the outbox event and the log entry are saved together by the single
        // SaveChangesAsync below.
        table.Status = status;
        string? trimmedReason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        Enqueue($"table-{tableId}", "table.status_changed", new
        {
            v = 1,
            tableId = tableId,
            status = status,
            previous = previous,
            reason = trimmedReason,
            at = _clock.GetUtcNow(),
        });
        string logNote = "Masa " + table.Name + " "
            + (status == "maintenance" ? "bakıma alındı" : "servise alındı")
            + (trimmedReason == null ? string.Empty : " — gerekçe: " + trimmedReason);
        // The auth route is passed to the log only when the manager PIN path was used; other
        // routes log null.
        await LogAsync("table.status_changed", logNote, ct, null,
            via == "password" ? "password" : null, tableId, "table");
        await db.SaveChangesAsync(ct);
        return new { tableId = tableId, status = status, previous = previous, changed = true };
    }

    private async Task SetTableStatusAsync(long tableId, string status, CancellationToken ct)
    {
        // A missing table is silently ignored, unlike SetTableServiceStatusAsync which throws.
        SnapshotTable? table = await db.Tables.FindAsync(new object[] { tableId }, ct);
        if (table != null)
        {
            table.Status = status;
        }
    }

    private void Enqueue(string localUuid, string eventType, object payload)
        => OutboxWriter.Enqueue(db, localUuid, eventType, payload, actor);

    /// <summary>Human text for a timeout override: "30 dk" or "süresiz".</summary>
    internal static string TimeoutLabel(int? minutes) => minutes is { } m ? $"{m} dk" : "süresiz";

    /// <summary>One customer's unpaid-session tally.</summary>
    private sealed class CustomerDebtTally
    {
        public decimal OpenDebt { get; private set; }

        public int OpenCount { get; private set; }

        public DateTimeOffset? LastActivityAt { get; private set; }

        public void AddDebt(decimal remaining, DateTimeOffset openedAt)
        {
            // Rounding on every add keeps the running total at two decimals however many sessions
            // are summed.
            OpenDebt = Math.Round(OpenDebt + remaining, 2, MidpointRounding.AwayFromZero);
            // Zero or negative remainders still adjust the total and the last activity, but are
            // not counted as open sessions.
            if (remaining > 0m)
            {
                OpenCount++;
            }

            Touch(openedAt);
        }

        public void Touch(DateTimeOffset moment)
        {
            // Keeps the latest moment seen, so tallies may be fed in any order.
            if (LastActivityAt is null || moment > LastActivityAt)
            {
                LastActivityAt = moment;
            }
        }
    }

    private sealed record TimeCurve(
        Func<int, decimal> Price,
        Func<int, DateTimeOffset> EndsAt,
        int ConsumedMinutes,
        int ClosedMinutes,
        int? CurrentTotalMinutes,
        bool Monotone,
        decimal HourlyRate,
        decimal MinCharge,
        string? AmountUnsupportedReason);

    private sealed record SittingSource(
        TariffPricing.SittingPeriod Period,
        string ContractJson,
        long TariffId,
        DateTimeOffset StartedAt,
        DateTimeOffset EndedAt);
}
