using System.Collections.Generic;

namespace RalteTor.Edge.Shared;

/// <summary>
/// VisitDiscountProgramPayload record. 방문 할인 프로그램 저장 요청 본문(VisitDiscountProgramSaveRequest.Payload).
/// `IsActive` + `HoldLastTier` 필드와 구간 목록 `Tiers` 로 구성.
/// </summary>
public sealed record VisitDiscountProgramPayload(
    bool IsActive,
    bool HoldLastTier,
    IReadOnlyList<VisitDiscountTierPayload> Tiers);

/// <summary>
/// LoyaltyProgramSaveRequest — LoyaltyProgramPayload 저장 wrapper.
/// 요청 본문은 `payload` / `baseRevision` / `approval` / `operationId` 키로 구성.
/// </summary>
public sealed record LoyaltyProgramSaveRequest(
    LoyaltyProgramPayload Payload,
    int BaseRevision,
    ProgramApproval Approval,
    string OperationId);

/// <summary>
/// LoyaltyPolicySaveRequest — 로열티 정책 부분 업데이트 요청.
///
/// `LoyaltyVerificationRequired` / `VisitMinMinutes` / `VisitMinAmount` 3개 필드는 nullable,
/// 변경하지 않는 항목은 `null` 로 전송.
/// </summary>
public sealed record LoyaltyPolicySaveRequest(
    bool? LoyaltyVerificationRequired,
    int? VisitMinMinutes,
    decimal? VisitMinAmount,
    ProgramApproval Approval);

/// <summary>
/// VisitDiscountProgramSaveRequest — 방문 할인 프로그램 저장 wrapper.
/// 요청 본문은 `payload` / `baseRevision` / `approval` / `operationId` 키로 구성.
/// Payload 는 VisitDiscountProgramPayload.
/// </summary>
public sealed record VisitDiscountProgramSaveRequest(
    VisitDiscountProgramPayload Payload,
    int BaseRevision,
    ProgramApproval Approval,
    string OperationId);

/// <summary>
/// ApprovalCodeSetRequest — 운영자 승인 코드 설정 요청 본문.
/// 최초 설정 시 `CurrentApprovalCode` 는 null 이며, 본문에서 `currentApprovalCode` 키를 뺄 때
/// CurrentApprovalCodeField 를 사용.
/// ToString 은 비밀번호와 승인 코드를 가림.
/// </summary>
public sealed record ApprovalCodeSetRequest(
    long UserId,
    string Password,
    string ApprovalCode,
    string ApprovalCodeConfirmation,
    string? CurrentApprovalCode = null)
{
    /// <summary>
    /// Key name for the optional current code, used when building a body that leaves it out for a
    /// first-time setup.
    /// </summary>
    public const string CurrentApprovalCodeField = "currentApprovalCode";

    /// <summary>
    /// Masks Password and CurrentApprovalCode, and ApprovalCode stands for both it and its
    /// confirmation, which is never printed at all. CurrentApprovalCode shows *** even when null,
    /// so the printed text never reveals whether a code was already set.
    /// </summary>
    public override string ToString() =>
        $"ApprovalCodeSetRequest {{ UserId = {UserId}, Password = ***, ApprovalCode = ***, CurrentApprovalCode = *** }}";
}

/// <summary>
/// ProgramSettingsMutationDto — 프로그램 설정 변경 명령.
/// ToString 은 PayloadJson 을 생략하고 승인 코드를 가림.
/// </summary>
public sealed record ProgramSettingsMutationDto(
    string OperationId,
    string EntityType,
    int BaseRevision,
    string PayloadJson,
    long ApproverId,
    string ApprovalCode)
{
    /// <summary>
    /// Leaves out PayloadJson and masks ApprovalCode, so logging this command never prints the
    /// serialized settings or the approver's code. ApproverId and BaseRevision still print, as they
    /// carry no secret.
    /// </summary>
    public override string ToString() =>
        $"ProgramSettingsMutationDto {{ OperationId = {OperationId}, EntityType = {EntityType}, BaseRevision = {BaseRevision}, ApproverId = {ApproverId}, ApprovalCode = *** }}";
}
