/*
 * Tests CameraPolicy's choice of camera target. A policy owned by player a is asked to Decide
 * among ranked candidates, given the owner's liveness, a model decision, the scene, a
 * hard-interrupt flag, a firefight owner, the time and per-player scores. The returned reason
 * shows which rule fired.
 */
using Ralrolia.Hud;
using Xunit;

namespace Dorvidex.Tests.Ralrolia;

public class CameraPolicyTests
{
    /// <summary>
    /// Player b scores 2 against the owner a's 1, so b has a score advantage.
    /// </summary>
    static readonly Dictionary<string, double> ChallengerAhead = new() { ["b"] = 2, ["a"] = 1 };

    static CameraPolicy OwnedByA()
    {
        // The options are in milliseconds while Decide takes seconds, as the rows show: at 0.55 s
        // the 900 ms hold still keeps a.
        var policy = new CameraPolicy(new CameraPolicyOptions(MinimumHoldMs: 900, ChallengerConfirmMs: 60));
        policy.Confirm("a", 0);
        return policy;
    }

    // The first call registers challenger "b"; the second decides. Setup scenes hold 1.5x longer,
    // combat scenes 0.65x.
    [Theory]
    [InlineData("other", 0.5, 0.55, "keep_min_hold")]
    [InlineData("other", 0.9, 0.95, "keep_confirming_challenger")]
    [InlineData("other", 0.9, 0.97, "switch_confirmed_challenger")]
    [InlineData("setup", 1.0, 1.2, "keep_min_hold")]
    [InlineData("setup", 1.3, 1.4, "switch_confirmed_challenger")]
    [InlineData("contact_fight", 0.5, 0.6, "switch_confirmed_challenger")]
    public void ChallengerSwitchesOnlyAfterHoldAndConfirmation(string scene, double first, double second, string reason)
    {
        // With the base hold, b first seen at 0.9 s is confirmed at 0.97 s (70 ms, at least 60)
        // but not at 0.95 s. Setup stretches the hold to 1350 ms, so 1.2 s still keeps a, and
        // contact_fight cuts it to 585 ms, so 0.6 s already switches.
        var policy = OwnedByA();
        policy.Decide(["b", "a"], true, "normal_switch", scene, false, null, first, ChallengerAhead);
        var decision = policy.Decide(["b", "a"], true, "normal_switch", scene, false, null, second, ChallengerAhead);
        Assert.Equal(reason, decision.Reason);
        Assert.Equal(reason.StartsWith("switch") ? "b" : "a", decision.TargetId);
    }

    /// <summary>
    /// The dead-owner rows place the grace end between 0.1 s and 0.2 s, and a hard interrupt skips
    /// the minimum hold that an urgent switch without it still obeys.
    /// </summary>
    [Theory]
    [InlineData("a", true, "normal_switch", false, null, 2.0, "keep_same_owner")]
    [InlineData("b", true, "normal_switch", false, "a", 2.0, "keep_firefight_owner")]
    [InlineData("b", true, "hold", false, "b", 0.1, "switch_firefight_focus")]
    [InlineData("b", false, "hold", false, null, 0.2, "switch_dead_owner")]
    [InlineData("b", false, "hold", false, null, 0.1, "keep_dead_owner_grace")]
    [InlineData("b", true, "urgent_switch", true, null, 0.1, "switch_hard_interrupt")]
    [InlineData("b", true, "urgent_switch", false, null, 0.1, "keep_min_hold")]
    [InlineData("b", true, "hold", false, null, 2.0, "keep_model_hold")]
    [InlineData("b", true, "switch_armed", false, null, 2.0, "keep_armed_challenger")]
    public void RulesApplyInOrder(string best, bool ownerAlive, string decision, bool hard, string? firefight, double now, string reason)
    {
        // The best candidate goes first in the ranking.
        string[] ranked = best == "a" ? ["a", "b"] : ["b", "a"];
        Assert.Equal(reason, OwnedByA().Decide(ranked, ownerAlive, decision, "other", hard, firefight, now, ChallengerAhead).Reason);
    }

    /// <summary>
    /// Even an urgent switch long past the hold keeps a when b's score is only equal.
    /// </summary>
    [Fact]
    public void OwnerWithEqualOrBetterScoreIsKept() =>
        Assert.Equal("keep_no_score_advantage",
            OwnedByA().Decide(["b", "a"], true, "urgent_switch", "other", false, null, 5, new Dictionary<string, double> { ["b"] = 1, ["a"] = 1 }).Reason);
}
