namespace RalteTor.Edge.Shared;

/// <summary>
/// Pure, presentation-free setup-completion guidance. After the first admin's OWN PIN is set (or on
/// the standard login once the forced setup is lifted) and the operator enters an incomplete setup (no stored table OR no
/// PIN-bearing staff), the POS renders a friendly blocking banner pointing at
/// the existing cafe-settings route. No modal, no click-trap, no scheduled
/// re-nag: one calm orienting step. Extracted from StartupOrchestration's
/// private BuildSetupGuidance duplicate so both POS hosts and CafeSettings
/// '/cafe/settings' render one shared view model and the guidance logic is
/// test-addressable in one place.
/// </summary>
public static class SetupGuidance
{
    /// <summary>Sabit başlık (toast'la aynı metin, deterministik).</summary>
    public static string Title => "Kurulumu tamamlayalım";

    /// <summary>
    /// "Setup is incomplete" predicate - the edge twin of the API-side
    /// StartupStatusAggregator.IsIncomplete (one source of truth for "is the
    /// cafe bare"): no stored table OR no PIN-bearing staff. The forcer also
    /// raises the operator's OWN must_set_pin when they have no PIN, so a
    /// verified OPERATOR reaching this point implies staffWithPin is non-zero; the
    /// staff clause is still required for the OWNER / WAITER branches.
    /// </summary>
    public static bool NeedsSetup(int tables, int staffWithPin) =>
        tables == 0 || staffWithPin == 0;

    /// <summary>
    /// Turkish body for the CURRENT step - empty string means "no guidance".
    /// Either/both axes may be empty, so the body re-derives every render from
    /// the live counts (completing a step on '/cafe/settings' clears its part;
    /// staying on the page just shows what is left). The PIN phrase names the
    /// cafe's own configured length ("4" or "4–6", NOT the literal "4-6":
    /// the dash goes through <see cref="StaffPinLengths.DigitsText"/> so the
    /// banner matches the calculator captions on every surface).
    /// </summary>
    public static string Body(int tables, int staffWithPin, StaffPinLength pinLength)
    {
        // Both axes empty is checked first so the combined message wins; the single-axis branches
        // below assume only one is missing.
        if (tables == 0 && staffWithPin == 0)
        {
            return "Masalarını ve kasa PIN'ini henüz belirlemedin. Kurulum sihirbazı 2 dakikada salonunu hazırlar.";
        }

        // Missing PIN outranks missing tables: without a PIN-bearing staff member nobody can enter
        // the till at all.
        if (staffWithPin == 0)
        {
            // DigitsText yields "4" or "4–6" with an en dash, so the banner agrees with the
            // calculator captions for the same policy.
            return "Kasaya girebilmek için " + StaffPinLengths.DigitsText(pinLength) + " haneli kasa PIN'ini belirlemen gerekiyor.";
        }

        if (tables == 0)
        {
            return "Salonunda henüz masa yok. Kurulum sihirbazıyla masalarını ekle.";
        }

        // Empty string is the "no guidance" signal; callers treat it as nothing to render rather
        // than a blank banner.
        return string.Empty;
    }
}
