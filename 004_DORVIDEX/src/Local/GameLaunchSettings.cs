/*
 * Holds the CS2 launch options kept per account in game-launch.json and turns them into a
 * command-line string. AccountDirectory creates the account file on first use inside
 * SettingsFileStore.InFiles, migrating a root-level file wholly or only its CS2 path. Arguments
 * and Save validate first, and Save and RemapSelection raise Changed after writing.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace DORVIDEX.Local;
using DORVIDEX.Contracts;
using DORVIDEX.Localization;

public sealed record GameLaunchSettings
{
	static public event Action? Changed;
	static public void NotifyChanged()
	{
		// Each handler runs on its own and its exceptions are swallowed, so one failing subscriber
		// cannot stop later ones.
		foreach (Action change in Changed?.GetInvocationList() ?? [])
			try { change(); } catch (Exception) { }
	}
	public string Cs2Path { get; set; } = "";
	public GameWindowMode WindowMode { get; set; }
	public bool Console { get; set; } = true;
	public string AdditionalArguments { get; set; } = "";
	public string StartupConfigId { get; set; } = "dorvidex-default";
	/// <summary>
	/// Neither written by Save nor read by Load, so it is empty after every Load.
	/// </summary>
	[JsonIgnore]
	public string Config { get; set; } = "";
	static public string AccountDirectory(string root, string userId)
	{
		string directory = Path.GetDirectoryName(InterfacePreferences.FileName(root, userId))!;
		string destination = Path.Combine(directory, "game-launch.json");
		string legacy = Path.Combine(root, "game-launch.json");
		string owner = Path.Combine(root, "game-launch-legacy-owner");
		return SettingsFileStore.InFiles([legacy, owner, destination], () =>
		{
			// An existing account file wins and the legacy file is not read again.
			if (File.Exists(destination)) return directory;
			GameLaunchSettings settings = new();
			if (File.Exists(legacy))
			{
				// The owner marker is written once: empty when a sibling account directory already
				// holds a baseline.json, otherwise this userId. Only the recorded owner inherits
				// the whole legacy file; others keep just its CS2 path, taking the rest from their
				// own baseline.json data property if present.
				if (!File.Exists(owner))
					SettingsFileStore.Write(owner, Directory.Exists(Path.GetDirectoryName(directory)!) && Directory.EnumerateDirectories(Path.GetDirectoryName(directory)!).Any(path => !path.Equals(directory, StringComparison.OrdinalIgnoreCase) && File.Exists(Path.Combine(path, "baseline.json"))) ? "" : userId);
				if (File.ReadAllText(owner) == userId) settings = Load(root);
				else
				{
					settings.Cs2Path = Load(root).Cs2Path;
					string baseline = Path.Combine(directory, "baseline.json");
					if (File.Exists(baseline))
					{
						using JsonDocument document = JsonDocument.Parse(File.ReadAllText(baseline));
						settings = document.RootElement.GetProperty("data").Deserialize<GameLaunchSettings>(JsonSerializerOptions.Web)! with
						{ Cs2Path = settings.Cs2Path };
					}
				}
			}
			SettingsFileStore.Write(destination, JsonSerializer.Serialize(settings));
			return directory;
		});
	}
	internal static void RemapSelection(string directory, string original, string replacement)
	{
		string file = Path.Combine(directory, "game-launch.json");
		if (SettingsFileStore.InFiles([file], () =>
		{
			GameLaunchSettings settings = Load(directory);
			// Rewrites only when the stored id equals original, and Changed fires only after such
			// a write.
			if (settings.StartupConfigId != original) return false;
			SettingsFileStore.Write(file, JsonSerializer.Serialize(settings with { StartupConfigId = replacement }));
			return true;
		}))
			NotifyChanged();
	}
	public static GameLaunchSettings Load(string directory)
	{
		string file = Path.Combine(directory, "game-launch.json");
		if (!File.Exists(file)) return new();
		string text = File.ReadAllText(file);
		GameLaunchSettings settings = JsonSerializer.Deserialize<GameLaunchSettings>(text)
			?? throw new InvalidDataException(UiText.T("Starteinstellungen konnten nicht gelesen werden."));
		using JsonDocument document = JsonDocument.Parse(text);
		// A file lacking StartupConfigId gets an empty id rather than the dorvidex-default
		// default.
		if (!document.RootElement.TryGetProperty("StartupConfigId", out _))
			settings.StartupConfigId = "";
		return settings;
	}
	public void Validate()
	{
		if (!GsiInstaller.IsCs2(Cs2Path)) throw new InvalidDataException(UiText.T("Bitte eine gültige CS2-Installation auswählen."));
		if (!Enum.IsDefined(WindowMode)) throw new InvalidDataException(UiText.T("Ungültiger Fenstermodus."));
		GameLaunchArguments.Parse(AdditionalArguments);
		// Empty Config means no cfg; otherwise the name must pass SafeConfig and exist under
		// game/csgo/cfg of Cs2Path.
		if (Config.Length > 0 && (!SafeConfig(Config) || !File.Exists(Path.Combine(Cs2Path, "game", "csgo", "cfg", Config))))
			throw new InvalidDataException(UiText.T("Bitte eine vorhandene CFG-Datei aus der gewählten CS2-Installation auswählen."));
	}
	/// <summary>
	/// A bare file name of at most 128 characters ending in .cfg, made of letters, digits,
	/// underscore, space, hyphen and dots, not starting with a dot.
	/// </summary>
	static bool SafeConfig(string name)
		=> name.Length <= 128 && name == Path.GetFileName(name) && Regex.IsMatch(name, @"\A[a-zA-Z0-9_ -][a-zA-Z0-9_. -]*\.cfg\z", RegexOptions.IgnoreCase);
	public string Arguments()
	{
		// Example: Console on, Windowed, extra arguments formatting to empty, Config autoexec.cfg
		// gives " -console -windowed +exec "autoexec.cfg"", with a leading space.
		Validate();
		string mode = WindowMode switch
		{
			GameWindowMode.Borderless => " -windowed -noborder",
			GameWindowMode.Windowed => " -windowed",
			GameWindowMode.Fullscreen => " -fullscreen",
			_ => ""
		}, additional = GameLaunchArguments.Format(AdditionalArguments);
		return (Console ? " -console" : "") + mode + (additional.Length > 0 ? " " + additional : "")
			+ (Config.Length > 0 ? " +exec \"" + Config + "\"" : "");
	}
	public void Save(string directory)
	{
		Validate();
		SettingsFileStore.Write(Path.Combine(directory, "game-launch.json"), JsonSerializer.Serialize(this));
		NotifyChanged();
	}
}
