/*
 * Turns a cloud release-notes response into a cleaned list with one note per version, and picks
 * the note to show for the running build. TryParseCloudReleaseNotes accepts several JSON shapes
 * and passes the deserialized records to Sanitize. Sanitize trims text, drops empty entries and
 * keeps the first note of each version. ForRunningVersion, PickNote and HasNoteForRunningVersion
 * all sanitize their input again, then filter and order it with CompareVersions, which the
 * comparer class exposes for sorting. CreateFromManifest builds a local fallback note tagged with
 * the manifest source, and FormatReleasedAt and DefaultTitle produce Turkish display text.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalteTor.Edge.Shared;

/// <summary>API release-notes ögesi.</summary>
public sealed record ReleaseNoteItemDto(
  [property: JsonPropertyName("title")] string Title,
  [property: JsonPropertyName("what")] string What,
  [property: JsonPropertyName("where")] string Where,
  [property: JsonPropertyName("benefit")] string Benefit,
  [property: JsonPropertyName("ui_path")] string? UiPath = null,
  [property: JsonPropertyName("video_url")] string? VideoUrl = null);

/// <summary>Tek sürüm bülteni.</summary>
public sealed record ReleaseNoteDto(
  [property: JsonPropertyName("version")] string Version,
  [property: JsonPropertyName("released_at")] string? ReleasedAt,
  [property: JsonPropertyName("title")] string Title,
  [property: JsonPropertyName("items")] IReadOnlyList<ReleaseNoteItemDto> Items,
  [property: JsonPropertyName("source")] string? Source = null);

/// <summary>Bulut yanıtı sonucu.</summary>
public sealed record ReleaseNotesCloudResult(
  bool Ok,
  IReadOnlyList<ReleaseNoteDto> Notes,
  string? Error = null);

/// <summary>SemVer-benzeri sürüm sıralaması ("1.40.0" &lt; "1.40.3").</summary>
public sealed class ReleaseNotesVersionComparer : IComparer<string?>
{
  /// <summary>
  /// A single shared instance is enough because the comparer has no state.
  /// </summary>
  public static ReleaseNotesVersionComparer Instance { get; } = new();

  /// <summary>
  /// Defers to CompareVersions, so sorts that use this comparer follow the same rules, with
  /// unparseable versions ordered oldest.
  /// </summary>
  public int Compare(string? x, string? y) => ReleaseNotesResolver.CompareVersions(x, y);
}

/// <summary>
/// Bulut liste/tekil ayrıştırma, sürüm eşleme ve manifest yedeği.
/// </summary>
public static class ReleaseNotesResolver
{
  /// <summary>
  /// Tags locally built fallback notes. IsManifestFallback compares it case-insensitively, and
  /// Sanitize keeps no other source value.
  /// </summary>
  public const string ManifestSource = "manifest";

  /// <summary>
  /// Case-insensitive matching lets keys such as "Title" bind alongside the lowercase names given
  /// by JsonPropertyName.
  /// </summary>
  private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
  /// <summary>
  /// Supplies Turkish month names when FormatReleasedAt formats a date.
  /// </summary>
  private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

  /// <summary>
  /// Bulut gövdesini ayrıştırır: kök dizi, <c>{ notes: [] }</c>, <c>{ data: [] }</c>
  /// veya tekil nesne. Ayrıştırılamazsa boş.
  /// </summary>
  public static IReadOnlyList<ReleaseNoteDto> ParseCloudReleaseNotes(string json) =>
    TryParseCloudReleaseNotes(json, out var notes) ? notes : Array.Empty<ReleaseNoteDto>();

  /// <summary>
  /// Bulut gövdesini ayrıştırır ve temizler. <c>false</c> yalnız gövde
  /// ayrıştırılamadığında döner; geçerli ama <c>notes: []</c> olan "boşluk" yanıtı
  /// <c>true</c> + boş liste döndürür (istemci yanıta adamakıllı güvenebilsin diye).
  /// </summary>
  public static bool TryParseCloudReleaseNotes(string json, out IReadOnlyList<ReleaseNoteDto> notes)
  {
    // The out value is an empty list on every false path, so callers never see null.
    notes = Array.Empty<ReleaseNoteDto>();
    if (string.IsNullOrWhiteSpace(json))
    {
      return false;
    }

    List<ReleaseNoteDto>? raw;
    try
    {
      // The body is parsed once to inspect its root kind, then deserialized again from the
      // matching raw text.
      using var doc = JsonDocument.Parse(json);
      var root = doc.RootElement;
      if (root.ValueKind == JsonValueKind.Array)
      {
        raw = JsonSerializer.Deserialize<List<ReleaseNoteDto>>(json, JsonOpts);
      }
      else if (root.ValueKind == JsonValueKind.Object)
      {
        // These property lookups are case-sensitive, unlike JsonOpts. An object with a "notes"
        // array wins over "data", and anything else is read as one note.
        if (root.TryGetProperty("notes", out var notesEl) && notesEl.ValueKind == JsonValueKind.Array)
        {
          raw = JsonSerializer.Deserialize<List<ReleaseNoteDto>>(notesEl.GetRawText(), JsonOpts);
        }
        else if (root.TryGetProperty("data", out var dataEl) && dataEl.ValueKind == JsonValueKind.Array)
        {
          raw = JsonSerializer.Deserialize<List<ReleaseNoteDto>>(dataEl.GetRawText(), JsonOpts);
        }
        else
        {
          raw = [JsonSerializer.Deserialize<ReleaseNoteDto>(json, JsonOpts)!];
        }
      }
      else
      {
        // A root that is a string, number, boolean or null counts as unparseable.
        return false;
      }
    }
    catch (JsonException)
    {
      return false;
    }

    if (raw is null)
    {
      return false;
    }
    // Sanitize runs even on success, so callers get trimmed, deduplicated notes.
    notes = Sanitize(raw);
    // Returns false when notes were sent but none survived cleaning. For example, [{"version":""}]
    // gives a raw count of 1 and a clean count of 0, so the result is false, while {"notes":[]}
    // gives true.
    return raw.Count == 0 || notes.Count > 0;
  }

  /// <summary>Sürüm başına tekil (ilk gelen), boş sürüm/başlık alanları temizlenmiş.</summary>
  public static IReadOnlyList<ReleaseNoteDto> Sanitize(IEnumerable<ReleaseNoteDto?>? notes)
  {
    if (notes is null)
    {
      return Array.Empty<ReleaseNoteDto>();
    }

    var list = new List<ReleaseNoteDto>();
    foreach (var n in notes)
    {
      // Notes whose version normalizes to empty are dropped before deduplication.
      if (n is null || UpdateVersionMatch.Normalize(n.Version).Length == 0)
      {
        continue;
      }
      var v = n.Version.Trim();
      // A linear scan keeps the first note of each version and ignores later duplicates.
      if (list.Any(x => UpdateVersionMatch.Same(x.Version, v)))
      {
        continue;
      }
      // Item strings and Items itself are treated as possibly null, because JSON with missing
      // fields can leave them unset. An item survives only if its Title or What has text after
      // trimming.
      var items = (n.Items ?? Array.Empty<ReleaseNoteItemDto?>())
        .Where(i => i is not null)
        .Select(i => new ReleaseNoteItemDto(
          i!.Title?.Trim() ?? "",
          i.What?.Trim() ?? "",
          i.Where?.Trim() ?? "",
          i.Benefit?.Trim() ?? "",
          NullIfBlank(i.UiPath),
          NullIfBlank(i.VideoUrl)))
        .Where(i => i.Title.Length > 0 || i.What.Length > 0)
        .ToList();
      // Source is reduced to the manifest marker or null, so any other incoming source value is
      // not kept.
      list.Add(new ReleaseNoteDto(
        v,
        NullIfBlank(n.ReleasedAt),
        n.Title?.Trim() ?? "",
        items,
        IsManifestFallback(n) ? ManifestSource : null));
    }
    return list;
  }

  /// <summary>Yalnız çalışan sürüme kadar olanlar, yeniden eskiye.</summary>
  public static IReadOnlyList<ReleaseNoteDto> ForRunningVersion(
    IEnumerable<ReleaseNoteDto?>? notes, string? runningVersion)
  {
    // An empty running version turns the filter off, and every note is returned.
    var running = UpdateVersionMatch.Normalize(runningVersion);
    // Notes newer than the running version are dropped. The rest are sorted newest first, so index
    // 0 is the latest note that applies.
    return Sanitize(notes)
      .Where(n => running.Length == 0 || CompareVersions(n.Version, running) <= 0)
      .OrderByDescending(n => n.Version, ReleaseNotesVersionComparer.Instance)
      .ToList();
  }

  /// <summary>Manifest sürüm notundan yerel yedek bülten kartı.</summary>
  public static ReleaseNoteDto CreateFromManifest(string version, string releaseNotes)
  {
    // version and releaseNotes must be non-null. Trim is called on both.
    var v = version.Trim();
    return new ReleaseNoteDto(
      v,
      null,
      DefaultTitle(v),
      new[] { new ReleaseNoteItemDto("", releaseNotes.Trim(), "", "") },
      ManifestSource);
  }

  /// <summary>
  /// Treats a null note as not a fallback.
  /// </summary>
  public static bool IsManifestFallback(ReleaseNoteDto? note) =>
    string.Equals(note?.Source, ManifestSource, StringComparison.OrdinalIgnoreCase);

  /// <summary>Çalışan sürüme göre en uygun bülten: isteğe bağlı sürüm eşleşmesi, sonra çalışan, sonra en yeni.</summary>
  public static ReleaseNoteDto? PickNote(
    IEnumerable<ReleaseNoteDto?>? notes, string? requestedVersion, string? runningVersion)
  {
    var list = ForRunningVersion(notes, runningVersion);
    // The requested version is looked up only among notes at or below the running version. If
    // running is 1.40.3, a request for 1.41.0 finds nothing and falls through.
    var hit = string.IsNullOrWhiteSpace(requestedVersion)
      ? null
      : list.FirstOrDefault(n => UpdateVersionMatch.Same(n.Version, requestedVersion));
    // Falls back in order: requested match, exact running match, then the newest remaining note.
    // Returns null only when the filtered list is empty.
    return hit ?? list.FirstOrDefault(n => UpdateVersionMatch.Same(n.Version, runningVersion)) ?? list.FirstOrDefault();
  }

  /// <summary>Çalışan sürüm için bulutta gerçek (manifest yedeği olmayan) bülten var mı.</summary>
  public static bool HasNoteForRunningVersion(IEnumerable<ReleaseNoteDto?>? notes, string? runningVersion) =>
    UpdateVersionMatch.Normalize(runningVersion).Length > 0
    && Sanitize(notes).Any(n => UpdateVersionMatch.Same(n.Version, runningVersion)
      && n.Items.Count > 0
      && !IsManifestFallback(n));

  /// <summary>yyyy-MM-dd → "d MMMM yyyy" (tr-TR); tanınmayan biçim olduğu gibi döner.</summary>
  public static string? FormatReleasedAt(string? releasedAt, TimeZoneInfo? zone = null)
  {
    // Empty or whitespace input gives null rather than an empty string.
    if (string.IsNullOrWhiteSpace(releasedAt))
    {
      return null;
    }
    var s = releasedAt.Trim();
    // A date-only value is formatted directly with no time-zone shift.
    if (DateOnly.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
    {
      return d.ToString("d MMMM yyyy", Turkish);
    }
    // Longer strings with a dash at index 4 are tried as timestamps, keeping any offset or UTC
    // marker.
    if (s.Length > 10 && s[4] == '-' && DateTimeOffset.TryParse(
      s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var ts))
    {
      // Converts to the given zone, or the machine's local zone, before taking the calendar day. A
      // UTC timestamp near midnight can therefore show the previous or next day.
      var local = TimeZoneInfo.ConvertTime(ts, zone ?? TimeZoneInfo.Local);
      return DateOnly.FromDateTime(local.DateTime).ToString("d MMMM yyyy", Turkish);
    }
    // Unrecognized text is returned trimmed.
    return s;
  }

  /// <summary>
  /// A blank version gives the generic title. Otherwise the trimmed version is placed in the title.
  /// </summary>
  public static string DefaultTitle(string? version) =>
    string.IsNullOrWhiteSpace(version) ? "Kasa yenilikleri" : $"Kasa {version.Trim()} yenilikleri";

  /// <summary>
  /// True when only What can carry text, as in the single item built by CreateFromManifest.
  /// </summary>
  public static bool IsPlainParagraph(ReleaseNoteItemDto item) =>
    string.IsNullOrWhiteSpace(item.Title) && string.IsNullOrWhiteSpace(item.Where) && string.IsNullOrWhiteSpace(item.Benefit);

  /// <summary>SemVer-benzeri sayısal sıralama: önce çekirdek sürüm sayıları, ön sürüm sonda.</summary>
  public static int CompareVersions(string? a, string? b)
  {
    var x = UpdateVersionMatch.Normalize(a);
    var y = UpdateVersionMatch.Normalize(b);
    // Equal normalized strings return 0 before the empty checks, so two empty versions compare
    // equal.
    if (string.Equals(x, y, StringComparison.OrdinalIgnoreCase))
    {
      return 0;
    }

    // Boş (normalize edilemeyen) sürüm her zaman en eskidir: çöp girdi asla zirvede görünmez.
    if (x.Length == 0)
    {
      return -1;
    }
    if (y.Length == 0)
    {
      return 1;
    }

    // Only the first dash separates the numeric core from the pre-release tag.
    var xDash = x.IndexOf('-');
    var yDash = y.IndexOf('-');
    var xCore = (xDash < 0 ? x : x[..xDash]).Split('.');
    var yCore = (yDash < 0 ? y : y[..yDash]).Split('.');
    var count = Math.Max(xCore.Length, yCore.Length);
    for (var i = 0; i < count; i++)
    {
      // Missing or non-numeric parts count as 0, so "1.40" and "1.40.0" have equal cores.
      var xi = i < xCore.Length && int.TryParse(xCore[i], out var xv) ? xv : 0;
      var yi = i < yCore.Length && int.TryParse(yCore[i], out var yv) ? yv : 0;
      if (xi != yi)
      {
        return xi.CompareTo(yi);
      }
    }

    // Once the cores are equal, a pre-release sorts below the release. For example, 1.40.0-beta is
    // less than 1.40.0.
    var xPre = xDash >= 0;
    var yPre = yDash >= 0;
    if (xPre != yPre)
    {
      return xPre ? -1 : 1; // sürüm (ön-sürümü olmayan) > 1.0.0-beta
    }

    // The last tie-break is an ordinal comparison of the whole strings. For example, "1.40" is
    // less than "1.40.0" because it is a shorter prefix.
    return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Trims kept values, so stored paths and URLs carry no surrounding whitespace.
  /// </summary>
  private static string? NullIfBlank(string? value) =>
    string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
