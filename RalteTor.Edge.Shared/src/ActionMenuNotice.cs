namespace RalteTor.Edge.Shared;

/// <summary>
/// One-time notice for operators upgrading the Edge build, explaining that the action menu's
/// default position is now the top and that the old layout is one click away.
///
/// An operator who already chose a position keeps it, because the choice is stored only if they
/// clicked. The notice shows only while it is pending and the effective position is Top.
/// </summary>
public static class ActionMenuNotice
{
    public const string Pending = "pending";
    public const string Done = "done";

    /// <summary>The copy is one constant, so every place that shows the notice says the same thing.</summary>
    public const string Text =
        "Ekran düzeni değişti: işlem menüsü artık üstte. Eski düzene Görünüm → İşlem menüsü → Solda ile dönebilirsiniz.";

    /// <summary>
    /// What the marker must be, given what was on disk at startup.
    ///
    /// An operator who ALREADY has a chosen position keeps it — so they get no prompt for a change
    /// they made themselves. A brand-new install gets none either, because it never saw the old
    /// behaviour.
    /// </summary>
    public static string Resolve(bool preferencesFileExisted, string savedPosition, string savedState)
    {
        // A stored marker always wins, so a shown-and-dismissed notice never comes back and a
        // pending one survives restarts until dismissed.
        if (savedState == Pending || savedState == Done) return savedState;
        // An existing file with a saved position means the operator chose one; no file means a
        // fresh install. Either way the notice is never due.
        if (!preferencesFileExisted || !string.IsNullOrWhiteSpace(savedPosition)) return Done;
        // Only an upgraded install that never picked a position reaches here.
        return Pending;
    }

    /// <summary>
    /// Shows only while pending AND genuinely in Top mode, so the notice never describes a change
    /// that isn't on screen.
    /// </summary>
    public static bool ShouldShow(string state, ActionMenuPosition effective) =>
        state == Pending && effective == ActionMenuPosition.Top;
}
