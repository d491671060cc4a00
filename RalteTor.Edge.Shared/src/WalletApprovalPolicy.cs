using System;

namespace RalteTor.Edge.Shared;

/// <summary>Cüzdan eylemi için çözümlenmiş tüm sonuç.</summary>
/// <param name="Proceed">Eylem sürmelidir.</param>
/// <param name="ManagerPin">Eylem bir yönetici PIN'iyle onaylandıysa o PIN.</param>
/// <param name="Refusal">Eylem reddedilmişse gösterilecek tümce.</param>
public sealed record WalletApprovalOutcome(bool Proceed, string? ManagerPin = null, string? Refusal = null);

/// <summary>
/// Hangi cüzdan eyleminin hangi izni gerektirdiği ve izin yoksa ne olacağı.
/// </summary>
public static class WalletApprovalPolicy
{
    /// <summary>Para yükleme, bakiye düzeltme ve puan düzeltmenin üçü de bu iznin arkasına oturur.</summary>
    public const string WalletPermission = "wallet.adjust";

    /// <summary>Eyleme izin verilmediğinde gösterilen tümce.</summary>
    public const string NotPermittedMessage = "Bu işlem için yetkiniz yok.";

    /// <summary>
    /// Verilen eylemi karşılayan izin kodu. Üç eylemin de bugün tek gereksinimi var.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="action"/> bu enumda değil.</exception>
    public static string RequiredPermission(WalletAction action) => action switch
    {
        WalletAction.TopUp or WalletAction.BalanceAdjust or WalletAction.PointsAdjust => WalletPermission,
        _ => throw new ArgumentOutOfRangeException(nameof(action), action, null),
    };

    /// <summary>
    /// Yönetici PIN'inin karşılayabildiği eylemler — para yükleme ve puan düzeltme evet,
    /// bakiye düzeltme hayır.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="action"/> bu enumda değil.</exception>
    public static bool AcceptsApproverPin(WalletAction action) => action switch
    {
        WalletAction.TopUp or WalletAction.PointsAdjust => true,
        WalletAction.BalanceAdjust => false,
        _ => throw new ArgumentOutOfRangeException(nameof(action), action, null),
    };

    /// <summary>Eylemin sırada gelen adımı.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="action"/> bu enumda değil.</exception>
    public static WalletApprovalStep Decide(StationPermissions permissions, WalletAction action)
    {
        // The station permission is checked first, so a user who holds the permission is never
        // asked for a PIN, even for an action that accepts one.
        if (permissions.Can(RequiredPermission(action)))
            return WalletApprovalStep.Proceed;
        // Without the permission, BalanceAdjust is refused outright, while TopUp and PointsAdjust
        // fall back to asking for a manager PIN.
        return AcceptsApproverPin(action) ? WalletApprovalStep.AskApproverPin : WalletApprovalStep.NotPermitted;
    }

    /// <summary>
    /// Eylem, izin varsa ya da bir yönetici PIN'iyle onaylanabiliyorsa görünür; yalnız
    /// hiç izin verilmeyen eylem gizlenir.
    /// </summary>
    public static bool ShowsAction(StationPermissions permissions, WalletAction action) =>
        Decide(permissions, action) != WalletApprovalStep.NotPermitted;

    /// <summary>
    /// Eylemin tam sonucu. <paramref name="askApproverPin"/> yalnız yönetici PIN'i gerektiğinde
    /// çağrılır ve girilen PIN'i döndürür. İptal edilirse (<c>null</c>) <c>Proceed = false</c>
    /// ve Refusal <c>null</c> olur.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="action"/> bu enumda değil.</exception>
    public static WalletApprovalOutcome Resolve(
        StationPermissions permissions,
        WalletAction action,
        Func<string?> askApproverPin)
    {
        switch (Decide(permissions, action))
        {
            case WalletApprovalStep.Proceed:
                return new WalletApprovalOutcome(Proceed: true);
            case WalletApprovalStep.NotPermitted:
                return new WalletApprovalOutcome(Proceed: false, Refusal: NotPermittedMessage);
            // Only the AskApproverPin step reaches this branch, so the callback runs only when a
            // PIN is actually needed.
            default:
                string? approverPin = askApproverPin();
                // A null PIN means the prompt was cancelled, so no refusal text is set. An empty
                // string is not null and counts as a PIN here.
                return approverPin == null
                    ? new WalletApprovalOutcome(Proceed: false)
                    : new WalletApprovalOutcome(Proceed: true, ManagerPin: approverPin);
        }
    }
}
