namespace RalteTor.Edge.Shared
{
    // 점주 엣지 정책 변경(ApprovalCode) 방문 인정 기준 PATCH 바디 1:1.
    public sealed record LoyaltyPolicyUpdateDto(
        bool? LoyaltyVerificationRequired,
        int? VisitMinMinutes,
        decimal? VisitMinAmount,
        int BaseRevision,
        long ApproverId,
        string ApprovalCode)
    {
        // 편집/이력/그림자 전송 로그에 승인 코드 원문이 남지 않도록 record 기본 ToString을 막는다.
        public override string ToString() =>
            $"LoyaltyPolicyUpdateDto {{ BaseRevision = {BaseRevision}, ApproverId = {ApproverId}, ApprovalCode = *** }}";
    }
}
