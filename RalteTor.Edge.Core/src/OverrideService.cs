using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using RalteTor.Edge.Sync;

namespace RalteTor.Edge.Core;

/// <summary>
/// Every verify path checks the lockout guard first and resets it on success or registers a failure
/// on a miss, so one guard instance carries the failure count across PIN, pattern and
/// business-password attempts.
/// </summary>
public sealed class OverrideService {
    EdgeDbContext db;
    private StationContext? requester;
    private ICloudClient? cloud;
    private readonly OverrideLockoutGuard lockout;

    public OverrideService(EdgeDbContext db, OverrideLockoutGuard? lockout = null, StationContext? requester = null, ICloudClient? cloud = null) {
        this.db = db;
        this.requester = requester;
        this.cloud = cloud;
        // Without a supplied guard each service instance gets its own, so failures counted here
        // are not seen by other instances.
        this.lockout = lockout ?? new OverrideLockoutGuard();
    }

    /// <summary>
    /// Null, blank or malformed JSON all yield null permissions rather than an exception, so a
    /// corrupt row still resolves with its role.
    /// </summary>
    internal static IReadOnlyList<string>? ParsePermissions(string? json) {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<List<string>>(json); }
        catch (JsonException) { return null; }
    }

    public async Task<OverrideResult> VerifyAsync(string pin, CancellationToken ct = default, bool allowBusinessPassword = true) {
        EnsureNotLockedOut();
        // A wrapped business password is tried before any PIN check; ResetPatternAsync turns this
        // off so only a local admin PIN can approve.
        if (allowBusinessPassword && BusinessApprovalSecret.TryUnwrap(pin, out var bizPassword))
            return await VerifyBusinessPasswordAsync(bizPassword!, ct);
        if (string.IsNullOrWhiteSpace(pin))
            return new OverrideResult(false, null, null, false, "PIN gerekli");

        // A credential with its own approval PIN is matched only by that PIN — its main PIN
        // does not approve. Credentials without one are matched by their main PIN.
        var candidates = await db.OverrideCredentials.OrderBy(c => c.Id).ToListAsync(ct);
        // Candidates are ordered by Id, so when two credentials share a PIN the lowest Id wins,
        // and approval-PIN matches always take precedence over main-PIN matches.
        var match = candidates.FirstOrDefault(c => HasApprovalPin(c) && SafeVerify(pin, c.ApprovalPinSalt, c.ApprovalPinHash))
                 ?? candidates.FirstOrDefault(c => !HasApprovalPin(c) && SafeVerify(pin, c.PinSalt, c.PinHash));
        if (match is not null) { ResetFails(); return Resolved(match); }
        RegisterFail();
        return new OverrideResult(false, null, null, false, "Geçersiz yönetici PIN");
    }

    private async Task<OverrideResult> VerifyBusinessPasswordAsync(string password, CancellationToken ct) {
        if (string.IsNullOrWhiteSpace(password))
            return new OverrideResult(false, null, null, false, "İşletme onay şifresi gerekli");
        // With no cloud client the outcome is Unreachable, so offline stations get the manager-PIN
        // exception instead of a failed attempt.
        var outcome = cloud is null ? BusinessApprovalOutcome.Unreachable : await cloud.VerifyBusinessApprovalAsync(password, ct);
        switch (outcome) {
            case BusinessApprovalOutcome.Ok:
                ResetFails();
                return OverrideResult.BusinessPassword();
            // Rate limiting and unreachability throw without registering a local failure; only a
            // wrong password counts toward lockout.
            case BusinessApprovalOutcome.RateLimited:
                throw new InvalidOperationException("İşletme onay şifresi çok fazla yanlış denendi. Bir süre sonra tekrar deneyin ya da başka bir yetkilinin PIN'ini kullanın.");
            case BusinessApprovalOutcome.Unreachable:
                throw new ManagerPinRequiredException("İşletme onay şifresi için internet bağlantısı gerekir. İnternet yokken başka bir yetkilinin PIN'i kullanılabilir.");
            default:
                RegisterFail();
                return new OverrideResult(false, null, null, false, "Geçersiz işletme onay şifresi");
        }
    }

    // When no PIN was typed and the business has turned approval prompts off, the station's
    // own user stands in as approver if their role authorises the action. Returns null
    // otherwise — the caller then asks for a manager PIN.
    public async Task<OverrideResult?> SelfApprovalAsync(string? pin, Func<OverrideResult, bool> authorises, CancellationToken ct = default) {
        long credentialId;
        // A typed PIN always disables self-approval, even a blank-looking one that is not
        // whitespace.
        if (string.IsNullOrWhiteSpace(pin)) {
            if (requester?.CredentialId is not { } id) return null;
            credentialId = id;
        }
        else {
            return null;
        }
        // While approval prompts are enabled the station user never stands in as approver.
        if ((await ApprovalPolicyStore.ReadAsync(db, ct)).ApprovalPromptsEnabled) {
            return null;
        }

        var credential = await db.OverrideCredentials.FindAsync([credentialId], ct);
        if (credential is null) return null;
        // The flag makes ApproverLabelAsync report the setting rather than the user's name.
        var synthetic = Resolved(credential) with { ViaApprovalsOff = true };
        return authorises(synthetic) ? synthetic : null;
    }

    public async Task<OverrideResult?> ApprovalNotAskedAsync(string? pin, string purpose, Func<OverrideResult, bool> authorises, CancellationToken ct = default) {
        var self = await SelfApprovalAsync(pin, authorises, ct);
        if (self is null) return null;
        await LogApprovalNotAskedAsync(purpose, ct);
        return self;
    }

    public Task LogApprovalNotAskedAsync(string purpose, CancellationToken ct = default) =>
        new ActivityLogService(db, requester ?? new StationContext())
            .LogAsync("approval.not_asked", purpose + " [onay sorulmadı — işletme ayarı]",
                null, "approvals_off", null, null, ct);

    public async Task<string> ApproverLabelAsync(OverrideResult? approval, CancellationToken ct = default) {
        if (approval is null) return "—";
        if (approval.ViaApprovalsOff) return "onay sorulmadı — işletme ayarı";
        if (approval.ViaBusinessPassword) return "işletme onay şifresi";
        // A deleted credential still labels as "#id" so history stays readable.
        return approval.UserId is { } id ? (await db.OverrideCredentials.FindAsync([id], ct))?.Name ?? $"#{id}" : "—";
    }

    // Identification for the login screen: the PIN is the login identifier. Unlike
    // VerifyAsync this checks only the main PIN and returns the matched credential's role;
    // any eligibility bar is the caller's.
    public async Task<OverrideResult> VerifyLoginAsync(string pin, CancellationToken ct = default) {
        EnsureNotLockedOut();
        if (string.IsNullOrWhiteSpace(pin))
            return new OverrideResult(false, null, null, false, "PIN gerekli");

        var credentials = await db.OverrideCredentials.OrderBy(c => c.Id).ToListAsync(ct);
        foreach (var credential in credentials) {
            // The approval PIN is not consulted, so a credential whose main PIN is refused by
            // VerifyAsync can still log in with it.
            if (SafeVerify(pin, credential.PinSalt, credential.PinHash)) { ResetFails(); return Resolved(credential); }
        }
        RegisterFail();
        return new OverrideResult(false, null, null, false, "Geçersiz PIN");
    }

    // True when the approver is the current station user, or when the station has a user
    // whose credential is unknown.
    public bool IsRequester(OverrideResult? approval) =>
        approval is { Ok: true, UserId: { } uid } && requester is not null && (requester.CredentialId is not { } me || uid == me);

    // Strips a self-"approval" so the caller resumes its admin-PIN-required path when
    // approvalRequired is set; otherwise the requester may approve their own action.
    public OverrideResult? WithoutSelfApproval(OverrideResult? approval, bool approvalRequired) {
        if (!IsRequester(approval)) return approval;
        if (approvalRequired) throw new ManagerPinRequiredException("Onayı başka bir yetkili vermeli.");
        return null;
    }

    // Same as WithoutSelfApproval with approval always required.
    public OverrideResult? RejectSelfApproval(OverrideResult? approval) =>
        WithoutSelfApproval(approval, approvalRequired: true);

    public static bool HasApprovalPin(SnapshotOverrideCredential credential) =>
        !string.IsNullOrWhiteSpace(credential.ApprovalPinHash)
        && !string.IsNullOrWhiteSpace(credential.ApprovalPinSalt);

    // Successful result carrying the matched credential's role, discount right and permissions.
    private static OverrideResult Resolved(SnapshotOverrideCredential c) =>
        new(true, c.Id, c.Role, c.CanDiscount, null, c.RoleSlug, ParsePermissions(c.PermissionsJson));

    // A missing or corrupt hash/salt row is not a valid credential; it simply does not match.
    private static bool SafeVerify(string pin, string? salt, string? hash) {
        // Missing salt or hash is rejected here because PinHasher is only given complete pairs.
        if (string.IsNullOrWhiteSpace(salt) || string.IsNullOrWhiteSpace(hash)) return false;
        try { return PinHasher.Verify(pin, salt, hash); }
        catch (FormatException) { return false; }
    }

    // Desen yalnız hızlı giriş içindir; onay PIN'i (VerifyAsync) yine gereklidir.
    public async Task<OverrideResult> VerifyPatternAsync(string pattern, CancellationToken ct = default) {
        EnsureNotLockedOut();
        if (string.IsNullOrWhiteSpace(pattern))
            return new OverrideResult(false, null, null, false, "Desen gerekli");
        var patterns = await db.StaffPatterns.ToListAsync(ct);
        foreach (var staffPattern in patterns) {
            if (PinHasher.Verify(pattern, staffPattern.PatternSalt, staffPattern.PatternHash)) {
                // A pattern whose credential row is gone is skipped and the loop goes on to the
                // next pattern.
                if (await db.OverrideCredentials.FindAsync([staffPattern.CredentialId], ct) is { } c) {
                    ResetFails();
                    return new OverrideResult(true, c.Id, c.Role, c.CanDiscount, null, c.RoleSlug, ParsePermissions(c.PermissionsJson));
                }
            }
        }
        RegisterFail();
        return new OverrideResult(false, null, null, false, "Geçersiz desen");
    }

    // The staff member's own PIN identifies them; the pattern hash is then stored for that
    // same credential.
    public async Task<OverrideResult> SetPatternAsync(string pin, string pattern, CancellationToken ct = default) {
        var who = await VerifyLoginAsync(pin, ct);
        // A successful login without an Id is turned into a failure; a failed login is returned as
        // it is, keeping its message.
        if (who is not { Ok: true, UserId: { } credentialId })
            return who.Ok ? new OverrideResult(false, null, null, false, "Kimlik çözülemedi") : who;
        if (!IsPatternStrongEnough(pattern))
            return new OverrideResult(false, null, null, false, "Desen en az 4 nokta içermeli");

        // A fresh salt is made on every set, so re-setting the same pattern still changes the
        // stored hash.
        var salt = PinHasher.NewSaltB64();
        var hash = PinHasher.HashB64(pattern, salt);
        var existing = await db.StaffPatterns.FindAsync([credentialId], ct);
        if (existing is null) {
            db.StaffPatterns.Add(new LocalStaffPattern {
                CredentialId = credentialId,
                PatternHash = hash,
                PatternSalt = salt,
                UpdatedAt = DateTimeOffset.UtcNow,
            });
        }
        else {
            existing.PatternHash = hash;
            existing.PatternSalt = salt;
            existing.UpdatedAt = DateTimeOffset.UtcNow;
        }
        await db.SaveChangesAsync(ct);
        return new OverrideResult(true, credentialId, who.Role, who.CanDiscount);
    }

    // Pattern forgotten on this device: an admin verifies here, then clears the local
    // pattern row for the target credential — the staff falls back to their PIN.
    public async Task<OverrideResult> ResetPatternAsync(string adminPin, long credentialId, CancellationToken ct = default) {
        var admin = await VerifyAsync(adminPin, ct, allowBusinessPassword: false);
        if (!admin.Ok) return admin;
        // Only the exact role string "admin" passes; other roles with discount rights are refused.
        if (admin.Role != "admin")
            return new OverrideResult(false, null, null, false, "Desen sıfırlamak için yönetici (admin) gerekir");
        // Resetting a credential that has no pattern still reports success.
        if (await db.StaffPatterns.FindAsync([credentialId], ct) is { } existing) {
            db.StaffPatterns.Remove(existing);
            await db.SaveChangesAsync(ct);
        }
        return new OverrideResult(true, credentialId, admin.Role, admin.CanDiscount);
    }

    // Yeterince güçlü desen: en az 4 nokta.
    static bool IsPatternStrongEnough(string pattern) {
        if (string.IsNullOrWhiteSpace(pattern)) return false;
        // Points are counted as dash-separated tokens with empty ones dropped, so "1-2--3-4"
        // counts 4 and "1-2-3" fails.
        if (pattern.Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length < 4)
            return false;
        return true;
    }

    private void EnsureNotLockedOut() => lockout.EnsureNotLockedOut();

    private void ResetFails() => lockout.ResetFails();

    private void RegisterFail() => lockout.RegisterFail();
}
