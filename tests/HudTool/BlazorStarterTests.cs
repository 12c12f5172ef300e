/*
 * Renders the Blazor starter's Scoreboard with bUnit from a presentation built on a synthetic
 * fixture accepted by HudUpdateState. The markup must show the fixture's score line and the
 * tournament name from HudOptions, and it must hold ten list items.
 */
using Bunit;
using DORVIDEX.Hud.Sdk.Blazor;
using DORVIDEX.Hud.Sdk.Presentation;
using DORVIDEX.Hud.Tool;
using DORVIDEXHudTemplate;
using Xunit;

namespace Dorvidex.Tests.HudTool;

/// <summary>The Blazor starter's scoreboard (templates/blazor) showing a session snapshot through part 001.</summary>
public sealed class BlazorStarterTests : BunitContext
{
    [Fact]
    public void ScoreboardShowsTheSnapshotPresentation()
    {
        var update = new HudUpdateState(new HudGameProjection());
        update.Accept(HudFixture.Synthetic(1150, DateTimeOffset.UtcNow));
        // Snapshot, DisplayGame and Match are nullable and are read only after Accept has taken
        // the fixture.
        var presentation = new HudSnapshotPresentation<HudOptions>(update.Snapshot!, update.DisplayGame!, update.Match!,
            new HudOptions { TournamentName = "Test Cup" }, new(0, []), DateTimeOffset.UtcNow);

        var board = Render<Scoreboard>(parameters => parameters.Add(p => p.Presentation, presentation));

        Assert.Contains("Counter-Terrorists 1 : 0 Terrorists", board.Markup);
        Assert.Contains("Test Cup", board.Markup);
        Assert.Equal(10, board.FindAll("li").Count);
    }
}
