namespace RalteTor.Edge.Shared;

/// <summary>
/// Yönetici onayı: onaylayanın kimliği ve onay kodu. ToString kodu gizler.
/// </summary>
public sealed record ProgramApproval(long ApproverId, string Code)
{
    /// <summary>
    /// The code is masked so it never appears in logs; the compiler-generated ToString would print
    /// it.
    /// </summary>
    public override string ToString() => $"ProgramApproval {{ ApproverId = {ApproverId}, Code = *** }}";
}
