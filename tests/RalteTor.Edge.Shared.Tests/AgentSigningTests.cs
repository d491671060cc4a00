/*
 * Tests the HMAC signing used by the agent and Core. Envelopes are signed with a fixed secret,
 * nonce and time, then verified against a fixed now. The tests cover the freshness window, a
 * changed body, a wrong secret and the case of the signature.
 */
using RalteTor.Edge.Agent.Protocol;

namespace RalteTor.Edge.Shared.Tests;

// The agent signs an envelope (EdgeAgentClient.BuildEnvelope) and Core verifies it (AgentService.VerifyAsync).
public class AgentSigningTests
{
    private const string Secret = "agent-secret";
    private static readonly DateTimeOffset Now = DateTimeOffset.FromUnixTimeSeconds(1_700_000_000);

    private static SignedEnvelope Envelope(string body, long ts)
    {
        var nonce = "n-1";
        return new SignedEnvelope("agent-1", ts, nonce, body, HmacSigner.Sign(Secret, ts, nonce, body));
    }

    private static bool Verify(SignedEnvelope env, DateTimeOffset now) =>
        HmacSigner.Verify(Secret, env.UnixSeconds, env.Nonce, env.Body, env.Signature, now);

    /// <summary>
    /// A timestamp up to 120 seconds old passes; one 121 seconds old or 121 seconds ahead fails.
    /// </summary>
    [Theory]
    [InlineData(120, true)]
    [InlineData(121, false)]
    [InlineData(-121, false)]
    public void Verify_accepts_only_fresh_timestamps(int ageSeconds, bool expected) =>
        Assert.Equal(expected, Verify(Envelope("{}", Now.ToUnixTimeSeconds() - ageSeconds), Now));

    [Fact]
    public void Verify_refuses_changed_body_wrong_secret_and_uppercase_hex()
    {
        var env = Envelope("{\"state\":\"idle\"}", Now.ToUnixTimeSeconds());
        Assert.False(Verify(env with { Body = "{\"state\":\"busy\"}" }, Now));
        Assert.False(HmacSigner.Verify("other", env.UnixSeconds, env.Nonce, env.Body, env.Signature, Now));
        Assert.False(Verify(env with { Signature = env.Signature.ToUpperInvariant() }, Now));
        // Signatures are 64 lowercase hex digits, and only that form verifies.
        Assert.Matches("^[0-9a-f]{64}$", env.Signature);
    }
}
