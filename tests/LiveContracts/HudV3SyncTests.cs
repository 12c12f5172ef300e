/*
 * Round-trips a v3 HUD snapshot through HudV3Diff and HudV3State. A diff from nothing gives a
 * baseline, and a diff between two revisions gives an update keyed to its base revision. Applying
 * that update rebuilds the newer snapshot. The state keeps the last applied revision, so replaying
 * the same update is refused.
 */
using DORVIDEX.Live.Contracts;
using Xunit;

namespace Dorvidex.Tests.LiveContracts;

public class HudV3SyncTests
{
    /// <summary>
    /// One session id shared by every snapshot, so diffs compare snapshots of the same session.
    /// </summary>
    internal static readonly Guid Session = Guid.NewGuid();

    /// <summary>
    /// Player with money and a single active Glock, enough for the rebuilt state to expose an
    /// active weapon.
    /// </summary>
    internal static PlayerState Player(string id, int health) =>
        new(id, "p" + id, TeamSide.Terrorists, PlayerActivity.Playing, health)
        {
            Money = 800,
            Weapons = [new WeaponState("weapon0", "weapon_glock", WeaponCategory.Pistol, WeaponStatus.Active, null, 20, 20, 120)],
        };

    /// <summary>
    /// Only revision and players vary; map, phases and sides stay fixed, so the update must carry
    /// them over.
    /// </summary>
    internal static LiveSnapshot Snapshot(long revision, params PlayerState[] players) =>
        new(2, Session, revision, DateTimeOffset.UnixEpoch, DataFreshness.Live,
            new GameState("de_mirage", MatchPhase.Live, 3, RoundPhase.Live,
                new SideState("CT", 1), new SideState("T", 2), null!, [.. players]));

    [Fact]
    public void DiffAppliedToStateRebuildsTheSnapshotAndRejectsAStaleBase()
    {
        var first = Snapshot(1, Player("1", 100), Player("2", 100));
        var second = Snapshot(2, Player("1", 40));
        var state = new HudV3State();

        var baseline = state.Apply(HudV3Diff.Create(null, first));
        Assert.Equal(["1", "2"], baseline.Game.Players.Select(p => p.SteamId));
        Assert.Equal("weapon_glock", baseline.Game.Players[0].ActiveWeapon?.Name);

        var update = HudV3Diff.Create(first, second);
        Assert.Equal((HudMessageKindV3.Update, 1L), (update.Kind, update.BaseRevision));
        var applied = state.Apply(update);
        // Player 2 is absent from the second snapshot, so Single proves the update removed it as
        // well as changing health.
        Assert.Equal((2L, 40), (applied.Revision, applied.Game.Players.Single().Health));
        Assert.Equal("de_mirage", applied.Game.Map);

        // After the update the state is at revision 2, so an update based on revision 1 no longer
        // applies.
        Assert.Throws<HudV3SyncException>(() => state.Apply(update));
    }
}
