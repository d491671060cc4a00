namespace RalteTor.Edge.Shared
{
    /// <summary>
    /// Üst bardaki senkron göstergesinin çip metni, durum metni,
    /// ciddiyet düzeyi ve tıklanınca senkron ayarlarını açıp açmadığı.
    /// </summary>
    public readonly record struct SyncIndicator(
        string ChipText,
        string StatusText,
        SyncIndicatorLevel Level,
        bool OpensSyncSettings);

    /// <summary>
    /// Göstergenin metin alanlarını ve noktanın firça anahtarını saf,
    /// UI bağımlılıksız hesaplar.
    /// </summary>
    public static class SyncIndicatorText
    {
        /// <param name="online">Kasa'nın çevrimiçi olup olmadığı.</param>
        /// <param name="pending">Bekleyen kuyruk olayı adedi.</param>
        /// <param name="skipped">Ölü mektup adedi.</param>
        public static SyncIndicator Compose(bool online, int pending, int skipped)
        {
            // Dead events outrank every other state, so a non-zero skipped count always yields
            // DeadEvents and opens sync settings whatever online or pending are.
            if (skipped > 0)
            {
                // Ölü mektup önceliklidir; çevrimdışı/bekliyor
                // ifadesi (varsa) aynen eklenir.
                string baseDead = $"{skipped} olay işlenemedi";
                string baseDeadTip = $"{skipped} olay buluta ulaşamadı";
                // Offline is appended before pending, so online=false, pending=3, skipped=2 gives
                // "2 olay işlenemedi · Çevrimdışı · 3 bekliyor".
                if (!online)
                {
                    baseDead += " · Çevrimdışı";
                    baseDeadTip += " · Çevrimdışı";
                }

                if (pending > 0)
                {
                    baseDead += $" · {pending} bekliyor";
                    baseDeadTip += $" · {pending} bekliyor";
                }

                return new SyncIndicator(
                    baseDead,
                    baseDeadTip,
                    SyncIndicatorLevel.DeadEvents,
                    OpensSyncSettings: true);
            }

            if (online)
            {
                // Any non-zero pending, including a negative count, falls to the Pending branch.
                return pending switch
                {
                    0 => new SyncIndicator(
                        "Senkron güncel",
                        "Tüm işlemler buluta gönderildi",
                        SyncIndicatorLevel.Current,
                        OpensSyncSettings: false),
                    _ => new SyncIndicator(
                        $"{pending} bekliyor · gönderiliyor",
                        $"{pending} işlem gönderim sırasında",
                        SyncIndicatorLevel.Pending,
                        OpensSyncSettings: false),
                };
            }

            // Offline uses the same level whether or not work is queued; only the text and the dot
            // brush tell them apart.
            return pending switch
            {
                0 => new SyncIndicator(
                    "Çevrimdışı · kuyruk boş",
                    "Bulut erişilemiyor — gönderilecek işlem yok",
                    SyncIndicatorLevel.Offline,
                    OpensSyncSettings: false),
                _ => new SyncIndicator(
                    $"Çevrimdışı · {pending} bekliyor",
                    $"Bulut erişilemiyor — {pending} işlem kuyrukta",
                    SyncIndicatorLevel.Offline,
                    OpensSyncSettings: false),
            };
        }

        /// <summary>
        /// Noktanın firça anahtarı: çevrimiçi ve güncel ise StBusy,
        /// çevrimiçi diğer düzeylerde StWarn; çevrimdışı iken bekleyen
        /// varsa StWarn, kuyruk boşsa StReserve.
        /// </summary>
        public static string DotBrushKey(
            bool online,
            int pending,
            SyncIndicatorLevel level)
        {
            // Online colour depends only on the level, so DeadEvents and Pending both map to
            // StWarn.
            if (online)
            {
                return level == SyncIndicatorLevel.Current ? "StBusy" : "StWarn";
            }

            // Çevrimdışı: bekliyor>0 StWarn, kuyruk boş StReserve.
            return pending == 0 ? "StReserve" : "StWarn";
        }
    }
}
