/*
 * Tests the rules that decide when an approver PIN is asked for and when wallet actions may go
 * ahead. Permission sets are built from a minimal login JSON, and PIN prompts are stood in by
 * delegates that return a PIN or null for a cancelled prompt.
 */
using System.Text.Json;

namespace RalteTor.Edge.Shared.Tests;

public class ApprovalTests
{
    /// <summary>
    /// Builds permissions from a mirrored cashier login that grants only the given names.
    /// </summary>
    private static StationPermissions Perms(params string[] granted) =>
        StationPermissions.FromLogin(JsonDocument.Parse(JsonSerializer.Serialize(
            new { permissionsMirrored = true, permissions = granted, roleSlug = "cashier" })).RootElement);

    /// <summary>
    /// The arguments are whether prompts are on, the catalog-delete flag, and whether the signer
    /// holds the permission.
    /// </summary>
    [Theory]
    [InlineData(true, true, true, false)]    // holder, flag on: still asked
    [InlineData(true, false, true, true)]    // holder, flag off: waived
    [InlineData(false, true, true, true)]    // holder, prompts off: waived
    [InlineData(true, false, false, false)]  // not a holder: always asked
    public void Waived(bool promptsOn, bool flagOn, bool holds, bool expected) =>
        Assert.Equal(expected, ApprovalPinRule.Waived(
            new ApprovalPolicyDto(CatalogDelete: flagOn, ApprovalPromptsEnabled: promptsOn), ApprovalAction.CatalogDelete, holds));

    [Theory]
    [InlineData(ApprovalAction.SessionReopen, "session.reopen")]
    [InlineData(ApprovalAction.ExtendTimeLimit, "session.refund")]
    [InlineData(ApprovalAction.LongOpenProceed, "session.free")]
    [InlineData(ApprovalAction.CustomerDelete, "wallet.adjust")]
    public void NeedsApproverPin_is_waived_by_any_signer_permission(ApprovalAction action, string permission)
    {
        // Every policy flag is off, so only the signer's permission decides; orders.view is not
        // one that waives the PIN.
        var policy = new ApprovalPolicyDto(false, false, false, false, false);
        Assert.False(ApprovalPinRule.NeedsApproverPin(policy, Perms(permission), action));
        Assert.True(ApprovalPinRule.NeedsApproverPin(policy, Perms("orders.view"), action));
    }

    [Fact]
    public void Resolve_stops_when_the_approver_cancels()
    {
        // Under AlwaysAsk with no permissions, a null PIN from the prompt stops the action, while
        // 9999 lets it proceed and carries that PIN.
        var outcome = ApprovalPinRule.Resolve(ApprovalPolicyDto.AlwaysAsk, Perms(), ApprovalAction.SessionReopen, () => null);
        Assert.False(outcome.Proceed);
        Assert.Equal(new ApprovalPinOutcome(true, "9999"),
            ApprovalPinRule.Resolve(ApprovalPolicyDto.AlwaysAsk, Perms(), ApprovalAction.SessionReopen, () => "9999"));
    }

    /// <summary>
    /// Holding wallet.adjust lets a top-up proceed. Without it, a top-up asks for an approver PIN
    /// and a balance adjust is not permitted.
    /// </summary>
    [Theory]
    [InlineData(WalletAction.TopUp, true, WalletApprovalStep.Proceed)]
    [InlineData(WalletAction.TopUp, false, WalletApprovalStep.AskApproverPin)]
    [InlineData(WalletAction.BalanceAdjust, false, WalletApprovalStep.NotPermitted)]
    public void Wallet_decide(WalletAction action, bool holds, WalletApprovalStep expected) =>
        Assert.Equal(expected, WalletApprovalPolicy.Decide(holds ? Perms("wallet.adjust") : Perms("orders.view"), action));

    [Fact]
    public void Wallet_resolve_refuses_or_carries_the_pin()
    {
        var none = Perms("orders.view");
        // Without permission, a balance adjust yields the refusal message. A top-up carries the
        // PIN it was given, and a null PIN stops it.
        Assert.Equal(WalletApprovalPolicy.NotPermittedMessage, WalletApprovalPolicy.Resolve(none, WalletAction.BalanceAdjust, () => "1").Refusal);
        Assert.Equal("1234", WalletApprovalPolicy.Resolve(none, WalletAction.TopUp, () => "1234").ManagerPin);
        Assert.False(WalletApprovalPolicy.Resolve(none, WalletAction.TopUp, () => null).Proceed);
    }
}
