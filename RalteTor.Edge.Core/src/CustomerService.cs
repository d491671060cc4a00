using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using RalteTor.Edge.Sync;
using Microsoft.EntityFrameworkCore;

namespace RalteTor.Edge.Core;

/// <summary>
/// Customer desk: creates customers through the cloud (falling back to a local row with a
/// temporary negative id when the cloud is unavailable), queues profile edits through the outbox,
/// and rolls up each customer's visit history from the session cache — last visit and visit count.
/// </summary>
public sealed partial class CustomerService
{
    private EdgeDbContext db;
    private ICloudClient cloud;
    private ActivityLogService? activity;
    private RemoteSessionStore? remote;
    private readonly OverrideService overrides;

    public CustomerService(EdgeDbContext db, ICloudClient cloud, OverrideService? overrides = null, ActivityLogService? activity = null, RemoteSessionStore? remote = null)
    {
        this.db = db;
        this.cloud = cloud;
        this.activity = activity;
        this.remote = remote;
        this.overrides = overrides ?? new OverrideService(this.db, null, null, null);
    }

    /// <summary>
    /// Creates the cloud customer first (cloud assigns the id) so walk-in identity and loyalty stay
    /// authoritative. If the cloud is temporarily unavailable, falls back to a local offline row so
    /// the sales desk still works; the outbox mirror carries it to the cloud later.
    /// </summary>
    public async Task<CustomerView> CreateAsync(
        string name,
        string? phone,
        CancellationToken ct,
        string? email = null,
        DateTimeOffset? birthDate = null,
        string? notes = null)
    {
        var trimmed = (name ?? string.Empty).Trim();
        var cleanPhone = Blank(phone);
        var cleanEmail = Blank(email);
        var cleanNotes = Blank(notes);
        ValidateProfile(trimmed, cleanPhone, cleanEmail, birthDate);

        CustomerDto? dto = null;
        try
        {
            dto = await cloud.CreateCustomerAsync(new CustomerProfileDraft(trimmed, cleanPhone, cleanEmail, birthDate, cleanNotes), ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (ex is not InvalidOperationException)
        {
            dto = null;
        }

        SnapshotCustomer row = dto is null
            ? AddCustomer(new SnapshotCustomer
            {
                Id = await NextLocalIdAsync(ct),
                LocalUuid = Guid.NewGuid().ToString("N"),
                SyncStatus = SyncStatus.Pending,
            })
            : await db.Customers.FindAsync(new object[] { dto.Id }, ct) ?? AddCustomer(new SnapshotCustomer
            {
                Id = dto.Id,
                SyncStatus = SyncStatus.Synced,
            });
        row.Name = dto?.Name ?? trimmed;
        // The cloud-owned balance and loyalty points come only from the cloud reply. An offline
        // row keeps its defaults until the outbox mirror reconciles it.
        row.Balance = dto?.Balance ?? row.Balance;
        row.LoyaltyPoints = dto?.LoyaltyPoints ?? row.LoyaltyPoints;
        // Only override when the caller actually gave a value: a nullable param means
        // "not provided", not "clear this field", so the null-coalescing below keeps whatever
        // the row already holds in that case.
        row.Phone = cleanPhone ?? row.Phone;
        row.Email = Blank(email) ?? row.Email;
        row.BirthDate = birthDate ?? row.BirthDate;
        // Blank notes must never overwrite a local note.
        row.Notes = Blank(notes) ?? row.Notes;
        row.CreatedAt ??= DateTimeOffset.UtcNow;
        row.SyncedAt = DateTimeOffset.UtcNow;
        if (dto is null)
        {
            // Only the offline path enqueues. On the cloud path the customer already exists
            // remotely, and a created event there would duplicate it.
            OutboxWriter.Enqueue(db, row.LocalUuid, "customer.created", new
            {
                schemaVersion = 1,
                name = row.Name,
                phone = row.Phone,
                email = row.Email,
                birthDate = row.BirthDate?.ToString("O"),
                notes = row.Notes,
                createdAt = row.CreatedAt?.ToString("O"),
            });
        }
        await db.SaveChangesAsync(ct);
        return ToView(row, null, 0);
    }

    public async Task<CustomerView> UpdateAsync(long customerId, string name, string? phone, string? email, DateTimeOffset? birthDate, string? notes, CancellationToken ct)
    {
        var trimmedName = (name ?? string.Empty).Trim();
        var cleanPhone = Blank(phone);
        var cleanEmail = Blank(email);
        var cleanNotes = Blank(notes);
        ValidateProfile(trimmedName, cleanPhone, cleanEmail, birthDate);

        var customer = await db.Customers.FindAsync(new object[] { customerId }, ct)
            ?? throw new KeyNotFoundException($"customer {customerId} not found");
        customer.Name = trimmedName;
        customer.Phone = cleanPhone;
        customer.Email = cleanEmail;
        customer.BirthDate = birthDate;
        customer.Notes = cleanNotes;
        customer.LocalUuid ??= Guid.NewGuid().ToString("N");
        // Unlike CreateAsync, update overwrites every profile field, so a null or blank argument
        // here clears that field.
        OutboxWriter.Enqueue(db, customer.LocalUuid, "customer.updated", new
        {
            schemaVersion = 1,
            localId = customer.Id,
            cloudUuid = customer.LocalUuid,
            name = customer.Name,
            phone = customer.Phone,
            email = customer.Email,
            birthDate = customer.BirthDate?.ToString("O"),
            notes = customer.Notes,
            addedAt = DateTimeOffset.UtcNow.ToString("O"),
        });
        await db.SaveChangesAsync(ct);
        return ToView(customer, null, 0);
    }

    /// <summary>
    /// Deletes a customer: a manager-gated soft delete mirrored through the outbox. Refuses while
    /// the customer holds an open session. When <paramref name="force"/> is false, refuses while the
    /// cached balance or any unsettled receivable is owed, or while the customer has not reached the
    /// cloud yet; when <paramref name="force"/> is true, waives each unsettled session, removes the
    /// customer's receivables and clears the balance to zero before deleting.
    /// Deleting an already-deleted customer succeeds without re-enqueueing or logging.
    /// </summary>
    public async Task<CustomerView> DeleteAsync(long customerId, string? managerPin, string? reason, CancellationToken ct, bool force = false, bool actorHoldsPermission = false)
    {
        var customer = await db.Customers.FindAsync(new object[] { customerId }, ct)
            ?? throw new KeyNotFoundException($"customer {customerId} not found");
        if (customer.DeletedAt is not null)
        {
            // Already soft-deleted: deleting again is a no-op success.
            return ToView(customer, null, 0);
        }
        // Status 0 and 1 are treated as open sessions. Status 2 below is treated as closed and
        // possibly unpaid.
        var open = await db.Sessions.AnyAsync(s => s.CustomerId == customerId && (s.Status == SessionState.Open || s.Status == SessionState.Paused), ct);
        if (open)
        {
            throw new InvalidOperationException("Müşterinin açık oturumu var — önce masadaki hesabı kapatın.");
        }
        if (force)
        {
            // Zero the display balance first so the SaveChanges() below persists it alongside
            // the soft-delete.
            customer.Balance = 0m;
            // Waive-and-close: every unsettled closed session of this customer is discounted down
            // to zero and a session.waived op mirrors the close; then the customer's receivable
            // rows are removed. The open-session check above already refused while a live session
            // belonged to this customer.
            var sessions = await db.Sessions
                .Where(s => s.CustomerId == customerId && s.Status == SessionState.Closed && s.RefundedAt == null && !s.IsFree)
                .ToListAsync(ct);
            foreach (var s in sessions)
            {
                // Outstanding is the unpaid remainder, rounded to cents and floored at zero. A
                // total of 100, a discount of 10 and a payment of 95 give 0, and that session is
                // skipped. A total of 100 with nothing discounted or paid gives 100 to waive.
                var outstanding = Math.Max(0m, Math.Round(s.TotalAmount - s.DiscountAmount - s.PaidAmount, 2, MidpointRounding.AwayFromZero));
                if (outstanding <= 0m)
                {
                    continue;
                }
                s.DiscountAmount += outstanding;
                s.DiscountReason = "customer_force_delete_waive";
                // The key is derived from the session uuid and the op name, so each session yields
                // one session.waived key however often this runs.
                OutboxWriter.EnqueueWithKey(db, $"{s.LocalUuid}:session.waived", "session.waived", new
                {
                    schemaVersion = 1,
                    cloudUuid = s.LocalUuid,
                    localId = s.Id,
                    amount = outstanding,
                    reason = s.DiscountReason,
                    waivedAt = DateTimeOffset.UtcNow,
                });
            }
            var receivables = await db.Receivables
                .Where(m => m.CustomerId == customerId)
                .ToListAsync(ct);
            foreach (var rcv in receivables)
            {
                db.Receivables.Remove(rcv);
                OutboxWriter.EnqueueWithKey(db, $"{rcv.LocalUuid}:receivable.deleted", "receivable.deleted", new
                {
                    schemaVersion = 1,
                    cloudUuid = rcv.LocalUuid,
                    localId = rcv.Id,
                    customerId = rcv.CustomerId,
                    deletedAt = DateTimeOffset.UtcNow,
                });
            }
        }
        else
        {
            // Anything under one kuruş is treated as zero, so a rounding residue does not block
            // the delete. A balance of 0.004 passes, and 0.01 or -0.01 refuses.
            if (Math.Abs(customer.Balance) >= 0.01m)
            {
                throw new InvalidOperationException(
                    $"Müşterinin ₺{customer.Balance:N2} bakiyesi var — önce bakiyeyi sıfırlayın.");
            }
            var unsettled = (await db.Sessions
                .Where(s => s.CustomerId == customerId && s.Status == SessionState.Closed && s.RefundedAt == null && !s.IsFree)
                .Select(s => new { s.TotalAmount, s.DiscountAmount, s.PaidAmount })
                .ToListAsync(ct))
                .Sum(bill => Math.Max(0m, Math.Round(bill.TotalAmount - bill.DiscountAmount - bill.PaidAmount, 2, MidpointRounding.AwayFromZero)));
            if (unsettled >= 0.01m)
            {
                throw new InvalidOperationException($"Müşterinin ₺{unsettled:N2} ödenmemiş veresiyesi var — önce tahsil edin.");
            }
            // Offline-created customer: the cloud has not assigned a permanent id yet, so the
            // delete is refused until the outbox event reconciles it.
            if (customer.SyncStatus == SyncStatus.Pending)
            {
                throw new InvalidOperationException("Bu müşteri henüz buluta gönderilmedi — önce senkron bekleniyor.");
            }
        }
        // The policy may waive the PIN entirely. Only when it does not waive is the PIN verified,
        // with self-approval rejected and wallet authority required.
        var waived = await ApprovalPolicyStore.WaivesAsync(db, ApprovalAction.CustomerDelete, actorHoldsPermission, managerPin, ct);
        if (!waived)
        {
            var verified = await overrides.VerifyAsync(managerPin, ct);
            var result = overrides.RejectSelfApproval(verified);
            if (!result.Ok)
            {
                throw new InvalidOperationException("Müşteri silmek için yönetici onayı gerekli.");
            }
            if (!result.CanElevate("wallet.adjust"))
            {
                throw new InvalidOperationException("Müşteri silmek için cüzdan yetkili bir yönetici PIN'i gerekli.");
            }
        }
        var cleanReason = Blank(reason);
        // The outbox keys on LocalUuid, so a cloud-created row that never had one gets one before
        // the delete is enqueued.
        customer.LocalUuid ??= Guid.NewGuid().ToString("N");
        // Stamp before enqueueing so the mirrored payload carries the delete time.
        customer.DeletedAt = DateTimeOffset.UtcNow;
        OutboxWriter.EnqueueCustomerDeleted(db, customer, cleanReason);
        if (activity is not null)
        {
            await activity.LogAsync(
                "customer.deleted",
                $"{customer.Name} müşterisi silindi{(cleanReason is null ? string.Empty : " — gerekçe: " + cleanReason)}{(waived ? " [onaylayan PIN'i sorulmadı — işletme ayarı]" : string.Empty)}",
                via: waived ? "permission" : "password",
                entityType: "customer",
                entityId: customer.Id,
                ct: ct);
        }
        // The soft delete, the waivers, the receivable removals, the outbox rows and the activity
        // entry are saved together in this one SaveChanges. A failure before this point persists
        // none of them.
        await db.SaveChangesAsync(ct);
        return ToView(customer, null, 0);
    }

    public async Task<IReadOnlyList<CustomerView>> ListAsync(CancellationToken ct, string? query = null)
    {
        var q = Blank(query);
        // Filtering happens in memory after loading every live customer, because the normalisation
        // is a .NET call that the query provider cannot translate.
        var rows = await db.Customers.Where(c => c.DeletedAt == null).ToListAsync(ct);
        if (q is not null)
        {
            var needle = LocalAiProvider.Normalise(q);
            rows = rows.Where(c => LocalAiProvider.Normalise(c.Name).Contains(needle, StringComparison.Ordinal)
                || (c.Phone is not null && LocalAiProvider.Normalise(c.Phone).Contains(needle, StringComparison.Ordinal))).ToList();
        }
        var ids = rows.Select(r => r.Id).ToList();
        var sessions = await db.Sessions.Where(s => s.CustomerId != null && ids.Contains(s.CustomerId.Value)).ToListAsync(ct);
        var visits = sessions.GroupBy(s => s.CustomerId!.Value)
            .ToDictionary(g => g.Key, g => (Last: g.Max(s => s.StartedAt), Count: g.Count()));
        return rows.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(c => ToView(c, visits.TryGetValue(c.Id, out var v) ? v.Last : null, visits.TryGetValue(c.Id, out var v2) ? v2.Count : 0))
            .ToList();
    }

    /// <summary>
    /// Cloud-assisted customer lookup for the sales desk — QR (PLAYCAFE:1:token), portal code
    /// (6 unambiguous chars), or phone. Local cache first (instant, works offline); only on a
    /// miss does it ask the cloud, and a cloud row is mirrored into the local cache before
    /// returning so the subsequent sale can anchor to the customer.
    /// </summary>
    public async Task<CustomerView?> ResolveAsync(string code, CancellationToken ct)
    {
        var input = (code ?? string.Empty).Trim();
        if (input.Length == 0)
        {
            return null;
        }
        var rows = await db.Customers.Where(c => c.DeletedAt == null).ToListAsync(ct);

        // QR: PLAYCAFE:1:<token> — match the locally cached token hash.
        var match = MatchQr(rows, input)
            ?? MatchPortalCode(rows, input)
            ?? MatchPhone(rows, input);
        // The cloud is asked only on a local miss, only for registry-shaped input, and not while
        // the remote store reports offline. A null remote store counts as online.
        if (match is null && IsCloudResolvableInput(input) && (remote is null || remote.Online))
        {
            var result = await cloud.ResolveCustomerAsync(input, ct);
            if (result.Ok && result.Customer is { } dto)
            {
                // A cloud result can arrive while the local snapshot is behind a delete.
                // The shared upsert preserves an incoming tombstone, so a delete can never
                // be resurrected into the live sales cache.
                var fresh = await ConfigSyncService.UpsertSnapshotCustomerAsync(
                    db, dto, DateTimeOffset.UtcNow, null, null, ct);
                await db.SaveChangesAsync(ct);
                // If the upserted row is a tombstone, the lookup reports no match rather than
                // returning a deleted customer.
                match = fresh.DeletedAt is null ? fresh : null;
            }
        }
        if (match is null)
        {
            return null;
        }
        var visits = await db.Sessions
            .Where(s => s.CustomerId == match.Id)
            .ToListAsync(ct);
        return ToView(match, visits.Count == 0 ? null : visits.Max(s => s.StartedAt), visits.Count);
    }

    private static SnapshotCustomer? MatchQr(List<SnapshotCustomer> rows, string input)
    {
        if (!input.StartsWith("PLAYCAFE:", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // The QR must have exactly four colon-separated parts, with version "1" and a non-empty
        // token. The part between the version and the token is not checked here.
        var parts = input.Split(':');
        if (parts.Length != 4 || parts[1] != "1" || parts[3].Length == 0)
        {
            return null;
        }
        // Only the hash of the token is cached, so the scanned token is hashed and compared
        // case-insensitively against the stored hex.
        var hash = Sha256Hex(parts[3]);
        return Unambiguous(rows, c => c.QrTokenHash is not null && string.Equals(c.QrTokenHash, hash, StringComparison.OrdinalIgnoreCase));
    }

    private static SnapshotCustomer? MatchPortalCode(List<SnapshotCustomer> rows, string input)
    {
        if (!PortalCodeShape().IsMatch(input))
        {
            return null;
        }
        var wanted = input.ToUpperInvariant();
        return Unambiguous(rows, c => c.PortalCode is not null && c.PortalCode.ToUpperInvariant() == wanted);
    }

    private static SnapshotCustomer? MatchPhone(List<SnapshotCustomer> rows, string input)
    {
        var digits = Digits(input);
        // Under 7 digits is too short to tell customers apart by phone, so the phone match is
        // skipped and the input falls through to the null result.
        if (digits.Length < 7)
        {
            return null;
        }
        // Phone numbers are matched on at most their last 10 digits, so a number keyed with or
        // without a country prefix still finds the same customer. Input "+90 532 123 45 67" has 12
        // digits and searches for the suffix "5321234567".
        var suffix = digits.Length > 10 ? digits[^10..] : digits;
        return Unambiguous(rows, c => c.Phone is not null && Digits(c.Phone).EndsWith(suffix, StringComparison.Ordinal));
    }

    private static SnapshotCustomer? Unambiguous(List<SnapshotCustomer> rows, Func<SnapshotCustomer, bool> predicate)
    {
        // Two matches is an ambiguity, not a hit.
        var matches = rows.Where(predicate).Take(2).ToList();
        // Zero or two or more matches both yield null, so an ambiguous code never anchors a sale
        // to the wrong customer.
        return matches.Count == 1 ? matches[0] : null;
    }

    private static string Digits(string value) => new(value.Where(char.IsAsciiDigit).ToArray());

    /// <summary>
    /// True when the input targets the customer registry: a PLAYCAFE:1 QR, a portal code
    /// (6 chars from the unambiguous alphabet), or a phone-shaped string. Only such input is
    /// worth asking the cloud about when the local cache has no match.
    /// </summary>
    private static bool IsCloudResolvableInput(string input)
        => IsQrInput(input) || IsPortalCodeInput(input) || IsPhoneInput(input);

    private static bool IsQrInput(string input)
    {
        if (!input.StartsWith("PLAYCAFE:", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        var parts = input.Split(':');
        return parts.Length == 4 && parts[1] == "1" && parts[3].Length > 0;
    }

    private static bool IsPortalCodeInput(string input) => PortalCodeShape().IsMatch(input)
        && (!char.IsAsciiLetterUpper(input[0]) || !input[1..].All(char.IsAsciiLetterLower));

    private static bool IsPhoneInput(string input)
    {
        var digits = Digits(input);
        // The 7 to 15 digit range, together with the allowed punctuation below, is what makes
        // input phone-shaped enough to be worth a cloud lookup. Local matching in MatchPhone
        // applies only the 7-digit floor.
        if (digits.Length < 7 || digits.Length > 15)
        {
            return false;
        }
        return input.All(ch => char.IsAsciiDigit(ch) || ch is ' ' or '(' or ')' or '+' or '-' or '.');
    }

    [System.Text.RegularExpressions.GeneratedRegex("^[A-Za-z2-9]{6}$")]
    private static partial System.Text.RegularExpressions.Regex PortalCodeShape();

    private static string Sha256Hex(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>One customer's most recent sessions (local cache).</summary>
    public async Task<IReadOnlyList<CustomerSessionView>> SessionsAsync(long customerId, CancellationToken ct, int take = 20)
    {
        var rows = await db.Sessions.Where(s => s.CustomerId == customerId).ToListAsync(ct);
        // Every table name is loaded once, and a table missing from it is shown as "#<id>".
        var tables = await db.Tables.ToDictionaryAsync(t => t.Id, t => t.Name, ct);
        return rows.OrderByDescending(s => s.StartedAt).Take(take).Select(s => new CustomerSessionView(
            s.Id,
            s.TableId,
            tables.TryGetValue(s.TableId, out var name) ? name : $"#{s.TableId}",
            s.StartedAt,
            s.EndedAt,
            (int)Math.Round(((s.EndedAt ?? DateTimeOffset.UtcNow) - s.StartedAt).TotalMinutes, MidpointRounding.AwayFromZero),
            s.TotalAmount)).ToList();
    }

    private async Task<long> NextLocalIdAsync(CancellationToken ct)
        => Math.Min(await db.Customers.MinAsync(c => (long?)c.Id, ct) ?? 0, 0) - 1;

    private static void ValidateProfile(string name, string? phone, string? email, DateTimeOffset? birthDate)
    {
        if (name.Length == 0)
        {
            throw new InvalidOperationException("Müşteri adı gerekli.");
        }
        if (name.Length > 255)
        {
            throw new InvalidOperationException("Müşteri adı en fazla 255 karakter olabilir.");
        }
        if (phone?.Length > 20)
        {
            throw new InvalidOperationException("Telefon en fazla 20 karakter olabilir.");
        }
        if (email?.Length > 255)
        {
            throw new InvalidOperationException("E-posta en fazla 255 karakter olabilir.");
        }
        if (email is not null && (!MailAddress.TryCreate(email, out var parsed) || !string.Equals(parsed.Address, email, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("Geçerli bir e-posta adresi girilmelidir.");
        }
        // The check compares local calendar dates, so a birth date of today or later is refused.
        if (birthDate.HasValue && birthDate.Value.Date >= DateTimeOffset.Now.Date)
        {
            throw new InvalidOperationException("Doğum tarihi bugünden önce olmalıdır.");
        }
    }

    /// <summary>
    /// Rotates a customer's permanent loyalty QR so every printed card of theirs goes stale.
    /// The cached token hash is cleared locally and the outbox row carries only the customer's
    /// own id; the cloud issues the replacement token. Requires manager approval with wallet
    /// authority unless the approvals policy waives it.
    /// </summary>
    public async Task<CustomerView> RotateQrAsync(long customerId, string managerPin, string? reason, CancellationToken ct)
    {
        var customer = await db.Customers.FindAsync(new object[] { customerId }, ct)
            ?? throw new KeyNotFoundException($"customer {customerId} not found");
        if (customer.DeletedAt is not null)
        {
            throw new InvalidOperationException("Silinmiş müşterinin kartı yenilenemez.");
        }
        // Offline-created customer still has a negative local id — the cloud has no row to
        // rotate yet.
        if (customer.SyncStatus == SyncStatus.Pending)
        {
            throw new InvalidOperationException("Bu müşteri henüz buluta gönderilmedi — önce senkron bekleniyor.");
        }
        // While loyalty verification is required, this local-PIN rotation path refuses so it
        // cannot be used to get around the verification flow.
        var verificationRequired = await SettingsService.LoyaltyVerificationRequiredAsync(db, ct);
        if (verificationRequired)
        {
            throw new InvalidOperationException("Sadakat doğrulaması açıkken QR kartı kasadan yerel PIN ile yenilenemez — web yönetim panelinden yenileyin.");
        }
        // The approvals policy may waive the manager PIN; otherwise the PIN is verified.
        var overrideResult = await overrides.ApprovalNotAskedAsync(managerPin, "Müşteri QR kartı yenileme", self => self.CanElevate("wallet.adjust"), ct)
            ?? overrides.RejectSelfApproval(await overrides.VerifyAsync(managerPin, ct));
        if (!overrideResult.Ok)
        {
            throw new InvalidOperationException("QR kartı yenilemek için yönetici onayı gerekli.");
        }
        // Rotating a card needs wallet-level manager authority.
        if (!overrideResult.CanElevate("wallet.adjust"))
        {
            throw new InvalidOperationException("QR kartı yenilemek için cüzdan yetkili bir yönetici PIN'i gerekli.");
        }
        var cleanReason = Blank(reason);
        customer.LocalUuid ??= Guid.NewGuid().ToString("N");
        // Clear the cached hash immediately and enqueue the rotation for the cloud.
        customer.QrTokenHash = null;
        OutboxWriter.Enqueue(db, customer.LocalUuid, "customer.qr.rotated", new
        {
            schemaVersion = 1,
            localId = customer.Id,
            cloudUuid = customer.LocalUuid,
            reason = cleanReason,
            rotatedAt = DateTimeOffset.UtcNow.ToString("O"),
        });
        if (activity is not null)
        {
            await activity.LogAsync(
                "customer.qr_rotated",
                $"{customer.Name} müşterisinin QR kartı yenilendi{(cleanReason is null ? string.Empty : " — gerekçe: " + cleanReason)}{(overrideResult.ViaApprovalsOff ? " [onay sorulmadı — işletme ayarı]" : string.Empty)}",
                via: overrideResult.ViaApprovalsOff ? "approvals_off" : "password",
                entityType: "customer",
                entityId: customer.Id,
                ct: ct);
        }
        await db.SaveChangesAsync(ct);
        return ToView(customer, null, 0);
    }

    private static CustomerView ToView(SnapshotCustomer c, DateTimeOffset? lastVisit, int visitCount)
        => new(c.Id, c.Name, c.Balance, c.LoyaltyPoints, c.Phone, c.Email, c.BirthDate, c.Notes, lastVisit, visitCount, c.SyncStatus == SyncStatus.Pending);

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Stages a new customer row without saving it; the caller persists and enqueues.
    /// </summary>
    private SnapshotCustomer AddCustomer(SnapshotCustomer c)
    {
        // The row is only tracked here and is not saved until the caller's SaveChangesAsync.
        db.Customers.Add(c);
        return c;
    }
}
