using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace RalteTor.Edge.Core;

// Destek ekleri için sunucu tarafı blob deposu: atomik yazım (`.part` +
// File.Move), dışarıdan gelen ham yola asla güvenilmez (ad biçimle denetlenir),
// yalnız sahibi olduğu köke ve kendi biçimindeki dosyalara dokunur.
public sealed partial class SupportAttachmentStore
{
    // Sahiplik işareti: adı `.` ile başladığı için dosya adı desenine asla uymaz.
    public const string MarkerFileName = ".raltetor-support-attachments";

    private const string PartialSuffix = ".part";

    private string root;

    public SupportAttachmentStore(string root) => this.root = root;

    public string Root => this.root;

    // Depoya ait adlar: yalnız `<32 hex>.png`/`.jpg` ve bunların yarım
    // yazımı `.part` (WriteAsync'in `finalPath + PartialSuffix` çıktısı).
    [GeneratedRegex("^[0-9a-f]{32}\\.(png|jpg)(\\.part)?$", RegexOptions.CultureInvariant)]
    private static partial Regex OwnFileName();

    [GeneratedRegex("^[0-9a-f]{32}$", RegexOptions.CultureInvariant)]
    private static partial Regex AttachmentUuid();

    public async Task<string> WriteAsync(string attachmentUuid, string extension,
        byte[] bytes, CancellationToken ct)
    {
        // attachmentUuid yalnız 32 hex + izinli uzantı olduğundan kurulan ad
        // depo biçimine uyar.
        if (!AttachmentUuid().IsMatch(attachmentUuid)
            || extension is not ("png" or "jpg"))
        {
            throw new InvalidOperationException("Ek dosya adı geçersiz.");
        }
        this.EnsureRoot();
        var fileName = attachmentUuid + "." + extension;
        var finalPath = this.PathOf(fileName);
        var partialPath = finalPath + PartialSuffix;
        // Writing to `.part` first means a reader never sees a half-written final name; a crash
        // leaves only a `.part` for Sweep.
        await File.WriteAllBytesAsync(partialPath, bytes, ct);
        // Yazım bitmeden son ada dokunulmaz; yarım kalan `.part` süpürmede silinir.
        File.Move(partialPath, finalPath, overwrite: true);
        return fileName;
    }

    public async Task<byte[]?> ReadAsync(string fileName, CancellationToken ct)
    {
        var path = this.PathOf(fileName);
        return File.Exists(path) ? await File.ReadAllBytesAsync(path, ct) : null;
    }

    public bool Exists(string fileName) => File.Exists(this.PathOf(fileName));

    public void Delete(string fileName)
    {
        var path = this.PathOf(fileName);
        if (File.Exists(path)) File.Delete(path);
    }

    // Yalnız sahiplik işaretini taşıyan kökte, kendi biçimine uyan, keep'te
    // olmayan ve grace süresinden eski dosyalar silinir. Dönüş: silinen sayı.
    public int Sweep(IReadOnlySet<string> keep, TimeSpan grace, DateTimeOffset now)
    {
        // A root without the marker, or a drive root, is never swept; zero is returned without
        // enumerating.
        if (!this.IsOwnRoot())
        {
            return 0;
        }
        var removed = 0;
        foreach (var file in Directory.EnumerateFiles(this.root, "*",
                     SearchOption.TopDirectoryOnly))
        {
            var name = Path.GetFileName(file);
            // Names outside the store pattern, including the marker file, are never deleted even
            // inside an owned root.
            if (!OwnFileName().IsMatch(name) || keep.Contains(name)) continue;
            // Files younger than grace are skipped, so a `.part` still being written or a file
            // whose reference is not yet in keep survives this pass.
            if (now - new DateTimeOffset(File.GetLastWriteTimeUtc(file)) < grace) continue;
            try
            {
                File.Delete(file);
                removed++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Kilitli dosya bir sonraki süpürmede kalkar.
            }
        }
        return removed;
    }

    // Kök, sürücü kökü olmamalı ve sahiplik işaretini taşımalı.
    public bool IsOwnRoot()
    {
        if (!Directory.Exists(this.root)) return false;
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(this.root));
        var driveRoot = Path.GetPathRoot(full);
        // A drive root such as "C:\" is refused even if a marker sits there, so a sweep can never
        // run across a whole volume.
        return !string.Equals(Path.TrimEndingDirectorySeparator(driveRoot ?? string.Empty),
                   full, StringComparison.OrdinalIgnoreCase)
               && File.Exists(Path.Combine(this.root, MarkerFileName));
    }

    /// <summary>
    /// Returns 64 uppercase hex characters.
    /// </summary>
    public static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    private void EnsureRoot()
    {
        if (!Directory.Exists(this.root)) Directory.CreateDirectory(this.root);
        // İşaret yalnız boş köke yazılır; içeriği olan yabancı dizin sahiplenilmez.
        var mark = Path.Combine(this.root, MarkerFileName);
        // The marker is only created in an empty directory; an existing folder with other content
        // stays unowned and Sweep leaves it alone.
        if (!File.Exists(mark) && !Directory.EnumerateFileSystemEntries(this.root).Any())
        {
            File.WriteAllText(mark, string.Empty);
        }
    }

    // Dışarıdan gelen ad yalnız depo biçimine uyarsa yola çevrilir.
    private string PathOf(string fileName)
    {
        // Every public read, exists and delete goes through this check, so a name with separators
        // or ".." throws instead of leaving the root.
        if (!OwnFileName().IsMatch(fileName))
        {
            throw new InvalidOperationException("Ek dosya adı geçersiz.");
        }
        return Path.Combine(this.root, fileName);
    }
}
