/*
 * Narrows a full recording snapshot to the sections a subscriber selected and derives a revision
 * for that combination.
 */
using System.Security.Cryptography;
using System.Text;

namespace DORVIDEX.Live.Contracts;

public static class HudRecordingProjection
{
    public static HudRecordingState Select(HudRecordingSnapshot snapshot, HudRecordingSelection selection)
    {
        selection.Validate();
        // The revision is a hash of the selected sections' revisions joined by slashes, with an
        // unselected section contributing nothing, so a change to any chosen section's revision
        // changes it. Snapshots whose status is not Available get a null revision.
        var revision = snapshot.Status == HudRoundHistoryStatus.Available
            ? Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"{(selection.RoundHistory ? snapshot.RoundHistory!.Revision : null)}/{(selection.MapAnalysis ? snapshot.MapAnalysis!.Revision : null)}/{(selection.EconomyHistory ? snapshot.EconomyHistory!.Revision : null)}")))
            : null;
        return new HudRecordingState(
            snapshot.MatchId,
            snapshot.Map,
            selection,
            Guid.Empty,
            revision,
            snapshot.Status,
            snapshot.UpdatedAt,
            false,
            selection.RoundHistory ? snapshot.RoundHistory : null,
            selection.MapAnalysis ? snapshot.MapAnalysis : null,
            selection.EconomyHistory ? snapshot.EconomyHistory : null);
    }
}
