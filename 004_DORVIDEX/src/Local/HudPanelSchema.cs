/*
 * Loads and validates a panel definition file. A missing file gives an empty array, while an
 * oversized file, unparsable JSON or any broken rule throws InvalidDataException with a localized
 * message. Read checks the sections first, then each section's inputs, then each input's choice
 * values, using the private Name, Label and ChoiceValue predicates.
 */
using DORVIDEX.Live.Contracts;
using DORVIDEX.Localization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DORVIDEX.Local;

public static class HudPanelSchema
{
    /// <summary>
    /// Web defaults read camelCase property names case-insensitively.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static HudPanelSection[] Read(string file)
    {
        if (!File.Exists(file)) return [];
        // The size is checked before reading, so a file over 65536 bytes is never parsed.
        if (new FileInfo(file).Length > 65536) throw new InvalidDataException(UiText.T("panel.json ist zu groß (maximal 64 KiB)."));
        var sections = JsonSerializer.Deserialize<HudPanelSection[]>(File.ReadAllText(file), Json)
            ?? throw new InvalidDataException(UiText.T("Ungültiges Panel."));
        if (sections.Length > 16) throw new InvalidDataException(UiText.T("Maximal 16 Panelabschnitte erlaubt."));
        // Ordinal comparison means names that differ only in case, such as "a" and "A", count as
        // distinct.
        HashSet<string> sectionNames = new(StringComparer.Ordinal);
        foreach (var section in sections)
        {
            if (section is null || !Name(section.Name) || !Label(section.Label) || !sectionNames.Add(section.Name) || section.Inputs is null || section.Inputs.Length > 64)
                throw new InvalidDataException(UiText.T("Ungültiger oder doppelter Panelabschnitt."));
            HashSet<string> inputNames = new(StringComparer.Ordinal);
            foreach (var input in section.Inputs)
            {
                if (input is null || !Name(input.Name) || !Label(input.Label) || !inputNames.Add(input.Name) || !Enum.IsDefined(input.Type))
                    throw new InvalidDataException(UiText.T("Ungültiges oder doppeltes Panelfeld."));
                var values = input.Values;
                // Choice names must also be unique within one input.
                if (values is not null && (values.Length > 64 || values.Any(c => c is null || !ChoiceValue(c.Name) || !Label(c.Label)) || values.Select(c => c.Name).Distinct().Count() != values.Length))
                    throw new InvalidDataException(UiText.T("Ungültige Panelauswahl."));
                // Only Select fields require at least one choice; other types may leave values
                // null.
                if (input.Type == HudPanelFieldType.Select && values is not { Length: > 0 }) throw new InvalidDataException(UiText.T("Auswahlwerte fehlen."));
            }
        }
        return sections;
    }

    /// <summary>
    /// For example, "speed_1" passes and "1speed" fails; names are limited to 64 characters.
    /// </summary>
    private static bool Name(string value) => value is not null && Regex.IsMatch(value, "^[a-zA-Z][a-zA-Z0-9_-]{0,63}$");
    private static bool Label(string value) => value?.Length is > 0 and <= 160;
    private static bool ChoiceValue(string value) => value?.Length is > 0 and <= 160 && !value.Any(char.IsControl);
}
