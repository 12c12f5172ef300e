/*
 * Keeps personal preferences (launch settings, observer settings and interface language) in step
 * between local files and a cloud document by a three-way merge against a baseline stored per
 * account. Synchronize lets one run through at a time. The run snapshots the local files, fetches
 * the remote document, recovers an interrupted upload, merges, uploads when the result differs
 * from the remote, and then rewrites the local files. After each accepted step it advances the
 * stored baseline field by field. A conflict or wait message is kept in Conflict, tied to the
 * profile that produced it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using DORVIDEX.Local;
using DORVIDEX.Live.Client;
using DORVIDEX.ApiClient;
using DORVIDEX.Contracts;
using DORVIDEX.Localization;

namespace DORVIDEX.Maui.Cloud;

public sealed class UserPreferenceSync
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Names are looked up in JSON serialized with the Json options, so they must match the
    /// camelCase property names of GameLaunchSettings.
    /// </summary>
    private static readonly string[] Launch =
        ["windowMode", "console", "startupConfigId", "additionalArguments"];
    /// <summary>
    /// Same rule for RalroliaSettings; these and Launch are the only fields treated as
    /// cast-sensitive.
    /// </summary>
    private static readonly string[] Observer = ["warmup", "freezetime"];
    private CloudSession session;
    private LocalRuntime runtime;
    private readonly string root;
    /// <summary>
    /// Capacity one, so overlapping Synchronize calls on this instance run one after another.
    /// </summary>
    private readonly SemaphoreSlim gate;
    private string conflict;
    /// <summary>
    /// Profile id current when the message was set, so a message from one profile is not shown
    /// after switching to another.
    /// </summary>
    private string conflictOwner;

    public UserPreferenceSync(CloudSession session, LocalRuntime runtime, string directory = null)
    {
        this.session = session;
        this.runtime = runtime;
        root = directory ?? LocalSettings.DefaultDirectory;
        gate = new SemaphoreSlim(1, 1);
    }

    public string Conflict
    {
        // Example: a message set under profile A reads as null once the session holds profile B.
        get => conflictOwner == session.Profile?.Id ? conflict : null;
        private set
        {
            conflict = value;
            conflictOwner = session.Profile?.Id;
        }
    }

    /// <summary>
    /// Read from disk on each access for the current profile.
    /// </summary>
    public string Language => InterfacePreferences.Load(root, session.Profile?.Id).Language;

    public void ActivateLanguage()
    {
        UiText.SetDesktopLanguage(Language);
    }

    public void SelectLanguage(string language)
    {
        // Stored with the explicit flag set, which makes a later first sync keep this choice as a
        // local change.
        new InterfacePreferences(language, true).Save(root, session.Profile?.Id);
        UiText.SetDesktopLanguage(language);
    }

    public async Task Synchronize(bool? useLocal = null)
    {
        // Awaited before the try, so Release only runs after the gate was actually taken.
        await gate.WaitAsync();
        try { await SynchronizeCore(useLocal); }
        finally { gate.Release(); }
    }

    private async Task SynchronizeCore(bool? useLocal)
    {
        // Captured once; after each await the run compares the session's current profile id to
        // this and stops, so a profile switch never lets one account's data land in another's
        // files.
        var profile = session.Profile;
        var folder = GameLaunchSettings.AccountDirectory(root, profile.Id);
        var file = Path.Combine(folder, "baseline.json");
        var pendingFile = Path.Combine(folder, "pending-upload.json");
        // A missing baseline means this account has never synced; its baseline starts at revision
        // 0 with no fields.
        var firstSync = !File.Exists(file);
        var baseline = firstSync
            ? new CloudDocument("preferences", "personal", 0, false, new JsonObject())
            : JsonSerializer.Deserialize<CloudDocument>(await File.ReadAllTextAsync(file), Json);
        var launchFile = Path.Combine(folder, "game-launch.json");
        var observerFile = Path.Combine(root, "ralrolia", "settings.json");
        var languageFile = InterfacePreferences.FileName(root, profile.Id);
        var snapshot = SettingsFileStore.InFiles(
            [launchFile, observerFile, languageFile], () =>
        {
            var launch = GameLaunchSettings.Load(folder);
            GameLaunchArguments.Parse(launch.AdditionalArguments);
            var observer = File.Exists(observerFile)
                ? JsonSerializer.Deserialize<RalroliaSettings>(File.ReadAllText(observerFile))!
                : new RalroliaSettings();
            var interfacePreferences = InterfacePreferences.Load(root, profile.Id);
            var local = Portable(launch, observer);
            local["language"] = interfacePreferences.Language;
            return new LocalSnapshot(launch, observer, interfacePreferences, local);
        });
        var remote = await session.Api.Get<CloudDocument>("preferences");
        if (session.Profile?.Id != profile.Id) return;
        // A language that is present but is not a supported string aborts the whole run before
        // anything is written; an absent language is accepted.
        if (remote.Data.TryGetPropertyValue("language", out var remoteLanguage) &&
            (remoteLanguage is not JsonValue value ||
             !value.TryGetValue<string>(out var cloudLanguage) ||
             !UiText.Supported(cloudLanguage)))
        {
            throw new InvalidDataException(UiText.T("Die Cloud hat eine nicht unterstützte Oberflächensprache geliefert."));
        }
        // The pending file marks an upload whose acknowledgement was never saved. If the remote
        // moved past the expected revision and now holds exactly the uploaded data, the upload is
        // treated as landed. The baseline is then advanced over all remote and baseline keys, and
        // the file is removed.
        if (File.Exists(pendingFile))
        {
            var pending = JsonSerializer.Deserialize<PendingUpload>(
                await File.ReadAllTextAsync(pendingFile), Json)!;
            if (remote.Revision > pending.ExpectedRevision && JsonNode.DeepEquals(remote.Data, pending.Data))
            {
                baseline = Acknowledge(
                    baseline,
                    remote,
                    pending.Local,
                    remote.Data.Select(field => field.Key).Concat(baseline.Data.Select(field => field.Key)));
                Save();
                File.Delete(pendingFile);
                firstSync = false;
            }
        }
        // Seeds the baseline from defaults (language "de") via SyncBootstrap. Language is dropped
        // when chosen explicitly, so it counts as a local edit, and keys the cloud lacks are
        // removed.
        if (firstSync)
        {
            var defaultLanguage = Portable(new GameLaunchSettings(), new RalroliaSettings());
            defaultLanguage["language"] = "de";
            var firstLocal = SyncBootstrap.Preferences(snapshot.Local, defaultLanguage);
            if (snapshot.Interface.Explicit) firstLocal.Remove("language");
            foreach (var key in firstLocal.Select(field => field.Key)
                         .Where(key => !remote.Data.ContainsKey(key))
                         .ToArray())
            {
                firstLocal.Remove(key);
            }
            baseline = baseline with
            {
                Data = firstLocal
            };
        }
        // Gives the baseline an empty entry so empty local arguments are compared against a
        // matching value instead of a missing one.
        if (!baseline.Data.ContainsKey("additionalArguments") && snapshot.Launch.AdditionalArguments.Length == 0 &&
            remote.Data.ContainsKey("additionalArguments"))
        {
            baseline.Data["additionalArguments"] = "";
        }
        // A language never chosen explicitly is treated as the "de" default in the baseline.
        if (!baseline.Data.ContainsKey("language") && !snapshot.Interface.Explicit &&
            remote.Data.ContainsKey("language"))
        {
            baseline.Data["language"] = "de";
        }
        var merge = DocumentMerge.Merge(baseline.Data, snapshot.Local, remote.Data);
        // With unresolved conflicts and no choice given, only the message is stored; calling again
        // with true or false picks the local or remote document wholesale.
        if (merge.Conflicts.Count > 0 && useLocal is null)
        {
            SetConflicts(merge.Conflicts);
            return;
        }
        var next = useLocal == true ? snapshot.Local : useLocal == false ? remote.Data : merge.Data;
        // Only launch and observer fields are checked, so a language-only change is not held back
        // while HUDs are connected.
        if (runtime.ConnectedHuds > 0 && CastSettingsDiffer(next, snapshot.Local))
        {
            WaitForCast();
            return;
        }
        var launchChanged = false;
        var languageChanged = false;
        // Order matters: baseline saved, pending file written with the expected revision, then the
        // PUT. A run that stops after the PUT is recognised on the next run by the check above.
        if (!JsonNode.DeepEquals(next, remote.Data))
        {
            Save();
            SettingsFileStore.Write(
                pendingFile,
                JsonSerializer.Serialize(new PendingUpload(remote.Revision, snapshot.Local, next), Json));
            remote = await session.Api.Write<CloudDocument>(HttpMethod.Put, "preferences",
                new WriteCloudDocument(remote.Revision, false, next));
            if (session.Profile?.Id != profile.Id) return;
            // Fields where the local snapshot already matched the server's new data move into the
            // baseline.
            baseline = Acknowledge(
                baseline,
                remote,
                snapshot.Local,
                remote.Data.Select(field => field.Key).Concat(baseline.Data.Select(field => field.Key)));
            Save();
            File.Delete(pendingFile);
        }
        try
        {
            // Files are re-read because they may have changed during the upload. The merge uses
            // the first snapshot as base, the current files as local and next as remote, so edits
            // made meanwhile survive.
            SettingsFileStore.InFiles([launchFile, observerFile, languageFile], () =>
        {
            if (session.Profile?.Id != profile.Id) return false;
            var currentFiles = () =>
            {
                var launch = GameLaunchSettings.Load(folder);
                GameLaunchArguments.Parse(launch.AdditionalArguments);
                var observer = File.Exists(observerFile)
                    ? JsonSerializer.Deserialize<RalroliaSettings>(File.ReadAllText(observerFile))!
                    : new RalroliaSettings();
                var interfacePreferences = InterfacePreferences.Load(root, profile.Id);
                var local = Portable(launch, observer);
                local["language"] = interfacePreferences.Language;
                return new LocalSnapshot(launch, observer, interfacePreferences, local);
            };
            var currentSnapshot = currentFiles();
            var finalMerge = DocumentMerge.Merge(snapshot.Local, currentSnapshot.Local, next);
            if (runtime.ConnectedHuds > 0 && CastSettingsDiffer(finalMerge.Data, currentSnapshot.Local))
            {
                WaitForCast();
                return false;
            }
            var finalLaunch = ApplyValues(currentSnapshot.Launch, Launch, finalMerge.Data);
            var finalObserver = ApplyValues(currentSnapshot.Observer, Observer, finalMerge.Data);
            GameLaunchArguments.Parse(finalLaunch.AdditionalArguments);
            // Comparing serialized forms skips rewriting an unchanged file and records whether
            // listeners must be told.
            if (JsonSerializer.Serialize(finalLaunch) != JsonSerializer.Serialize(currentSnapshot.Launch))
            {
                SettingsFileStore.Write(launchFile, JsonSerializer.Serialize(finalLaunch));
                launchChanged = true;
            }
            // The baseline for launch fields is saved right after the launch file and before the
            // observer file is touched. If a later step throws, the baseline then matches what is
            // on disk.
            baseline = Acknowledge(baseline, remote, Portable(finalLaunch, currentSnapshot.Observer), Launch);
            Save();
            if (JsonSerializer.Serialize(finalObserver) != JsonSerializer.Serialize(currentSnapshot.Observer))
            {
                SettingsFileStore.Write(observerFile, JsonSerializer.Serialize(finalObserver));
            }
            baseline = Acknowledge(baseline, remote, Portable(finalLaunch, finalObserver), Observer);
            Save();
            // An unsupported or non-string language is left untouched and its baseline entry is
            // not advanced.
            if (finalMerge.Data["language"] is JsonValue selectedValue &&
                selectedValue.TryGetValue<string>(out var selectedLanguage) &&
                UiText.Supported(selectedLanguage))
            {
                if (selectedLanguage != currentSnapshot.Interface.Language)
                {
                    new InterfacePreferences(
                        selectedLanguage,
                        true).Save(root, profile.Id);
                    languageChanged = true;
                }
                baseline = Acknowledge(
                    baseline,
                    remote,
                    new JsonObject { ["language"] = selectedLanguage },
                    ["language"]);
                Save();
            }
            // Conflicts from the final merge are still reported even though the merged values were
            // written.
            if (finalMerge.Conflicts.Count > 0) SetConflicts(finalMerge.Conflicts);
            else Conflict = null;
            return true;
        });
        }
        finally
        {
            // Runs even if a later step threw, signalling only what was actually changed; the
            // language is activated only if the profile is still the same.
            if (launchChanged) GameLaunchSettings.NotifyChanged();
            if (languageChanged && session.Profile?.Id == profile.Id) ActivateLanguage();
        }

        // Writes whatever baseline holds when called, since the local function captures the
        // variable, not its value.
        void Save()
        {
            SettingsFileStore.Write(file, JsonSerializer.Serialize(baseline, Json));
        }
    }

    /// <summary>
    /// Every listed name ends up as a key, with null when the serialized object lacks it, so the
    /// result has the six launch and observer keys. DeepClone is needed because a node cannot
    /// belong to two parents.
    /// </summary>
    private static JsonObject Portable(GameLaunchSettings launch, RalroliaSettings observer)
    {
        var result = new JsonObject();
        void Copy<T>(T value, string[] names)
        {
            var serialized = JsonSerializer.SerializeToNode(value, Json)!.AsObject();
            foreach (var name in names) result[name] = serialized[name]?.DeepClone();
        }
        Copy(launch, Launch);
        Copy(observer, Observer);
        return result;
    }

    /// <summary>
    /// The indexer yields null for both a missing key and a null value, so those two cases count as
    /// equal here.
    /// </summary>
    private static bool CastSettingsDiffer(JsonObject left, JsonObject right) =>
        Launch.Concat(Observer)
            .Any(key => !JsonNode.DeepEquals(left[key], right[key]));

    private sealed record LocalSnapshot(
        GameLaunchSettings Launch,
        RalroliaSettings Observer,
        InterfacePreferences Interface,
        JsonObject Local);
    private sealed record PendingUpload(long ExpectedRevision, JsonObject Local, JsonObject Data);

    /// <summary>
    /// Round-trips through JSON: listed names present in values overwrite, a present null sets
    /// null, and everything else keeps the existing value.
    /// </summary>
    private static T ApplyValues<T>(T existing, string[] names, JsonObject values)
    {
        var result = JsonSerializer.SerializeToNode(existing, Json)!.AsObject();
        foreach (var name in names)
        {
            if (values.ContainsKey(name)) result[name] = values[name]?.DeepClone();
        }
        return JsonSerializer.Deserialize<T>(result, Json)!;
    }

    /// <summary>
    /// For each distinct field where accepted and remote agree on presence and value, the baseline
    /// takes the remote value or drops the field; other fields keep their old baseline value.
    /// Example: baseline "de", accepted "en", remote "en" gives "en"; with remote "fr" it stays
    /// "de". The result carries the remote revision.
    /// </summary>
    private static CloudDocument Acknowledge(CloudDocument baseline, CloudDocument remote,
        JsonObject accepted, IEnumerable<string> fields)
    {
        var result = (JsonObject)baseline.Data.DeepClone();
        foreach (var field in fields.Distinct())
        {
            if (accepted.ContainsKey(field) == remote.Data.ContainsKey(field) &&
                JsonNode.DeepEquals(accepted[field], remote.Data[field]))
            {
                if (remote.Data.ContainsKey(field)) result[field] = remote.Data[field]?.DeepClone();
                else result.Remove(field);
            }
        }
        return remote with { Data = result };
    }

    /// <summary>
    /// Field names appear as they are, except language, which is shown translated.
    /// </summary>
    private void SetConflicts(IEnumerable<string> fields)
    {
        Conflict = UiText.T("Persönliche Einstellungen: ") + string.Join(", ",
            fields.Select(field => field == "language" ? UiText.T("Sprache") : field));
    }

    private void WaitForCast()
    {
        Conflict = UiText.T("Persönliche Einstellungen warten bis nach dem Cast.");
    }
}
