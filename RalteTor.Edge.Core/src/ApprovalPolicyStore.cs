using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>İşletme onay politikasının yerel kalıcılığı (edge_meta "policy.approval", JSON).
/// Kayıt yoksa ya da okunamıyorsa her zaman PIN istenir.</summary>
public static class ApprovalPolicyStore
{
    public const string MetaKey = "policy.approval";

    /// <summary>
    /// A missing row, empty value, JSON null or malformed JSON all yield AlwaysAsk rather than an
    /// exception.
    /// </summary>
    public static async Task<ApprovalPolicyDto> ReadAsync(EdgeDbContext db, CancellationToken ct)
    {
        var raw = (await db.Meta.FindAsync(new object[] { MetaKey }, ct))?.Value;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return ApprovalPolicyDto.AlwaysAsk;
        }

        try
        {
            return JsonSerializer.Deserialize<ApprovalPolicyDto>(raw) ?? ApprovalPolicyDto.AlwaysAsk;
        }
        catch (JsonException)
        {
            return ApprovalPolicyDto.AlwaysAsk;
        }
    }

    public static string Serialize(ApprovalPolicyDto policy) => JsonSerializer.Serialize(policy);

    /// <summary>Politika bu eylemi PIN'den muaf tutuyor mu (yalnızca aktör izne sahipken ve
    /// PIN verilmemişken).</summary>
    public static async Task<bool> WaivesAsync(
        EdgeDbContext db,
        ApprovalAction action,
        bool actorHoldsPermission,
        string? managerPin,
        CancellationToken ct)
    {
        // An actor without the permission, or one who supplied a PIN, is never waived; the PIN
        // path is used instead.
        if (!actorHoldsPermission || !string.IsNullOrWhiteSpace(managerPin))
        {
            return false;
        }

        var policy = await ReadAsync(db, ct);
        // With a missing or unreadable policy this evaluates AlwaysAsk, so the PIN is still
        // required.
        return ApprovalPinRule.Waived(policy, action, actorHoldsPermission);
    }
}
