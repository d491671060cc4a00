using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// Staff administration at the station (English-first data; nothing localized
/// is stored).
///
/// Who may edit is a hard rule, enforced here rather than in the UI:
///   * an administrator (admin/owner) is panel-only and uneditable at the
///     station, even by another administrator;
///   * an account holding `staff.manage` is panel-only as well;
///   * everyone else can be edited by anyone who holds `staff.manage`, and
///     by themselves;
///   * no one may deactivate themselves.
///
/// A staff write queues a `user.credential.updated` outbox event, and nothing
/// waits on the panel being reachable.
public sealed class StaffService
{
    public const int MaxNameLength = 255;

    private const string ManagePermission = "staff.manage";

    private readonly EdgeDbContext _db;

    public StaffService(EdgeDbContext db) => _db = db;

    /// Every staff row, administrators first, each with its pending state so a
    /// cashier can still read a change she just queued before the panel has
    /// seen it.
    public async Task<IReadOnlyList<StaffView>> ListAsync(
        StationSession actor, CancellationToken ct = default)
    {
        // Ordering by Id only fixes the load order. The final order is set by the sort below.
        var rows = await _db.OverrideCredentials.OrderBy(c => c.Id).ToListAsync(ct);
        var pending = await PendingEditsAsync(ct);

        // Administrators sit at the top; everyone else is ordered by name.
        return rows
            .Select(row => Project(row, pending, actor))
            .OrderByDescending(view => view.IsAdmin)
            .ThenBy(view => view.Name, StringComparer.CurrentCulture)
            .ToList();
    }

    /// Changes a staff member's name, login PIN, approval PIN and/or active
    /// state. Every field is optional; an omitted one is left alone.
    ///
    /// `clearApprovalPin` and `newApprovalPin` are mutually exclusive.
    public async Task<StaffView> UpdateAsync(
        StationSession actor, long credentialId,
        string? name, bool? isActive, string? newPin,
        CancellationToken ct = default, string? newApprovalPin = null,
        bool clearApprovalPin = false)
    {
        var row = await _db.OverrideCredentials.FindAsync([credentialId], ct)
            ?? throw new KeyNotFoundException("Personel bu kasada bulunamadı.");

        // Authorization runs first, so a refused actor learns nothing from the name or PIN
        // validation messages.
        EnsureActorMayEdit(actor, row, isActive);

        var pending = await PendingEditsAsync(ct);

        var payload = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["schemaVersion"] = 1,
            ["userId"] = credentialId,
        };

        var newName = ResolveName(name, row);
        if (newName is not null) payload["name"] = newName;

        // A deactivation is always sent, even when one is already queued. A reactivation is sent
        // only to cancel a queued deactivation.
        if (isActive is false)
        {
            payload["isActive"] = false;
        }
        else if (isActive is true && pending.GetValueOrDefault(credentialId))
        {
            // Clearing an earlier deactivation that is still queued.
            // Only when something is actually queued for this member: a plain
            // edit never cancels a deactivation.
            payload["isActive"] = true;
        }

        // This check sits before any hashing, so a contradictory request is refused before PINs
        // are validated or compared.
        if (clearApprovalPin && newApprovalPin is not null)
        {
            throw new InvalidOperationException(
                "Onay PIN'i aynı anda hem belirlenip hem silinemez.");
        }

        // The raw newPin is passed on so the approval PIN is checked against the new login PIN,
        // not the stored one. Both are resolved before the row is touched, so a rejected PIN
        // leaves the row and the outbox unchanged.
        var (pinHash, pinSalt) = await ResolvePinAsync(newPin, credentialId, ct);
        var (approvalHash, approvalSalt) =
            await ResolveApprovalPinAsync(newApprovalPin, newPin, credentialId, ct);

        if (pinHash is not null)
        {
            payload["pinHash"] = pinHash;
            payload["pinSalt"] = pinSalt;
        }

        if (approvalHash is not null)
        {
            payload["approvalPinHash"] = approvalHash;
            payload["approvalPinSalt"] = approvalSalt;
        }
        else if (clearApprovalPin && OverrideService.HasApprovalPin(row))
        {
            // `approvalPinCleared` rather than an empty hash: the panel has to
            // tell "clear it" from "no change" (an omitted field is left
            // untouched).
            payload["approvalPinCleared"] = true;
        }

        // Only schemaVersion and userId are in the payload at this point, so a count of 2 means no
        // field changed. This check has to run before occurredAt is added, or it could never fire.
        if (payload.Count == 2)
            throw new InvalidOperationException("Değişen bir şey yok.");

        // The timestamp is UTC and is taken only once the edit is known to change something.
        payload["occurredAt"] = DateTimeOffset.UtcNow;

        // Reflect the edit locally straight away. The offline approval store
        // reads these columns, which the next pull would refresh anyway.
        if (newName is not null) row.Name = newName;
        if (pinHash is not null)
        {
            row.PinHash = pinHash;
            row.PinSalt = pinSalt;
        }
        if (approvalHash is not null)
        {
            row.ApprovalPinHash = approvalHash;
            row.ApprovalPinSalt = approvalSalt;
        }
        else if (payload.ContainsKey("approvalPinCleared"))
        {
            row.ApprovalPinHash = null;
            row.ApprovalPinSalt = null;
        }

        // The audit context is taken from the acting session, so the event records who made the
        // change.
        var auditContext = new StationContext();
        auditContext.Adopt(actor);

        // Keyed on the member rather than on an individual edit.
        OutboxWriter.Enqueue(
            _db, $"user:{credentialId}", "user.credential.updated", payload, auditContext);
        // One SaveChanges call writes the local row changes and the outbox event together.
        await _db.SaveChangesAsync(ct);

        // Pending state is read again after saving, so the returned view already shows the event
        // just queued.
        return Project(row, await PendingEditsAsync(ct), actor);
    }

    /// Credential ids with an edit still waiting for the panel.
    public async Task<IReadOnlySet<long>> PendingCredentialIdsAsync(
        CancellationToken ct = default)
    {
        var pending = await PendingEditsAsync(ct);
        // A member is in this set whether or not the pending edit is a deactivation.
        return pending.Keys.ToHashSet();
    }

    /// Outbox rows queued but not yet confirmed, per staff member, read in the
    /// order they were written; the value tells whether a deactivation is
    /// pending, and the latest `isActive` decides it.
    private async Task<IReadOnlyDictionary<long, bool>> PendingEditsAsync(CancellationToken ct)
    {
        // Ordering by Seq is what makes the latest isActive win in the loop below. Rows that are
        // synced or skipped no longer count as pending.
        var payloads = await _db.Outbox
            .Where(o => o.EventType == "user.credential.updated"
                     && o.SyncedAt == null && o.SkippedAt == null)
            .OrderBy(o => o.Seq)
            .Select(o => o.PayloadJson)
            .ToListAsync(ct);

        var pending = new Dictionary<long, bool>();
        foreach (var json in payloads)
        {
            var edit = ReadEdit(json);
            if (edit is null) continue;

            // An edit that says nothing about the active state keeps whatever
            // an earlier edit decided; it does not clear a deactivation it
            // never mentioned.
            pending[edit.Value.UserId] = edit.Value.IsActive is { } active
                ? !active
                : pending.GetValueOrDefault(edit.Value.UserId);
        }
        return pending;
    }

    /// The name to change to — `null` when there is nothing to change.
    private string? ResolveName(string? name, SnapshotOverrideCredential row)
    {
        if (name is null) return null;

        // Surrounding whitespace is dropped before the empty and length checks, so a name of
        // spaces only is refused.
        var trimmed = name.Trim();
        if (trimmed.Length == 0)
            throw new InvalidOperationException("Personel adı boş olamaz.");
        if (trimmed.Length > MaxNameLength)
            throw new InvalidOperationException(
                $"Personel adı en çok {MaxNameLength} karakter olabilir.");

        // A name equal to the current one, compared ordinally after trimming, counts as no change.
        // A change in letter case alone is still a change.
        return StringComparer.Ordinal.Equals(trimmed, row.Name) ? null : trimmed;
    }

    /// The station's configured numeric PIN length.
    private async Task<StaffPinLength> PinLengthAsync(CancellationToken ct)
    {
        var policy = await ApprovalPolicyStore.ReadAsync(_db, ct);
        return policy.PinLength;
    }

    /// A new PIN hash + salt — or `(null, null)` when the PIN is unchanged.
    private async Task<(string? Hash, string? Salt)> ResolvePinAsync(
        string? newPin, long credentialId, CancellationToken ct)
    {
        if (newPin is null) return (null, null);

        // The PIN is trimmed before the length and digit check, and the trimmed value is what gets
        // hashed.
        var pin = newPin.Trim();
        var length = await PinLengthAsync(ct);
        if (!StaffPinLengths.AcceptsNewPin(length, pin))
            throw new InvalidOperationException(
                $"PIN {StaffPinLengths.DigitsText(length)} haneli olmalı ve yalnız rakam içermeli.");

        // Every row is loaded because each hash has its own salt. A PIN can only be found by
        // verifying it against each row in turn, not by a query. The target's own row is included
        // so that reusing the current PIN is refused.
        foreach (var other in await _db.OverrideCredentials.ToListAsync(ct))
        {
            if (Matches(pin, other.PinSalt, other.PinHash))
                throw new InvalidOperationException(
                    other.Id == credentialId
                        ? "Yeni PIN mevcut PIN ile aynı."
                        : "Bu PIN başka bir personelde kayıtlı.");

            // The login PIN and the approval PIN have to stay apart.
            if (Matches(pin, other.ApprovalPinSalt, other.ApprovalPinHash))
                throw new InvalidOperationException(
                    other.Id == credentialId
                        ? "Giriş PIN'i onay PIN'iyle aynı olamaz."
                        : "Bu PIN başka bir personelde kayıtlı.");
        }

        // Each write gets a fresh salt, so the same PIN set twice gives a different hash.
        var salt = PinHasher.NewSaltB64();
        return (PinHasher.HashB64(pin, salt), salt);
    }

    /// A new approval PIN hash + salt — `(null, null)` when it is unchanged.
    ///
    /// `newLoginPin` is what the same request is also setting as the login PIN:
    /// when both arrive together their *new* values must be checked against
    /// each other. Comparing the approval PIN on its own against the stored
    /// login hash would reject a legitimate request — one that moves the login
    /// PIN away and takes its old value as the approval PIN.
    private async Task<(string? Hash, string? Salt)> ResolveApprovalPinAsync(
        string? newApprovalPin, string? newLoginPin, long credentialId, CancellationToken ct)
    {
        if (newApprovalPin is null) return (null, null);

        var approvalPin = newApprovalPin.Trim();
        var length = await PinLengthAsync(ct);
        if (!StaffPinLengths.AcceptsNewPin(length, approvalPin))
            throw new InvalidOperationException(
                $"Onay PIN'i {StaffPinLengths.DigitsText(length)} haneli olmalı ve yalnız rakam içermeli.");

        var header = await SettingsService.ReceiptHeaderAsync(_db, ct);
        // The station's receipt-header phone is passed to the guessable-PIN check. The login PIN
        // does not go through this check.
        if (GuessablePin.IsGuessable(approvalPin, header.Phone))
            throw new InvalidOperationException(
                "Bu PIN tahmin edilmesi çok kolay. Aynı rakam, ardışık dizi (1234, 4321) " +
                "veya yaygın kalıp kullanmayın.");

        // Both values are new in this request, so they are compared as plain trimmed text rather
        // than against a stored hash.
        if (newLoginPin is not null
            && StringComparer.Ordinal.Equals(newLoginPin.Trim(), approvalPin))
            throw new InvalidOperationException(
                "Onay PIN'i giriş PIN'inden farklı olmalı.");

        foreach (var other in await _db.OverrideCredentials.ToListAsync(ct))
        {
            var isTarget = other.Id == credentialId;

            // The same approval PIN as the same person's login PIN is legal
            // only when the login PIN is moving in the same request — otherwise
            // the "new" approval PIN would equal the credential it is supposed
            // to be a second factor against.
            if (Matches(approvalPin, other.PinSalt, other.PinHash)
                && (!isTarget || newLoginPin is null))
                throw new InvalidOperationException(
                    isTarget
                        ? "Onay PIN'i giriş PIN'inden farklı olmalı."
                        : "Bu PIN başka bir personelde kayıtlı.");

            if (Matches(approvalPin, other.ApprovalPinSalt, other.ApprovalPinHash))
                throw new InvalidOperationException(
                    isTarget
                        ? "Yeni onay PIN'i mevcut onay PIN'i ile aynı."
                        : "Bu PIN başka bir personelde kayıtlı.");
        }

        var salt = PinHasher.NewSaltB64();
        return (PinHasher.HashB64(approvalPin, salt), salt);
    }

    private static bool Matches(string pin, string? salt, string? hash)
    {
        // A row without a hash or salt never matches. A stored value that cannot be decoded is
        // treated as no match rather than failing the whole edit.
        if (string.IsNullOrWhiteSpace(hash) || string.IsNullOrWhiteSpace(salt)) return false;
        try { return PinHasher.Verify(pin, salt, hash); }
        catch (FormatException) { return false; }
    }

    private static StaffView Project(
        SnapshotOverrideCredential row, IReadOnlyDictionary<long, bool> pending, StationSession actor)
    {
        var slug = Slug(row);

        return new StaffView(
            row.Id,
            row.Name,
            slug,
            RolePermissionService.LabelFor(slug, row.RoleName),
            IsAdminRow(row),
            pending.ContainsKey(row.Id),
            pending.GetValueOrDefault(row.Id),
            RefusalFor(actor, row, false) is null,
            // The presence bit only — never the hash or the salt.
            OverrideService.HasApprovalPin(row));
    }

    /// Why the session may not edit the member — `null` when it may, or when
    /// the member is not found. The kiosk asks this before opening the editing
    /// sheet so an admin or another manager surfaces as plain text instead of
    /// a PIN prompt that ends in refusal. `isActive` false asks about a
    /// deactivation, which also refuses a self-deactivation.
    public async Task<string?> RefusalAsync(
        StationSession actor, long credentialId, bool? isActive,
        CancellationToken ct = default)
    {
        var row = await _db.OverrideCredentials.FindAsync([credentialId], ct);
        // An unknown member gives null here, while UpdateAsync throws KeyNotFoundException for the
        // same id.
        return row is null ? null : RefusalFor(actor, row, isActive is false);
    }

    private static void EnsureActorMayEdit(
        StationSession actor, SnapshotOverrideCredential row, bool? isActive)
    {
        var refusal = RefusalFor(actor, row, isActive is false);
        if (refusal is not null)
            throw new InvalidOperationException(refusal);
    }

    private static string? RefusalFor(
        StationSession? actor, SnapshotOverrideCredential row, bool deactivates)
    {
        // A session without a credential id, or no session at all, is refused for every member.
        if (actor?.CredentialId is not { } actorId)
            return "Personel düzenlemek için kasada personel girişi gerekli.";

        // A managing account is panel-only the same as the administrator is:
        // the kiosk may not change a manager's name, PIN or active state.
        if (IsAdminRow(row) || TargetHoldsManage(row))
            return "Yönetici ve personel yöneticisi hesapları yalnız panelden düzenlenebilir.";

        var self = actorId == row.Id;

        // Editing yourself does not need `staff.manage`.
        if (!self && !actor.HasPermission(ManagePermission))
            return "Personel düzenleme yetkiniz yok.";

        if (self && deactivates)
            return "Kendinizi pasife alamazsınız.";

        return null;
    }

    /// Whether the row itself holds `staff.manage` — the "manager" the rule
    /// keeps off the kiosk.
    private static bool TargetHoldsManage(SnapshotOverrideCredential row) =>
        new StationSession(
                string.Empty,
                row.Id,
                row.Name,
                row.Role,
                row.RoleSlug,
                OverrideService.ParsePermissions(row.PermissionsJson),
                null)
            .HasPermission(ManagePermission);

    /// <summary>
    /// Matching ignores case, so "Owner" and "ADMIN" also count as administrators.
    /// </summary>
    private static readonly IReadOnlySet<string> AdminSlugs =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "admin", "owner" };

    private static bool IsAdminRow(SnapshotOverrideCredential row) => AdminSlugs.Contains(Slug(row));

    /// <summary>
    /// The slug falls back to Role when RoleSlug is blank, so rows without a slug are still
    /// classified.
    /// </summary>
    private static string Slug(SnapshotOverrideCredential row) => string.IsNullOrWhiteSpace(row.RoleSlug)
        ? row.Role
        : row.RoleSlug!;

    private static (long UserId, bool? IsActive)? ReadEdit(string payloadJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(payloadJson);
            var root = doc.RootElement;

            // A payload with no integer userId is skipped. An isActive that is not a JSON boolean
            // is treated as absent.
            if (!root.TryGetProperty("userId", out var idElement) || !idElement.TryGetInt64(out var userId))
                return null;

            var active = root.TryGetProperty("isActive", out var activeElement)
                && activeElement.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? (bool?)activeElement.GetBoolean()
                    : null;

            return (userId, active);
        }
        catch (JsonException)
        {
            // Malformed JSON is skipped rather than failing the whole list.
            return null;
        }
    }
}

/// One staff row as the kiosk's Personel tab lays it out.
///
/// `RoleSlug` is the key `IsAdmin` is read from, so renaming a role's display
/// name cannot shake it; `RoleLabel` is the display half, from
/// `RolePermissionService.LabelFor`.
///
/// `Editable` is the authorization rule resolved against the signed-in
/// session, so the kiosk does not have to reproduce the administrator / manager
/// / self carve-out to decide whether to offer the edit action.
public sealed record StaffView(
    long Id,
    string Name,
    string RoleSlug,
    string RoleLabel,
    bool IsAdmin,
    bool PendingSync,
    bool PendingDeactivation,
    bool Editable,
    // Never the PIN hash, salt, or the approval hash/salt this was decided
    // from: a readable approval PIN hash is still a PIN-equivalent secret.
    // Computed on every list rather than stored, so offline edits show at once.
    bool HasApprovalPin = false);

/// One line on a station ticket: the item name, the quantity and an optional
/// note.
public sealed record StationTicketLine(string Name, int Quantity, string? Note = null);
