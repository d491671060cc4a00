using System.Text.Json;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>
/// Onay istemlerinin açık olup olmadığını tutan paylaşılan değer: status
/// yanıtından güncellenir, kural sorguları hep bu tek değerle yapılır.
/// </summary>
public static class ApprovalPromptsContext
{
    /// <summary>
    /// Starts as true, so prompts are enabled until a status response says otherwise.
    /// </summary>
    public static bool Enabled { get; private set; } = true;

    /// <summary>
    /// Every rule query below reads this one value, so a single status update changes all sites
    /// together.
    /// </summary>
    public static void ApplyStatus(JsonElement status) => Enabled = ApprovalPromptRule.FromStatus(status);

    public static bool Asks(ApprovalPromptSite site, bool holdsPermission)
        => ApprovalPromptRule.ShouldPrompt(Enabled, site, holdsPermission);

    public static bool ShowsLacksPermissionNote(ApprovalPromptSite site, bool holdsPermission)
        => ApprovalPromptRule.ShowsLacksPermissionNote(Enabled, site, holdsPermission);

    public static bool TriesWithoutApproval(ApprovalPromptSite site)
        => ApprovalPromptRule.TriesWithoutApproval(Enabled, site);
}
