/*
 * Tests two desktop rules on their own: when the shell's toasts expire and how the veto editor
 * records decisions. ToastState runs on a FakeTimeProvider, so time moves only when the test calls
 * Advance. VetoEditor is rendered with bUnit and driven through its aria-labelled buttons. Its
 * results are read back from the CastMatch object the test passed in.
 */
using Bunit;
using DORVIDEX.Live.Contracts;
using DORVIDEX.Local;
using DORVIDEX.Maui.Components;
using Microsoft.Extensions.Time.Testing;

namespace Dorvidex.Tests.Desktop;

/// <summary>The rules the desktop screens rest on: the shell's toasts and the veto editor.</summary>
[Collection(nameof(DesktopApp))]
public sealed class DesktopRuleTests(DesktopApp app)
{
    [Fact]
    public void MessagesExpireUnlessPointedAtWhileErrorsAndOperationsStay()
    {
        var clock = new FakeTimeProvider();
        using var toasts = new ToastState(clock);
        Guid saved = Guid.NewGuid(), failed = Guid.NewGuid(), copying = Guid.NewGuid();
        toasts.PublishMessage(saved, "Gespeichert", "success", null);
        toasts.PublishMessage(failed, "Fehlgeschlagen", "error", null);
        toasts.PublishOperation(copying, "Kopieren", null, 5, 10, default, false);

        // While the pointer is over the toasts, nothing expires: after twice the message lifetime
        // all three items are still listed.
        toasts.SetHover(true);
        clock.Advance(ToastState.MessageLifetime * 2);
        Assert.Equal(3, toasts.Items.Count);
        toasts.SetHover(false);
        // Once the hover ends, one more lifetime removes only the success message; the error
        // message and the running operation remain, in publish order.
        clock.Advance(ToastState.MessageLifetime);
        Assert.Equal([failed, copying], toasts.Items.Select(item => item.Id));
    }

    [Fact]
    public void TheVetoEditorRecordsBansPicksAndOneDeciderForTwoDifferentTeams()
    {
        using var screens = app.Screens();
        CastTeam a = new() { Name = "Alpha" }, b = new() { Name = "Bravo" };
        CastMap[] maps = [.. new[] { "Ancient", "Dust2", "Mirage", "Nuke" }.Select(name => new CastMap { Name = name, GameName = "de_" + name.ToLowerInvariant() })];
        // TeamB is set to the same team as TeamA, so the first click is refused with a message and
        // records no veto.
        var match = new CastMatch { TeamA = a.Id, TeamB = a.Id, BestOf = 3 };
        var editor = screens.Render<VetoEditor>(p => p.Add(e => e.Match, match).Add(e => e.Maps, maps).Add(e => e.Teams, [a, b]));
        void Click(string label) => editor.Find($"button[aria-label='{label}']").Click();

        Click("Ancient: Ban für Alpha");
        Assert.Contains("Zwei unterschiedliche Match-Teams wählen.", editor.Markup);
        Assert.Empty(match.Vetos);

        // With two different teams the same click is now accepted.
        match.TeamB = b.Id;
        Click("Ancient: Ban für Alpha");
        Click("Dust2: Pick für Bravo");
        Click("Mirage als Decider wählen");
        Assert.Equal([(MapDecisionKind.Ban, a.Id), (MapDecisionKind.Pick, b.Id), (MapDecisionKind.Decider, null)], match.Vetos.Select(v => (v.Type, v.TeamId)));
        // MapIds lists only the picked map and the decider, in that order; the banned Ancient is
        // left out.
        Assert.Equal([maps[1].Id, maps[2].Id], match.MapIds);
        // After one decider is chosen, the decider button of every other map is disabled.
        Assert.True(editor.Find("button[aria-label='Nuke als Decider wählen']").HasAttribute("disabled"));
    }
}
