/*
 * Turns local, cloud and base JSON tariff snapshots into Turkish display text for a conflict
 * screen. Compare parses each snapshot once, reads every conflicting field through ValueOf
 * (schedules from the root, other fields from the "tariff" object) and renders it with
 * FormatValue. ComparePlans reads the two "schedules" arrays with ReadSchedules, loads them into
 * TariffWeekPlanEditor instances and counts differing hourly cells per day. The only shared state
 * is the static read-only lookup tables Labels, MoneyFields and MinuteFields. TariffLimits
 * separately holds the name and money caps and their error messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace RalteTor.Edge.Shared
{
    /// <summary>
    /// Tarife conflict ekranının sunum katmanı: üç çözüm seçeneğinin başlık ve
    /// açıklamaları, çakışan alanların yerel/cloud/base değerlerinin Türkçe
    /// gösterimi ve iki snapshot'taki haftalık fiyat planının gün bazında farkı.
    ///
    /// - Para değerleri ve tarife tipi etiketleri <see cref="TariffFormats"/> ile biçimlenir.
    /// - Plan farkı iki snapshot'taki <c>schedules</c> dizisini
    ///   <see cref="TariffWeekPlanEditor"/> matrisi üzerinden saat saat karşılaştırır.
    /// </summary>
    public sealed record TariffPlanDiffLine(int DayOfWeek, string DayName, int Hours)
    {
        /// <summary>
        /// For Hours = 3 this yields "&lt;DayName&gt;: 3 saat farklı"; the day name comes from
        /// TariffWeekPlanEditor.DayName.
        /// </summary>
        public string Text => $"{DayName}: {Hours} saat farklı";
    }

    /// <summary>
    /// When ComparePlans builds this with Comparable = false, Summary explains why the plans could
    /// not be read and Lines is empty.
    /// </summary>
    public sealed record TariffPlanDiff(
        bool Comparable,
        string Summary,
        IReadOnlyList<TariffPlanDiffLine> Lines)
    {
        /// <summary>
        /// ComparePlans computes the same sum for its summary text, so for its results this matches
        /// the hour count shown in Summary.
        /// </summary>
        public int TotalHours => Lines.Sum(static line => line.Hours);
    }

    public static class TariffConflictPresentation
    {
        /// <summary>
        /// Placeholder that FormatValue returns for missing, null or wrongly typed values, and that
        /// RoundingLabel returns for an unrecognised rounding type.
        /// </summary>
        public const string Unknown = "—";
        /// <summary>
        /// Fallback label from LabelOf for a null field or any field absent from Labels.
        /// </summary>
        public const string UnknownFieldLabel = "Diğer alan";

        /// <summary>Radyo üç seçenek: "Bu cihazdaki" — cloud'a gitmemiş lokal değerler.</summary>
        public const string KeepLocalTitle = "Bu cihazdaki değişiklikleri cloud'a gönder";
        public const string KeepLocalHint = "Cloud'daki sürüm bu cihazdaki değerlerle güncellenir. Açık masa fiyatları etkilenmez.";

        public const string AcceptRemoteTitle = "Cloud'daki sürümü bu cihaza uygula";
        public const string AcceptRemoteHint = "Bu cihazdaki kaydedilmemiş tarife değişiklikleri kaldırılır. Açık masa fiyatları etkilenmez.";

        public const string AsCopyTitle = "Bu cihazdaki değişiklikleri ayrı tarife olarak kaydet";
        public const string AsCopyHint = "Cihazdaki hâli '(kopya)' adıyla yeni tarife olur; bu tarifeye cloud'daki sürüm uygulanır. Açık masa fiyatları etkilenmez.";

        /// <summary>remote-complete false durumunda banner mesajı.</summary>
        public const string RemoteIncompleteWarning = "Cloud'daki güncel plan bilgisi henüz alınamadı; senkronizasyon sonrası yeniden deneyin.";

        /// <summary>non-owner için chip üzerindeki yetki açıklaması.</summary>
        public const string NoPermission = "Çözüm için yetkiniz yok.";

        /// <summary>
        /// The lookup is ordinal and case-sensitive, so "Name" is unknown while "name" is known.
        /// </summary>
        public static bool IsKnownField(string? field) =>
            field is not null && Labels.ContainsKey(field);

        /// <summary>
        /// A known field gets its Turkish label; for example "hourlyRate" gives "Baz ücret".
        /// </summary>
        public static string LabelOf(string? field) =>
            field is not null && Labels.TryGetValue(field, out var label) ? label : UnknownFieldLabel;

        /// <summary>
        /// detectedSource farklı olay türlerinin cloud'un tespit ettiği kaynağı
        /// — pull conflict (remote alanlara yazılmış), push409/diğerleri (batch
        /// değişiklik). UI'de kullanıcıya "neden bu ekranı gördüm" izahı.
        /// </summary>
        public static string DetectedSourceText(string? detectedSource) => detectedSource switch
        {
            "pull" => "Cloud'dan gelen güncellemeyle fark oluştu.",
            "push409" => "Cihazdan gönderim sırasında fark oluştu.",
            _ => "Cihaz ile cloud arasında fark oluştu."
        };

        /// <summary>local saat dilimine çevrilmiş okunaklı TR tarih-saat.</summary>
        public static string DetectedAtText(DateTimeOffset detectedAt) =>
            detectedAt.ToLocalTime().ToString("d MMMM yyyy HH:mm", TariffFormats.Tr);

        /// <summary>
        /// Returns null when the cloud data is complete, so a caller can hide the banner by
        /// checking for null.
        /// </summary>
        public static string? RemoteCompleteWarning(bool remoteComplete) =>
            remoteComplete ? null : RemoteIncompleteWarning;

        /// <summary>
        /// Conflict olan alanlar için yerel/cloud/base değerlerini insan okunabilir
        /// biçimde döndürür. Eksik değerler için "—" placeholder'ı yazılır,
        /// UI'da satır sırası alan listesiyle uyumlu kalır. <paramref name="conflictingFields"/>
        /// null gelirse boş küme varsayılır.
        /// </summary>
        public static IReadOnlyList<TariffConflictFieldRow> Compare(
            string? localSnapshotJson,
            string? remoteSnapshotJson,
            string? baseSnapshotJson,
            IEnumerable<string>? conflictingFields)
        {
            // A null input becomes an empty list. Blank entries are dropped and duplicates removed
            // by ordinal comparison, keeping first-occurrence order; for example ["name", "",
            // "name", "type"] becomes ["name", "type"].
            var fields = conflictingFields?
                .Where(static f => !string.IsNullOrWhiteSpace(f))
                .Distinct(StringComparer.Ordinal)
                .ToList()
                ?? new List<string>();

            // Returning early skips parsing the three snapshots when there is nothing to show.
            if (fields.Count == 0)
            {
                return Array.Empty<TariffConflictFieldRow>();
            }

            // A missing, malformed or non-object snapshot yields a null document, and every value
            // read from it renders as "—".
            using var local = TryParse(localSnapshotJson);
            using var remote = TryParse(remoteSnapshotJson);
            using var baseline = TryParse(baseSnapshotJson);

            // ToList evaluates the rows here, while the three documents are still alive. A lazy
            // sequence would read JsonElements after the using declarations had disposed their
            // documents.
            return fields
                .Select(field => new TariffConflictFieldRow(
                    field,
                    LabelOf(field),
                    IsKnownField(field),
                    FormatValue(field, ValueOf(local, field)),
                    FormatValue(field, ValueOf(remote, field)),
                    FormatValue(field, ValueOf(baseline, field))))
                .ToList();
        }

        /// <summary>
        /// Alan değerini Türkçe sunuma çevirir. Bilinmeyen alan ham JSON gösterir,
        /// eksik değer "—". Tip biliyor: para alanları TL, dakika alanları "dk",
        /// enum değerleri için <see cref="TariffFormats.TypeLabel"/> /
        /// <see cref="TariffFormats.Money"/> ve yuvarlama enum haritası muadilleri.
        /// Aktiflik için "Aktif/Pasif", diğer bool'lar için "Evet/Hayır".
        /// </summary>
        public static string FormatValue(string? field, JsonElement? value)
        {
            // Covers both an absent element (null JsonElement?) and an explicit JSON null.
            if (value is not JsonElement e || e.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            {
                return Unknown;
            }

            // Shows the slot count plus how many slots have a positive minCharge. For example, 5
            // slots with two minCharge values of 50 give "5 dilim · 2 taban", and with none they
            // give "5 dilim". Non-object elements count toward the total but never toward "taban".
            if (field == "schedules")
            {
                if (e.ValueKind != JsonValueKind.Array)
                {
                    return Unknown;
                }

                var total = e.GetArrayLength();
                if (total == 0)
                {
                    return "dilim yok";
                }

                var baseSlots = e.EnumerateArray().Count(static slot =>
                    slot.ValueKind == JsonValueKind.Object && ReadDecimal(slot, "minCharge") is > 0m);
                return baseSlots == 0 ? $"{total} dilim" : $"{total} dilim · {baseSlots} taban";
            }

            // An empty array is shown as "tüm kategoriler", so an empty category list reads as
            // applying to every category.
            if (field == "categoryIds")
            {
                if (e.ValueKind != JsonValueKind.Array)
                {
                    return Unknown;
                }

                var count = e.GetArrayLength();
                return count == 0 ? "tüm kategoriler" : $"{count} kategori";
            }

            // Only JSON booleans are accepted; a string such as "true" renders as "—".
            if (field == "isActive")
            {
                return e.ValueKind switch
                {
                    JsonValueKind.True => "Aktif",
                    JsonValueKind.False => "Pasif",
                    _ => Unknown,
                };
            }

            if (field == "type")
            {
                return e.ValueKind == JsonValueKind.String
                    ? TariffFormats.TypeLabel(e.GetString())
                    : Unknown;
            }

            if (field == "roundingType")
            {
                return e.ValueKind == JsonValueKind.String
                    ? RoundingLabel(e.GetString())
                    : Unknown;
            }

            // roundingStep is not in MoneyFields but is still formatted as money, so it must be
            // handled before the generic lists.
            if (field == "roundingStep")
            {
                return e.ValueKind == JsonValueKind.Number && e.TryGetDecimal(out var step)
                    ? TariffFormats.Money(step)
                    : Unknown;
            }

            // A null field falls through these checks to the generic fallback at the end.
            if (MoneyFields.Contains(field, StringComparer.Ordinal))
            {
                return e.ValueKind == JsonValueKind.Number && e.TryGetDecimal(out var money)
                    ? TariffFormats.Money(money)
                    : Unknown;
            }

            // TryGetInt32 fails for fractional or out-of-range numbers; for example 1.5 renders as
            // "—" rather than being rounded.
            if (MinuteFields.Contains(field, StringComparer.Ordinal))
            {
                return e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var minutes)
                    ? $"{minutes} dk"
                    : Unknown;
            }

            // Bilinmeyen / serbest alan: JSON ham metin okunaklıysa string olarak,
            // bool ise onayla, değilse ham JSON string'i.
            return e.ValueKind switch
            {
                JsonValueKind.String => e.GetString() is { Length: > 0 } s ? s : Unknown,
                JsonValueKind.True => "Evet",
                JsonValueKind.False => "Hayır",
                _ => e.GetRawText(),
            };
        }

        /// <summary>
        /// Matches the four lowercase rounding names exactly; anything else, including null, gives
        /// "—".
        /// </summary>
        private static string RoundingLabel(string? roundingType) => roundingType switch
        {
            "down" => "Aşağı",
            "nearest" => "En yakın",
            "none" => "Yok",
            "up" => "Yukarı",
            _ => Unknown,
        };

        /// <summary>
        /// İki snapshot'taki haftalık fiyat planının gün gün farkını okunaklı
        /// Türkçe metne çevirir. Plan bilgisi eksik veya okunamazsa
        /// karşılaştırılamaz (Comparable = false) sonuç ve açıklaması döner.
        /// </summary>
        public static TariffPlanDiff ComparePlans(string? localSnapshotJson, string? remoteSnapshotJson)
        {
            // The cloud side is read first, so when both sides are unreadable the summary reports
            // the cloud problem.
            var remote = ReadSchedules(remoteSnapshotJson);
            if (remote is null)
            {
                return new TariffPlanDiff(false, "Cloud plan bilgisi alınamadı.", Array.Empty<TariffPlanDiffLine>());
            }

            var local = ReadSchedules(localSnapshotJson);
            if (local is null)
            {
                return new TariffPlanDiff(false, "Cihazdaki plan bilgisi okunamadı.", Array.Empty<TariffPlanDiffLine>());
            }

            // The comparison runs on the hourly cells each editor reports through CellAt, not on
            // the raw slot lists.
            var localPlan = new TariffWeekPlanEditor();
            localPlan.Load(local);
            var remotePlan = new TariffWeekPlanEditor();
            remotePlan.Load(remote);

            var lines = new List<TariffPlanDiffLine>();
            var openingDiffCount = 0;
            // Days are visited in DisplayOrder, so Lines follows that order. Only days with at
            // least one differing hour get a line.
            foreach (var day in TariffWeekPlanEditor.DisplayOrder)
            {
                var diff = 0;
                for (var h = 0; h < 24; h++)
                {
                    var l = localPlan.CellAt(day, h);
                    var r = remotePlan.CellAt(day, h);
                    if (l != r)
                    {
                        diff++;
                        // İki tarafta da hücre var, fiyat ve açılış ücreti aynı —
                        // fark yalnız taban ücretten geliyor.
                        if (l is { } lc && r is { } rc && lc.Price == rc.Price && lc.OpeningFee == rc.OpeningFee)
                        {
                            // Counts hours whose cells both exist and agree on Price and
                            // OpeningFee but still differ, which the summary calls a base-fee-only
                            // difference.
                            openingDiffCount++;
                        }
                    }
                }

                if (diff > 0)
                {
                    lines.Add(new TariffPlanDiffLine(day, TariffWeekPlanEditor.DayName(day), diff));
                }
            }

            // With total 6, an openingDiffCount of 6 selects the "yalnız taban ücret" text, a
            // count of 2 selects the parenthetical form, and a count of 0 selects the plain count.
            var total = lines.Sum(static l => l.Hours);
            string summary;
            if (total == 0)
            {
                summary = "Haftalık fiyat planı iki tarafta da aynı.";
            }
            else if (openingDiffCount == total)
            {
                summary = $"Haftalık fiyat planında toplam {total} saat farklı — yalnız taban ücret.";
            }
            else if (openingDiffCount > 0)
            {
                summary = $"Haftalık fiyat planında toplam {total} saat farklı ({openingDiffCount} saatte yalnız taban ücret).";
            }
            else
            {
                summary = $"Haftalık fiyat planında toplam {total} saat farklı.";
            }

            return new TariffPlanDiff(true, summary, lines);
        }

        /// <summary>
        /// schedules dizisini local <see cref="TariffManageScheduleView"/> haline çeker.
        /// JSON array değilse veya JSON okunamazsa null. Nesne olmayan elemanlar
        /// atlanır; dayOfWeek okunamazsa null olarak aktarılır.
        /// </summary>
        public static IReadOnlyList<TariffManageScheduleView>? ReadSchedules(string? snapshotJson)
        {
            // Empty or whitespace input is treated as "no plan", which ComparePlans turns into a
            // non-comparable result.
            if (string.IsNullOrWhiteSpace(snapshotJson))
            {
                return null;
            }

            try
            {
                using var doc = JsonDocument.Parse(snapshotJson);
                // The root must be an object holding a "schedules" array; any other shape returns
                // null rather than an empty list.
                if (doc.RootElement.ValueKind != JsonValueKind.Object
                    || !doc.RootElement.TryGetProperty("schedules", out var arr)
                    || arr.ValueKind != JsonValueKind.Array)
                {
                    return null;
                }

                var list = new List<TariffManageScheduleView>();
                // Counter used as the id for slots without a numeric "id". It advances only for
                // object elements, so the third object element lacking an id gets 3.
                long fakeId = 1;
                foreach (var el in arr.EnumerateArray())
                {
                    if (el.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    var id = ReadLong(el, "id") ?? fakeId;
                    // dayOfWeek stays null when it is missing or not an integer.
                    var day = ReadInt(el, "dayOfWeek");
                    // A missing startTime or endTime defaults to the whole day, 00:00:00 to
                    // 23:59:59.
                    var start = ReadString(el, "startTime") ?? "00:00:00";
                    var end = ReadString(el, "endTime") ?? "23:59:59";
                    var price = ReadDecimal(el, "price") ?? 0m;
                    var openingFee = ReadDecimal(el, "openingFee") ?? 0m;
                    // A slot is active unless isActive is literally false; a missing or
                    // non-boolean value counts as active.
                    var isActive = !(el.TryGetProperty("isActive", out var ia) && ia.ValueKind == JsonValueKind.False);
                    // Unlike price and openingFee, which default to 0, minCharge stays null when
                    // absent.
                    var min = ReadDecimal(el, "minCharge");

                    list.Add(new TariffManageScheduleView(id, day, start, end, price, openingFee, isActive, min));
                    fakeId++;
                }

                return list;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>Snapshot'taki tariff.name; plan/tariff yoksa null.</summary>
        public static string? ReadName(string? snapshotJson)
        {
            // Reads "name" inside the "tariff" object through ValueOf. A non-string name, a
            // missing tariff object or an unparsable snapshot all give null.
            using var doc = TryParse(snapshotJson);
            return doc is null || ValueOf(doc, "name") is not { ValueKind: JsonValueKind.String } name ? null : name.GetString();
        }

        /// <summary>
        /// Returns a document only when the root is a JSON object. Blank input, malformed JSON and
        /// any other root kind give null.
        /// </summary>
        private static JsonDocument? TryParse(string? json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                var doc = JsonDocument.Parse(json);
                return doc.RootElement.ValueKind == JsonValueKind.Object ? doc : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Snapshot'tan alan değerini JSON olarak döndürür. schedules kök nesneden,
        /// diğer alanlar (ör. name, hourlyRate) "tariff" nesnesinden okunur.
        /// </summary>
        private static JsonElement? ValueOf(JsonDocument? doc, string? field)
        {
            // A null document, meaning the snapshot was missing or unparsable, gives null and
            // renders as "—".
            if (doc is null)
            {
                return null;
            }

            if (field == "schedules")
            {
                return doc.RootElement.TryGetProperty("schedules", out var scheduleProp) ? scheduleProp : null;
            }

            // Every field other than schedules is looked up only inside the root "tariff" object;
            // if that object is missing or not an object, the result is null.
            return doc.RootElement.TryGetProperty("tariff", out var tariff)
                && tariff.ValueKind == JsonValueKind.Object
                && tariff.TryGetProperty(field!, out var value)
                    ? value
                    : null;
        }

        /// <summary>
        /// Each of these readers returns null when the property is absent, of the wrong JSON kind,
        /// or outside the target type's range.
        /// </summary>
        private static long? ReadLong(JsonElement parent, string name)
            => parent.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out var v) ? v : null;

        /// <summary>
        /// A fractional number such as 3.5, or one above int.MaxValue, yields null here.
        /// </summary>
        private static int? ReadInt(JsonElement parent, string name)
            => parent.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var v) ? v : null;

        private static decimal? ReadDecimal(JsonElement parent, string name)
            => parent.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetDecimal(out var v) ? v : null;

        private static string? ReadString(JsonElement parent, string name)
            => parent.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

        /// <summary>
        /// Keys are compared ordinally. These keys also define which fields IsKnownField treats as
        /// known.
        /// </summary>
        private static readonly Dictionary<string, string> Labels = new(StringComparer.Ordinal)
        {
            ["name"] = "Tarife adı",
            ["type"] = "Tarife tipi",
            ["hourlyRate"] = "Baz ücret",
            ["openingFee"] = "Açılış ücreti",
            ["minimumMinutes"] = "Asgari süre",
            ["incrementMinutes"] = "Artım süresi",
            ["incrementPrice"] = "Artım ücreti",
            ["minCharge"] = "Minimum ücret",
            ["roundingStep"] = "Yuvarlama adımı",
            ["roundingType"] = "Yuvarlama tipi",
            ["isActive"] = "Aktiflik",
            ["durationMinutes"] = "Paket süresi",
            ["categoryIds"] = "Kategoriler",
            ["schedules"] = "Haftalık fiyat planı",
        };

        /// <summary>
        /// These fields are rendered as money by FormatValue, after the roundingStep check.
        /// </summary>
        private static readonly string[] MoneyFields =
        {
            "hourlyRate",
            "openingFee",
            "incrementPrice",
            "minCharge",
        };

        /// <summary>
        /// These fields must be whole-number minutes and are rendered with the "dk" suffix.
        /// </summary>
        private static readonly string[] MinuteFields =
        {
            "minimumMinutes",
            "incrementMinutes",
            "durationMinutes",
        };
    }

    /// <summary>
    /// Tarife adı ve para değerleri için üst limitler ve hata metinleri.
    /// </summary>
    public static class TariffLimits
    {
        /// <summary>
        /// Upper bound on the length of a tariff name, used in NameTooLong.
        /// </summary>
        public const int MaxNameLength = 255;
        public static readonly decimal MaxMoney = 99999999.99m;

        public static string NameTooLong => $"Tarife adı en fazla {MaxNameLength} karakter olabilir.";

        /// <summary>
        /// The amount in this message is written out in Turkish number format rather than taken
        /// from MaxMoney, so changing MaxMoney means updating this text as well.
        /// </summary>
        public static string MoneyTooLarge(string label) => $"{label} en fazla 99.999.999,99 ₺ olabilir.";
    }
}
