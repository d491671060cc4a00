/*
 * Restricts file-system permissions on the live database file and its side files, the backup, log
 * and optional attachment directories, and the copies under update-backup-* snapshot folders to
 * LocalSystem and built-in Administrators. TargetsFor and UpdateBackupCopies build the path lists,
 * and ShouldHarden decides whether hardening runs at all. Apply walks the targets and counts each
 * path as newly hardened, already hardened or failed. For each existing path, Tighten checks the
 * current ACL with IsHardened and writes BuildFileSecurity or BuildDirectorySecurity only when the
 * check fails. Errors are recorded per path in the report, so one failure does not stop the
 * remaining paths.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.Versioning;
using Microsoft.Extensions.Configuration;

namespace RalteTor.Edge.Core;

/// <summary>
/// InstallRoot and DbFileName are optional; Apply scans update snapshots only when both are
/// non-blank.
/// </summary>
public sealed record DataFileAclTargets(
    IReadOnlyList<string> Files,
    IReadOnlyList<string> Directories,
    string? InstallRoot = null,
    string? DbFileName = null);
/// <summary>
/// Hardened counts ACLs written, AlreadyHardened counts paths that already matched, and Failures
/// holds "path: message" entries.
/// </summary>
public sealed record DataFileAclReport(
    int Hardened,
    int AlreadyHardened,
    IReadOnlyList<string> Failures);

public static class DataFileAcl
{
    /// <summary>
    /// The empty suffix selects the database file itself; the other three are side files named
    /// after it.
    /// </summary>
    private static readonly string[] DbSiblingSuffixes = ["", "-wal", "-shm", "-journal"];

    public static DataFileAclTargets TargetsFor(
        string liveDbPath,
        string backupDirectory,
        string logDirectory,
        string? installRoot = null,
        string? supportAttachmentDirectory = null)
    {
        // For liveDbPath data/app.db this yields data/app.db, data/app.db-wal, data/app.db-shm and
        // data/app.db-journal.
        var files = DbSiblingSuffixes.Select(suffix => liveDbPath + suffix).ToList();
        IReadOnlyList<string> directories = supportAttachmentDirectory is null
            ? [backupDirectory, logDirectory]
            : [backupDirectory, logDirectory, supportAttachmentDirectory];
        // Only the file name is kept so that Apply can look up the same database under each
        // snapshot's core folder.
        return new DataFileAclTargets(files, directories, installRoot, Path.GetFileName(liveDbPath));
    }

    /// Kurulum kökündeki güncelleme anlık görüntülerinin (update-backup-*\core\...)
    /// veritabanı dosyalarını ve backups/logs dizinlerini listeler; kök yoksa
    /// boş hedef döner.
    public static DataFileAclTargets UpdateBackupCopies(string installRoot, string dbFileName)
    {
        var files = new List<string>();
        var directories = new List<string>();
        if (!Directory.Exists(installRoot))
            return new DataFileAclTargets(files, directories);
        // Each matching snapshot adds four database paths and two directories whether or not they
        // exist; Tighten skips the missing ones.
        foreach (var snapshot in Directory.EnumerateDirectories(installRoot, "update-backup-*"))
        {
            var core = Path.Combine(snapshot, "core");
            files.AddRange(DbSiblingSuffixes.Select(suffix =>
                Path.Combine(core, dbFileName + suffix)));
            directories.Add(Path.Combine(core, "backups"));
            directories.Add(Path.Combine(core, "logs"));
        }
        return new DataFileAclTargets(files, directories);
    }

    /// <summary>
    /// Relative paths are resolved against appBase and normalized; rooted paths are returned as
    /// given.
    /// </summary>
    public static string Rooted(string appBase, string path) =>
        Path.IsPathRooted(path) ? path : Path.GetFullPath(Path.Combine(appBase, path));

    /// Yalnız Windows'ta, LocalSystem olarak çalışırken ve
    /// Security:HardenDataAcl "false" değilse uygulanır.
    [SupportedOSPlatformGuard("windows")]
    public static bool ShouldHarden(IConfiguration configuration) =>
        OperatingSystem.IsWindows()
        && !string.Equals(
            configuration["Security:HardenDataAcl"],
            "false",
            StringComparison.OrdinalIgnoreCase)
        && RunningAsLocalSystem();

    /// <summary>
    /// Only the LocalSystem account passes; an administrator running interactively does not, so
    /// ShouldHarden is false in that case.
    /// </summary>
    [SupportedOSPlatformGuard("windows")]
    private static bool RunningAsLocalSystem()
    {
        if (!OperatingSystem.IsWindows())
            return false;

        using var identity = WindowsIdentity.GetCurrent();
        return identity.IsSystem;
    }

    /// <summary>
    /// These are the two accounts the hardened ACLs grant, and IsHardened requires a rule for
    /// exactly these two.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static SecurityIdentifier[] AllowedSids() =>
    [
        new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
        new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)
    ];

    [SupportedOSPlatform("windows")]
    public static FileSecurity BuildFileSecurity()
    {
        var security = new FileSecurity();
        // Blocks inheritance from the parent and discards inherited entries, so only the rules
        // added below remain.
        security.SetAccessRuleProtection(true, false);
        foreach (var sid in AllowedSids())
            security.AddAccessRule(new FileSystemAccessRule(
                sid, FileSystemRights.FullControl, AccessControlType.Allow));
        return security;
    }

    [SupportedOSPlatform("windows")]
    public static DirectorySecurity BuildDirectorySecurity()
    {
        // Grants the same two accounts as for files, but marks the rules to pass down to
        // subfolders and to files created inside later.
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(true, false);
        foreach (var sid in AllowedSids())
            security.AddAccessRule(new FileSystemAccessRule(
                sid,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        return security;
    }

    [SupportedOSPlatform("windows")]
    public static bool IsHardened(FileSystemSecurity security, bool isDirectory)
    {
        var allowed = AllowedSids();
        // Both explicit and inherited rules are read; any extra rule, inherited or not, makes the
        // count check below fail.
        var rules = security
            .GetAccessRules(true, true, typeof(SecurityIdentifier))
            .Cast<FileSystemAccessRule>()
            .ToList();
        var expectedInheritance = isDirectory
            ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit
            : InheritanceFlags.None;
        // True only when inheritance is blocked, there are exactly two rules, each is an Allow
        // rule for one of the two SIDs with all FullControl bits and the expected inheritance
        // flags, and both SIDs appear; an added Users rule or a Deny rule makes it false, and the
        // ACL is rewritten.
        return security.AreAccessRulesProtected
            && rules.Count == allowed.Length
            && rules.All(rule => rule.AccessControlType == AccessControlType.Allow
                && rule.IdentityReference is SecurityIdentifier sid
                && allowed.Contains(sid)
                && (rule.FileSystemRights & FileSystemRights.FullControl) == FileSystemRights.FullControl
                && rule.InheritanceFlags == expectedInheritance)
            && allowed.All(sid => rules.Any(rule => sid.Equals(rule.IdentityReference)));
    }

    [SupportedOSPlatform("windows")]
    public static DataFileAclReport Apply(DataFileAclTargets targets)
    {
        // The counters are passed by ref to every Tighten call, so one report totals all targets.
        var hardened = 0;
        var already = 0;
        var failures = new List<string>();
        foreach (var path in targets.Files)
            Tighten(new FileInfo(path), ref hardened, ref already, failures);
        // Configured directories are created if missing before they are hardened, unlike the
        // snapshot directories below.
        foreach (var path in targets.Directories)
            Tighten(new DirectoryInfo(path), true, ref hardened, ref already, failures);

        // Güncelleme anlık görüntüleri (bkz. UpdateBackupCopies) de taranır;
        // eksik dizinleri oluşturulmaz.
        if (!string.IsNullOrWhiteSpace(targets.InstallRoot)
            && !string.IsNullOrWhiteSpace(targets.DbFileName))
        {
            try
            {
                // An error while listing snapshots is recorded once under the update-backup-*
                // pattern and ends the snapshot pass; counts gathered so far are kept.
                var snapshots = UpdateBackupCopies(targets.InstallRoot, targets.DbFileName);
                foreach (var path in snapshots.Files)
                    Tighten(new FileInfo(path), ref hardened, ref already, failures);
                foreach (var path in snapshots.Directories)
                    Tighten(new DirectoryInfo(path), false, ref hardened, ref already, failures);
            }
            catch (Exception exception)
            {
                failures.Add(Path.Combine(targets.InstallRoot, "update-backup-*")
                    + ": " + exception.Message);
            }
        }
        return new DataFileAclReport(hardened, already, failures);
    }

    [SupportedOSPlatform("windows")]
    private static void Tighten(
        FileInfo file,
        ref int hardened,
        ref int already,
        List<string> failures)
    {
        try
        {
            // A missing file is skipped without being counted, since a listed side file may not
            // exist.
            if (!file.Exists)
                return;
            if (IsHardened(file.GetAccessControl(), false))
                already++;
            else
            {
                // Replaces the whole ACL with the two-rule set, removing any other grant.
                file.SetAccessControl(BuildFileSecurity());
                hardened++;
            }
        }
        catch (Exception exception)
        {
            failures.Add(file.FullName + ": " + exception.Message);
        }
    }

    [SupportedOSPlatform("windows")]
    private static void Tighten(
        DirectoryInfo directory,
        bool createIfMissing,
        ref int hardened,
        ref int already,
        List<string> failures)
    {
        try
        {
            if (!directory.Exists)
            {
                // Snapshot directories, passed with createIfMissing false, are left absent rather
                // than created.
                if (!createIfMissing)
                    return;
                directory.Create();
            }
            if (IsHardened(directory.GetAccessControl(), true))
                already++;
            else
            {
                directory.SetAccessControl(BuildDirectorySecurity());
                hardened++;
            }
        }
        catch (Exception exception)
        {
            failures.Add(directory.FullName + ": " + exception.Message);
            // If the directory's own ACL could not be checked or set, its files are not visited.
            return;
        }

        try
        {
            // Every file in the tree gets its own explicit file rules; subdirectories below the
            // top receive no separate ACL write.
            foreach (var child in directory.EnumerateFiles("*", SearchOption.AllDirectories))
                Tighten(child, ref hardened, ref already, failures);
        }
        catch (Exception exception)
        {
            // An enumeration error ends the walk for this directory; files already handled keep
            // their counts.
            failures.Add(directory.FullName + @"\*: " + exception.Message);
        }
    }
}
