using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace RalteTor.Edge.Core;

/// <summary>PSN hesap yönetimi servisi.</summary>
public sealed class PsnAccountService
{
    private readonly EdgeDbContext _db;
    private readonly ILogger<PsnAccountService> _logger;
    private readonly ActivityLogService? _activity;

    public PsnAccountService(EdgeDbContext db, ILogger<PsnAccountService> logger, ActivityLogService? activity = null)
    {
        _db = db;
        _logger = logger;
        _activity = activity;
    }

    /// <summary>Tüm PSN hesaplarını listeler.</summary>
    public async Task<IReadOnlyList<PsnAccountViewDto>> ListAsync(
        long? tableId = null, string? status = null, string? search = null,
        CancellationToken ct = default)
    {
        var query = _db.PsnAccounts.AsNoTracking().AsQueryable();

        if (tableId.HasValue)
            query = query.Where(a => a.PrimaryTableId == tableId.Value || a.SecondaryTableId == tableId.Value);

        if (!string.IsNullOrWhiteSpace(status))
            query = query.Where(a => a.Status == status);

        if (!string.IsNullOrWhiteSpace(search))
        {
            // Both sides are lower-cased so the match ignores case; a Notes value of null is
            // excluded instead of failing.
            var s = search.Trim().ToLower();
            query = query.Where(a =>
                a.AccountName.ToLower().Contains(s) ||
                a.Games.ToLower().Contains(s) ||
                (a.Notes != null && a.Notes.ToLower().Contains(s)));
        }

        var accounts = await query
            .OrderByDescending(a => a.Id)
            .ToListAsync(ct);

        // Masa isimlerini çek.
        var tables = await _db.Tables
            .AsNoTracking()
            .ToDictionaryAsync(t => t.Id, t => t.Name, ct);

        return accounts.Select(a => ToDto(a, tables)).ToList();
    }

    /// <summary>Tek bir PSN hesabını Id ile getirir.</summary>
    public async Task<PsnAccountViewDto?> GetByIdAsync(long id, CancellationToken ct = default)
    {
        var account = await _db.PsnAccounts.AsNoTracking()
            .FirstOrDefaultAsync(a => a.Id == id, ct);
        if (account is null) return null;

        var tables = await _db.Tables
            .AsNoTracking()
            .ToDictionaryAsync(t => t.Id, t => t.Name, ct);

        return ToDto(account, tables);
    }

    /// <summary>Yeni PSN hesabı ekler.</summary>
    public async Task<PsnAccountViewDto> CreateAsync(PsnAccountCreateDto dto, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(dto.AccountName))
            throw new ArgumentException("Hesap adı veya e-posta boş olamaz.");

        // Secrets encrypted at rest — see SecretProtector. A blank
        // secret stays an empty string so "configured" flags keep working.
        var entity = new LocalPsnAccount
        {
            AccountName = dto.AccountName.Trim(),
            Password = string.IsNullOrWhiteSpace(dto.Password)
                ? string.Empty
                : SecretProtector.Protect(dto.Password.Trim(), PasswordPurpose),
            BackupCode = string.IsNullOrWhiteSpace(dto.BackupCode)
                ? null
                : SecretProtector.Protect(dto.BackupCode.Trim(), BackupPurpose),
            Games = dto.Games?.Trim() ?? string.Empty,
            PrimaryTableId = dto.PrimaryTableId,
            SecondaryTableId = dto.SecondaryTableId,
            Status = string.IsNullOrWhiteSpace(dto.Status) ? "active" : dto.Status.Trim(),
            Notes = dto.Notes?.Trim(),
            CreatedAt = DateTimeOffset.UtcNow,
            UpdatedAt = DateTimeOffset.UtcNow,
        };

        _db.PsnAccounts.Add(entity);
        await _db.SaveChangesAsync(ct);

        // Log activity.
        if (_activity is not null)
        {
            await _activity.LogAsync(
                "psn.created",
                $"PSN hesabı eklendi: {entity.AccountName} ({entity.Games})",
                entityType: "psn_account",
                entityId: entity.Id,
                ct: ct);
            await _db.SaveChangesAsync(ct);
        }

        _logger.LogInformation("Yeni PSN hesabı eklendi: {AccountName}", entity.AccountName);

        var tables = await _db.Tables.AsNoTracking()
            .ToDictionaryAsync(t => t.Id, t => t.Name, ct);
        return ToDto(entity, tables);
    }

    /// <summary>Mevcut PSN hesabını günceller.</summary>
    public async Task<PsnAccountViewDto> UpdateAsync(long id, PsnAccountUpdateDto dto, CancellationToken ct = default)
    {
        var entity = await _db.PsnAccounts.FirstOrDefaultAsync(a => a.Id == id, ct)
            ?? throw new KeyNotFoundException("PSN hesabı bulunamadı.");

        if (string.IsNullOrWhiteSpace(dto.AccountName))
            throw new ArgumentException("Hesap adı veya e-posta boş olamaz.");

        // Unlike the secrets, every other field is overwritten, so a blank Games or Notes clears
        // the stored value.
        entity.AccountName = dto.AccountName.Trim();
        // A blank secret means "keep the stored value" — the UI never echoes
        // secrets back, so emptiness is indistinguishable from no-change.
        if (!string.IsNullOrWhiteSpace(dto.Password))
            entity.Password = SecretProtector.Protect(dto.Password.Trim(), PasswordPurpose);
        if (!string.IsNullOrWhiteSpace(dto.BackupCode))
            entity.BackupCode = SecretProtector.Protect(dto.BackupCode.Trim(), BackupPurpose);
        entity.Games = dto.Games?.Trim() ?? string.Empty;
        entity.PrimaryTableId = dto.PrimaryTableId;
        entity.SecondaryTableId = dto.SecondaryTableId;
        entity.Status = string.IsNullOrWhiteSpace(dto.Status) ? "active" : dto.Status.Trim();
        entity.Notes = dto.Notes?.Trim();
        entity.UpdatedAt = DateTimeOffset.UtcNow;

        // The activity entry is queued before the single save below, so the update and its log
        // entry are committed together.
        if (_activity is not null)
        {
            await _activity.LogAsync(
                "psn.updated",
                $"PSN hesabı güncellendi: {entity.AccountName}",
                entityType: "psn_account",
                entityId: entity.Id,
                ct: ct);
        }

        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("PSN hesabı güncellendi: {AccountName} (Id: {Id})", entity.AccountName, id);

        var tables = await _db.Tables.AsNoTracking()
            .ToDictionaryAsync(t => t.Id, t => t.Name, ct);
        return ToDto(entity, tables);
    }

    /// <summary>PSN hesabını siler.</summary>
    public async Task<bool> DeleteAsync(long id, CancellationToken ct = default)
    {
        var entity = await _db.PsnAccounts.FirstOrDefaultAsync(a => a.Id == id, ct);
        if (entity is null) return false;

        // The entry is queued before Remove, while the entity still carries its name and Id, and
        // is committed in the same save as the delete.
        if (_activity is not null)
        {
            await _activity.LogAsync(
                "psn.deleted",
                $"PSN hesabı silindi: {entity.AccountName}",
                entityType: "psn_account",
                entityId: entity.Id,
                ct: ct);
        }

        _db.PsnAccounts.Remove(entity);
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("PSN hesabı silindi: {AccountName} (Id: {Id})", entity.AccountName, id);

        return true;
    }

    /// <summary>Belirli bir masaya atanmış PSN hesaplarını getirir (primary veya secondary).</summary>
    public async Task<IReadOnlyList<PsnAccountViewDto>> GetAccountsForTableAsync(
        long tableId, CancellationToken ct = default)
    {
        return await ListAsync(tableId: tableId, ct: ct);
    }

    /// <summary>
    /// Deliberately reveals a PSN account's decrypted credentials. The read
    /// is ALWAYS audit-logged together with the reason
    /// (<paramref name="reason"/>, REQUIRED, at least 3 characters), and the
    /// response flags when secrets existed but couldn't be decrypted
    /// (e.g. protected on another PC). List/get DTOs never contain
    /// plaintext credentials.
    /// </summary>
    public async Task<PsnAccountRevealDto> RevealAsync(
        long id, string? reason, CancellationToken ct = default)
    {
        // The reason is trimmed before its length is checked, so "  ab  " is rejected.
        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 3)
            throw new ArgumentException("Görüntüleme gerekçesi belirtilmelidir (en az 3 karakter).");

        var entity = await _db.PsnAccounts.FirstOrDefaultAsync(a => a.Id == id, ct)
            ?? throw new KeyNotFoundException("PSN hesabı bulunamadı.");

        // Log FIRST (audit-on-attempt): a denied/garbled unprotect still
        // counts as a request for plaintext.
        if (_activity is not null)
        {
            await _activity.LogAsync(
                "psn.revealed",
                $"PSN hesap bilgisi görüntülendi: {entity.AccountName} — Gerekçe: {reason.Trim()}",
                entityType: "psn_account",
                entityId: entity.Id,
                ct: ct);
        }

        // Saving before any decryption runs persists the audit entry even if unprotecting later
        // throws or returns null.
        await _db.SaveChangesAsync(ct);

        bool decryptFailed = false;

        string? password = null;
        if (!string.IsNullOrEmpty(entity.Password))
        {
            // Values that are not protected are returned as stored, so rows missed by the
            // plaintext migration still reveal.
            if (SecretProtector.IsProtected(entity.Password))
            {
                password = SecretProtector.Unprotect(entity.Password, PasswordPurpose);
                // A null from Unprotect on a protected value means the secret exists but cannot be
                // decrypted; the caller is flagged rather than shown an empty credential.
                if (password is null) decryptFailed = true;
            }
            else
            {
                password = entity.Password; // plaintext row that somehow survived migration
            }
        }

        string? backupCode = null;
        if (!string.IsNullOrEmpty(entity.BackupCode))
        {
            if (SecretProtector.IsProtected(entity.BackupCode))
            {
                backupCode = SecretProtector.Unprotect(entity.BackupCode, BackupPurpose);
                if (backupCode is null) decryptFailed = true;
            }
            else
            {
                backupCode = entity.BackupCode;
            }
        }

        return new PsnAccountRevealDto(password, backupCode, decryptFailed);
    }

    /// <summary>
    /// One-time migration: re-writes any still-plaintext Password/BackupCode
    /// as protected values. Idempotent — already-protected rows are skipped.
    /// Per-row save failures are logged and skipped, never fatal.
    /// <paramref name="logger"/> is optional.
    /// </summary>
    public static async Task<int> MigratePlaintextSecretsAsync(
        EdgeDbContext db, ILogger? logger = null, CancellationToken ct = default)
    {
        var accounts = await db.PsnAccounts.ToListAsync(ct);

        var migratedCount = 0;
        foreach (var account in accounts)
        {
            var changed = false;

            if (!string.IsNullOrEmpty(account.Password) &&
                !SecretProtector.IsProtected(account.Password))
            {
                account.Password = SecretProtector.Protect(account.Password, PasswordPurpose);
                changed = true;
            }

            if (!string.IsNullOrEmpty(account.BackupCode) &&
                !SecretProtector.IsProtected(account.BackupCode))
            {
                account.BackupCode = SecretProtector.Protect(account.BackupCode, BackupPurpose);
                changed = true;
            }

            // Rows whose values are empty or already protected cause no save, which keeps reruns
            // cheap.
            if (!changed) continue;

            try
            {
                // Saving per row isolates failures: one bad row cannot block the others, and
                // migratedCount counts only rows that actually saved.
                await db.SaveChangesAsync(ct);
                migratedCount++;
            }
            catch (Exception ex)
            {
                logger?.LogError(ex,
                    "PSN hesabı (#{Id}, {Account}) sır dönüşümü kaydedilemedi.",
                    account.Id, account.AccountName);
                // Discard this account's pending change; keep migrating the rest.
                db.Entry(account).State = EntityState.Unchanged;
            }
        }

        return migratedCount;
    }

    /// <summary>
    /// Number of comma/semicolon/newline-separated codes in a (possibly
    /// protected) stored backup-code list. Only counts; never returns the
    /// codes themselves.
    /// </summary>
    public static int CountBackupCodes(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored)) return 0;
        // Protected lists are decrypted before counting; a list that cannot be decrypted counts as
        // 0, not as an error.
        var plain = SecretProtector.Unprotect(stored, BackupPurpose);
        if (string.IsNullOrWhiteSpace(plain)) return 0;
        // Both "\r" and "\n" are separators, so CRLF lines yield no extra entries; e.g. "a1,
        // b2;\r\nc3" counts 3.
        return plain.Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Count(s => s.Length > 0);
    }

    /// <summary>
    /// Sanitized projection — never exposes the decrypted plaintext
    /// password/backup codes; only booleans + a backup-code COUNT. Use
    /// <see cref="RevealAsync"/> for deliberate, audit-logged credential
    /// access. Secrets may exist but be undecryptable here
    /// (<see cref="PsnAccountViewDto.SecretsNeedReentry"/>).
    /// </summary>
    private static PsnAccountViewDto ToDto(LocalPsnAccount a, Dictionary<long, string> tables)
    {
        var primaryName = a.PrimaryTableId is { } pid && tables.TryGetValue(pid, out var pn) ? pn : null;
        var secondaryName = a.SecondaryTableId is { } sid && tables.TryGetValue(sid, out var sn) ? sn : null;

        var hasPassword = !string.IsNullOrWhiteSpace(a.Password);
        var backupCount = CountBackupCodes(a.BackupCode);

        // Credentials "need re-entry" when there WAS a stored secret but it
        // can't be decrypted here (key mismatch / corruption) — distinct
        // from merely absent.
        var needsReentry = false;
        // Only a protected value that fails to decrypt sets the flag; a plaintext value or an
        // absent secret never does.
        if (hasPassword &&
            SecretProtector.IsProtected(a.Password!) &&
            SecretProtector.Unprotect(a.Password!, PasswordPurpose) is null)
        {
            needsReentry = true;
        }
        // Once the password has set the flag the backup code is not decrypted, skipping a second
        // unprotect call.
        if (!needsReentry &&
            !string.IsNullOrWhiteSpace(a.BackupCode) &&
            SecretProtector.IsProtected(a.BackupCode) &&
            SecretProtector.Unprotect(a.BackupCode, BackupPurpose) is null)
        {
            needsReentry = true;
        }

        return new PsnAccountViewDto(
            a.Id, a.AccountName,
            hasPassword, backupCount,
            a.Games,
            a.PrimaryTableId, primaryName,
            a.SecondaryTableId, secondaryName,
            a.Status, a.Notes,
            a.CreatedAt, a.UpdatedAt,
            needsReentry);
    }

    /// <summary>
    /// Protection purposes for at-rest secret encryption. Must stay stable —
    /// changing either orphans every stored PSN secret.
    /// </summary>
    public const string PasswordPurpose = "psn.password";
    public const string BackupPurpose = "psn.backup";
}
