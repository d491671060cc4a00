/*
 * Names the customer proof kinds as string constants; only the QR and approval kinds count toward
 * a benefit.
 */
namespace RalteTor.Edge.Shared;

public static class CustomerProofKinds
{
    public const string Qr = "qr";
    public const string Approval = "approval";
    public const string Manual = "manual";
    public const string Legacy = "legacy";

    /// <summary>Yalnız QR ve onay kanıtı fayda sağlar.</summary>
    public static bool GrantsBenefit(string proof) => proof is Qr or Approval;
}
