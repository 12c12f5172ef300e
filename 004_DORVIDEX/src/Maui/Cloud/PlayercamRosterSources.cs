/*
 * Maps Steam IDs to local camera selections and works out which bound caster source, if any,
 * serves a player.
 */
using DORVIDEX.Local;

namespace DORVIDEX.Maui.Cloud;

public sealed record PlayercamRosterSources(
    IReadOnlyDictionary<string, LocalCameraSelection> Choices,
    LocalCameraSelection Default,
    IReadOnlyList<PlayercamCasterSource> BoundSources,
    bool CanSelect)
{
    /// <summary>
    /// Fallback with no choices or bound sources, a browser default and selection turned off.
    /// </summary>
    internal static readonly PlayercamRosterSources Empty =
        new(new Dictionary<string, LocalCameraSelection>().AsReadOnly(), new LocalCameraSelection("browser"), [], false);

    public IReadOnlyList<LocalCameraSelection> AvailableChoices { get; init; } = [];

    public IReadOnlySet<string> PreparedOverrides { get; init; }

    public IReadOnlySet<Guid> MissingDevices { get; init; } = new HashSet<Guid>();

    public LocalCameraSelection Selection(string steam) =>
        Choices.GetValueOrDefault(steam, Default);

    /// <summary>
    /// "none" never yields a source; "browser" takes the player's first bound source whatever its
    /// id, while any other kind needs that source's id to equal SourceId, else null.
    /// </summary>
    public Guid? SourceId(string steam, LocalCameraSelection selection)
    {
        if (selection.Kind == "none") return null;

        var source = BoundSources.FirstOrDefault(item => item.SteamId == steam);
        return source is not null
            && (selection.Kind == "browser" || source.Id == selection.SourceId)
            ? source.Id
            : null;
    }
}
