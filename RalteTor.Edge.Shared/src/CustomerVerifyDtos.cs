/*
 * Carries two customer verification requests, one by QR token and one by approver code. Each
 * record supplies its own member list for ToString, so the printed text leaves out the token, the
 * approval code and the reason.
 */
using System.Text;

namespace RalteTor.Edge.Shared
{
    public sealed record CustomerVerifyQrRequestDto(string QrToken, string SessionLocalUuid, int BindVersion)
    {
        /// <summary>
        /// Returning true tells ToString that members were written. Only these two values appear,
        /// so QrToken is never printed.
        /// </summary>
        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("SessionLocalUuid = ").Append(SessionLocalUuid).Append(", BindVersion = ").Append(BindVersion);
            return true;
        }
    }

    public sealed record CustomerVerifyApprovalRequestDto(
        long CustomerId,
        string SessionLocalUuid,
        int BindVersion,
        long ApproverId,
        string ApprovalCode,
        string? Reason = null)
    {
        /// <summary>
        /// ApprovalCode and Reason are left out here.
        /// </summary>
        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("CustomerId = ").Append(CustomerId)
                .Append(", SessionLocalUuid = ").Append(SessionLocalUuid)
                .Append(", BindVersion = ").Append(BindVersion)
                .Append(", ApproverId = ").Append(ApproverId);
            return true;
        }
    }
}
