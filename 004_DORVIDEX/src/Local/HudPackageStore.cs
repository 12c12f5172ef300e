/*
 * Keeps HUD packages on disk under a "hud-packages" folder laid out as id/version/hud.json with
 * the served files in wwwroot, and mirrors them in memory keyed by "id/version". The constructor
 * rebuilds that state from disk. Install unpacks a zip into a staging folder, validates it and
 * moves it into place. Callers take a use token with BeginUse and release it with EndUse, and
 * versions holding a token are not retired. Retiring and Delete archive or remove files, and every
 * change to the shared maps happens under one lock.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DORVIDEX.Local;

/// <summary>Stores installed HUD packages and the versions that are still in use.</summary>
public sealed class HudPackageStore
{
    /// <summary>
    /// Web defaults make property names camelCase and case-insensitive, which is why ReadManifest
    /// rejects names that differ only in case.
    /// </summary>
    static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One limit is applied three times: to the archive file size, to the sum of declared entry
    /// lengths, and to the bytes actually written.
    /// </summary>
    const long MaxBytes=128L*1024*1024;
    /// <summary>
    /// Guards packages, history and uses. RetireUnused expects its caller to hold it.
    /// </summary>
    readonly object gate=new();
    /// <summary>
    /// Versions whose files are on disk, keyed by Key(id, version).
    /// </summary>
    readonly Dictionary<string,InstalledHud> packages=new(StringComparer.Ordinal);
    /// <summary>
    /// Retired versions kept as metadata only, with Directory blanked. They still count for
    /// Compatibility and BeginUse.
    /// </summary>
    readonly Dictionary<string,InstalledHud> history=new(StringComparer.Ordinal);
    readonly string root;
    /// <summary>
    /// Maps each open use token to its Key. A version whose key appears here as a value is not
    /// retired.
    /// </summary>
    readonly Dictionary<Guid,string> uses=[];

    /// <summary>
    /// When unset, HasAccess allows every id.
    /// </summary>
    public Func<string,bool> StartPermission{get;set;}
    /// <summary>
    /// When unset, or when it returns null for an id, the newest version is chosen.
    /// </summary>
    public Func<string,string> SelectedVersion{get;set;}
    public bool HasAccess(string id)=>StartPermission?.Invoke(id)??true;
    public HudCompatibility HostCompatibility{get;}
    /// <summary>
    /// Falls back to history when the version is no longer installed. An unknown version yields an
    /// incompatible result rather than an exception.
    /// </summary>
    public HudCompatibilityResult Compatibility(string id,string version)
    {
        InstalledHud package;
        // The lock covers only the map lookups. The evaluation runs outside it.
        lock(gate) if(!packages.TryGetValue(Key(id,version),out package)) history.TryGetValue(Key(id,version),out package);
        return package is null
            ? new HudCompatibilityResult(false,false,DORVIDEX.Localization.UiText.T("Das gewählte HUD ist nicht installiert."),[],[])
            : HostCompatibility.Evaluate(package.Manifest);
    }
    /// <summary>
    /// Checks the version ListLatest picks. If the selected version is not installed, the id is
    /// absent from that list and the result is false.
    /// </summary>
    public bool MayStart(string id)=>HasAccess(id)&&ListLatest().FirstOrDefault(p=>p.Manifest.Id==id) is {} p&&Compatibility(id,p.Manifest.Version).IsCompatible;
    public bool MayStart(string id,string version)=>HasAccess(id)&&Compatibility(id,version).IsCompatible;
    /// <summary>
    /// Reports access denial first and otherwise the compatibility message, which may be empty text
    /// for a compatible version.
    /// </summary>
    public string StartBlockReason(string id,string version)=>HasAccess(id)?Compatibility(id,version).Message:DORVIDEX.Localization.UiText.T("HUD-Zugriff für neue Ansichten ist gesperrt.");

    public HudPackageStore(string dataDirectory,HudCompatibility compatibility=null)
    {
        // With no compatibility supplied, a default host policy is built.
        HostCompatibility=compatibility??new(null,null,true);
        // Stored as a full path so that the GetDirectoryName comparisons against root elsewhere
        // are exact string matches.
        root=Path.GetFullPath(Path.Combine(dataDirectory,"hud-packages"));
        Directory.CreateDirectory(root);
        // Restores the metadata of archived versions; links are skipped.
        var archive=Path.Combine(root,"_history");
        // Each archived manifest is round-tripped through ReadManifest to revalidate it.
        // Unreadable or invalid files are skipped silently.
        if(Directory.Exists(archive)&&!HasLink(archive))foreach(var f in Directory.EnumerateFiles(archive,"*.json"))
            try{ if(HasLink(f)) continue; var stale=JsonSerializer.Deserialize<InstalledHud>(File.ReadAllText(f),Json); if(stale is null) continue; var staleM=ReadManifest(JsonSerializer.Serialize(stale.Manifest,Json)); history[Key(staleM.Id,staleM.Version)]=stale with{Directory=""}; }
            catch(Exception ex) when(ex is IOException or InvalidDataException or JsonException or ArgumentException){}

        // A depth of 2 reaches root/id/version/hud.json. Reparse points are skipped during
        // enumeration.
        foreach(var file in Directory.EnumerateFiles(root,"hud.json",new EnumerationOptions{RecurseSubdirectories=true,AttributesToSkip=FileAttributes.ReparsePoint,IgnoreInaccessible=true,MaxRecursionDepth=2}))
            try{
                var relative=Path.GetRelativePath(root,file).Replace('\\','/');
                // Exactly three segments are required, so a staging folder's hud.json (two
                // segments) is ignored.
                if(relative.Split('/').Length!=3||!SafeRelative(relative)||HasLink(file)) continue;
                // The folders must match the manifest. A leftover "_removed-…/1.0.0/hud.json"
                // fails here because an id cannot start with an underscore.
                var m=ReadManifest(File.ReadAllText(file)); if(relative!=$"{m.Id}/{m.Version}/hud.json") continue;
                var d=Path.GetDirectoryName(file)!;
                // A version whose entry file is missing is not loaded.
                if(!File.Exists(Path.Combine(d,"wwwroot",m.EntryPoint))) continue;
                packages[Key(m.Id,m.Version)]=new(m,d)
                {
                    Panel=HudPanelSchema.Read(Path.Combine(d,"wwwroot","panel.json"))
                };
            }catch(Exception ex) when(ex is IOException or InvalidDataException or JsonException or ArgumentException){}
    }
    /// <summary>Retires the unused older versions of every installed HUD. Safe if called repeatedly.</summary>
    public void Activate()
    {
        // The ids are copied to an array first because RetireUnused removes entries from packages
        // while this loop runs.
        lock(gate) foreach(var id in packages.Values.Select(p=>p.Manifest.Id).Distinct().ToArray()) RetireUnused(id);
    }
    public IReadOnlyList<InstalledHud> List()
    { lock(gate) return packages.Values.OrderBy(p=>p.Manifest.Id).ThenBy(p=>p.Manifest.Version).ToArray(); }
    /// <summary>
    /// A selected version that is not installed drops the id from the result.
    /// </summary>
    public IReadOnlyList<InstalledHud> ListLatest()=>List().GroupBy(p=>p.Manifest.Id).Select(g=>SelectedVersion?.Invoke(g.Key) is {} selected?g.FirstOrDefault(p=>p.Manifest.Version==selected):Newest(g)).OfType<InstalledHud>().ToArray();
    /// <summary>
    /// Callers pass only non-empty groups, so First cannot fail. Ordering uses HudVersionOrder
    /// rather than string order.
    /// </summary>
    static InstalledHud Newest(IEnumerable<InstalledHud> versions)=>versions.OrderByDescending(p=>p.Manifest.Version,Comparer<string>.Create(CompareVersions)).First();
    /// <summary>
    /// Ignores SelectedVersion and returns null when no version of the id is installed.
    /// </summary>
    public string CurrentVersion(string id)
    { lock(gate) return packages.Values.Where(p=>p.Manifest.Id==id).OrderByDescending(p=>p.Manifest.Version,Comparer<string>.Create(CompareVersions)).FirstOrDefault()?.Manifest.Version; }
    /// <summary>
    /// "active" is true if the token belongs to any version of this id. The trailing "/" in the
    /// prefix stops "foo" from matching "foo-bar".
    /// </summary>
    public HudPackageDocumentState DocumentState(string id,Guid use)
    { lock(gate){var current=packages.Values.Where(p=>p.Manifest.Id==id).OrderByDescending(p=>p.Manifest.Version,Comparer<string>.Create(CompareVersions)).FirstOrDefault();var active=uses.TryGetValue(use,out var v)&&v.StartsWith(id+"/",StringComparison.Ordinal);return new HudPackageDocumentState(current,active);} }
    /// <summary>
    /// Unlike ListLatest, a missing selected version falls back to the newest, so every installed
    /// id stays manageable.
    /// </summary>
    public IReadOnlyList<InstalledHud> ListForManagement()=>List().GroupBy(p=>p.Manifest.Id).Select(g=>(SelectedVersion?.Invoke(g.Key) is {} selected?g.FirstOrDefault(p=>p.Manifest.Version==selected):null)??Newest(g)).ToArray();
    /// <summary>
    /// DistinctBy keeps the first occurrence, so a history record wins when a key is in both maps.
    /// That happens when a retired version's files could not be deleted.
    /// </summary>
    internal IReadOnlyList<InstalledHud> KnownVersions() { lock(gate)return history.Values.Concat(packages.Values).DistinctBy(p=>Key(p.Manifest.Id,p.Manifest.Version)).ToArray(); }
    /// <summary>
    /// Retired versions from history are accepted so an already-open view can reconnect. The nested
    /// Compatibility call re-enters the same lock, which Monitor allows.
    /// </summary>
    public Guid BeginUse(string id,string version)
    { lock(gate){ if(!packages.ContainsKey(Key(id,version))&&!history.ContainsKey(Key(id,version))) throw new InvalidDataException(DORVIDEX.Localization.UiText.T("Dieses HUD ist nicht mehr installiert. Bitte das aktuelle HUD öffnen.")); var check=Compatibility(id,version); if(!check.IsCompatible) throw new InvalidDataException(check.Message); var token=Guid.NewGuid(); uses[token]=Key(id,version); return token;} }
    public bool HasUse(Guid token) { lock(gate)return uses.ContainsKey(token); }
    /// <summary>
    /// Releasing the last token may retire that version right away. Splitting on "/" recovers the
    /// id because ids cannot contain "/".
    /// </summary>
    public void EndUse(Guid token)
    { lock(gate){ if(uses.Remove(token,out var key)) RetireUnused(key.Split('/')[0]); } }
    /// <summary>
    /// Skip(1) always keeps the newest version. For example, with 1.0.0 in use and 1.1.0 and 2.0.0
    /// installed, 2.0.0 stays, 1.1.0 is archived and deleted, and 1.0.0 waits for EndUse.
    /// </summary>
    void RetireUnused(string id)
    {
        // Keeps the newest version; older versions not in use are archived as metadata and their files are deleted.
        foreach(var old in packages.Values.Where(p=>p.Manifest.Id==id).OrderByDescending(p=>p.Manifest.Version,Comparer<string>.Create(CompareVersions)).ToArray().Skip(1))
            if(!uses.ContainsValue(Key(id,old.Manifest.Version)))
                try{
                    // A failure affects only this version, which stays installed and is retried on
                    // a later call.
                    var archive=Path.Combine(root,"_history");
                    if(HasLink(archive))throw new InvalidDataException(DORVIDEX.Localization.UiText.T("Unsicherer HUD-Verlaufspfad."));
                    Directory.CreateDirectory(archive);var metaPath=Path.Combine(archive,id+"--"+old.Manifest.Version+".json");
                    if(HasLink(metaPath))throw new InvalidDataException(DORVIDEX.Localization.UiText.T("Unsicherer HUD-Verlaufspfad."));
                    // Writes to a temporary file and then replaces the target, so metaPath never
                    // holds a partly written record.
                    var meta=old with{Directory=""};var tmp=metaPath+".tmp";File.WriteAllText(tmp,JsonSerializer.Serialize(meta,Json));File.Move(tmp,metaPath,true);
                    // The history record is added before deletion. The packages entry is removed
                    // only after the directory is gone.
                    history[Key(id,old.Manifest.Version)]=meta;
                    var dir=Path.GetFullPath(old.Directory);
                    // The directory must sit exactly two levels below root, as root/id/version.
                    if(Path.GetDirectoryName(Path.GetDirectoryName(dir))!=root||HasLink(dir)) throw new IOException(DORVIDEX.Localization.UiText.T("Unsicherer HUD-Pfad."));
                    CheckTree(dir);Directory.Delete(dir,true);packages.Remove(Key(id,old.Manifest.Version));
                }catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or InvalidDataException){}
    }

    /// <summary>Resolves a logo only under the current HUD's wwwroot; returns null otherwise.</summary>
    public string LogoPath(InstalledHud package)
    { var l=package.Manifest.Logo; return l is null||Resolve(package.Manifest.Id,package.Manifest.Version,l) is null?null:package.UrlPath+l; }
    /// <summary>Compares HUD versions.</summary>
    internal static int CompareVersions(string left,string right)
        => DORVIDEX.Contracts.HudVersionOrder.Compare(left,right);
    /// <summary>Deletes all versions with the expected version snapshot. All paths were validated before use.</summary>
    public bool Delete(string id,IReadOnlyCollection<string> expectedVersions)
    {
        lock(gate){
            // Checked before id is combined into a path.
            if(!Regex.IsMatch(id,"^[a-z][a-z0-9-]{0,63}$")) throw new InvalidDataException(DORVIDEX.Localization.UiText.T("Ungültige HUD-ID."));
            var owned=packages.Values.Where(p=>p.Manifest.Id==id).ToArray();
            // The caller's version set must equal the installed set exactly. Expecting {1.0.0}
            // while 1.0.0 and 1.1.0 are installed throws, and so does an id with no installed
            // versions.
            if(owned.Length==0||!owned.Select(p=>p.Manifest.Version).ToHashSet(StringComparer.Ordinal).SetEquals(expectedVersions))
                throw new InvalidDataException(DORVIDEX.Localization.UiText.T("Die installierten Versionen haben sich geändert. Bitte erneut löschen."));
            var directory=Path.GetFullPath(Path.Combine(root,id));
            // The folder is renamed into a quarantine name under root first, so the id folder
            // disappears in one step before any files are removed.
            var quarantine=Path.GetFullPath(Path.Combine(root,$"_removed-{Guid.NewGuid():N}"));
            if(Path.GetDirectoryName(directory)!=root||Path.GetDirectoryName(quarantine)!=root||HasLink(directory)) throw new InvalidDataException(DORVIDEX.Localization.UiText.T("Unsicherer HUD-Pfad."));CheckTree(directory);
            Directory.Move(directory,quarantine);
            foreach(var package in owned) packages.Remove(Key(id,package.Manifest.Version));
            // Every open token for the id is dropped. HasUse then reports false for those tokens.
            foreach(var use in uses.Where(p=>p.Value.StartsWith(id+"/",StringComparison.Ordinal)).Select(p=>p.Key).ToArray()) uses.Remove(use);
            foreach(var stale in history.Where(p=>p.Value.Manifest.Id==id).ToArray())
            {
                // Archived metadata files for the id are removed as well, so the constructor will
                // not restore them.
                history.Remove(stale.Key);var staleMeta=Path.Combine(root,"_history",id+"--"+stale.Value.Manifest.Version+".json");
                if(File.Exists(staleMeta)&&!HasLink(staleMeta)) File.Delete(staleMeta);
            }
            // A false result means in-memory state is already gone but the quarantine folder
            // remains. The constructor skips that folder because its name fails the id check.
            try{CheckTree(quarantine);Directory.Delete(quarantine,true);return true;}
            catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){return false;}
        }
    }
    /// <summary>
    /// Walks the whole tree recursively and throws IOException on the first reparse point. It is
    /// run before any recursive delete.
    /// </summary>
    static void CheckTree(string directory)
    {
        if((File.GetAttributes(directory)&FileAttributes.ReparsePoint)!=0) throw new IOException(DORVIDEX.Localization.UiText.T("Verknüpfungen im HUD-Ordner verhindern das Löschen."));
        foreach(var entry in Directory.EnumerateFileSystemEntries(directory))
        {
            var attributes=File.GetAttributes(entry);
            if((attributes&FileAttributes.ReparsePoint)!=0) throw new IOException(DORVIDEX.Localization.UiText.T("Verknüpfungen im HUD-Ordner verhindern das Löschen."));
            if((attributes&FileAttributes.Directory)!=0) CheckTree(entry);
        }
    }
    /// <summary>
    /// Validates everything in the archive before anything is moved into the package tree. Any
    /// failure throws, and staging is cleaned up in finally.
    /// </summary>
    public InstalledHud Install(string archivePath,IProgress<HudPackageInstallProgress> progress=null,CancellationToken cancellationToken=default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(new(DORVIDEX.Localization.UiText.T("Paket prüfen"),0,null));
        // The size check runs before the lock. A missing archive throws FileNotFoundException from
        // FileInfo.Length.
        if(new FileInfo(archivePath).Length>MaxBytes) throw new InvalidDataException(DORVIDEX.Localization.UiText.T("HUD-Paket ist zu groß (maximal 128 MiB)."));
        lock(gate){
            cancellationToken.ThrowIfCancellationRequested();
            // A new staging name under root for each call.
            var staging=Path.Combine(root,"_install-"+Guid.NewGuid().ToString("N"));
            try{
                using var archive=ZipFile.OpenRead(archivePath);
                if(archive.Entries.Count>4096)throw new InvalidDataException(DORVIDEX.Localization.UiText.T("Zu viele Paketdateien."));
                // Names are compared ignoring case, so entries that differ only in case, or a
                // "dir/" entry next to a file "dir", count as duplicates.
                long declared=0L;var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach(var sourceEntry in archive.Entries)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string sourceName=sourceEntry.FullName.TrimEnd('/');
                    // The upper 16 bits of ExternalAttributes hold the Unix mode. File type 0xA000
                    // is a symbolic link.
                    if(!SafeRelative(sourceName)||!names.Add(sourceName)||((sourceEntry.ExternalAttributes>>16)&0xF000)==0xA000)
                        throw new InvalidDataException(DORVIDEX.Localization.UiText.T("Ungültiger oder doppelter Paketpfad."));
                    // checked turns overflow of the running total into an exception instead of a
                    // wrapped value.
                    declared=checked(declared+sourceEntry.Length);if(declared>MaxBytes)throw new InvalidDataException(DORVIDEX.Localization.UiText.T("Entpacktes HUD ist zu groß."));
                }
                // The manifest must sit at the archive root and be at most 16 KiB.
                var manifestEntry=archive.GetEntry("hud.json")??throw new InvalidDataException("hud.json fehlt.");if(manifestEntry.Length>16*1024)throw new InvalidDataException(DORVIDEX.Localization.UiText.T("Manifest ist zu groß."));
                string packageManifestJson;
                using(var metaReader=new StreamReader(manifestEntry.Open()))packageManifestJson=metaReader.ReadToEnd();
                // A manifest that is not a JSON object is treated as a signed legacy file. The
                // bytes returned by LhmPackage.Verify, checked against the "key" entry, become the
                // manifest JSON.
                bool legacyCandidate=!packageManifestJson.TrimStart().StartsWith('{');
                if(legacyCandidate){var key=archive.GetEntry("key");if(key is null||key.Length>16*1024)throw new InvalidDataException(DORVIDEX.Localization.UiText.T("Ungültige LHM-/JT-Signatur oder öffentlicher Schlüssel."));using var keyReader=new StreamReader(key.Open());packageManifestJson=Encoding.UTF8.GetString(LhmPackage.Verify(packageManifestJson,keyReader.ReadToEnd(),"hud.json"));}
                using var document=JsonDocument.Parse(packageManifestJson);var manifestRoot=document.RootElement;
                // LHM metadata means there is no apiVersion property in any casing and there is a
                // "game" property, matched case-sensitively.
                bool lhmMetadata=!manifestRoot.EnumerateObject().Any(p=>p.Name.Equals("apiVersion",StringComparison.OrdinalIgnoreCase))&&manifestRoot.TryGetProperty("game",out _);
                if(legacyCandidate&&!lhmMetadata)throw new InvalidDataException(DORVIDEX.Localization.UiText.T("Ungültiges LHM-Manifest."));
                // The first existing thumbnail in this order is used, or null if none exists.
                var icon=new[]{"thumb.png","thumb.jpg","thumb.jpeg","thumb.webp"}.FirstOrDefault(name=>archive.GetEntry(name)is not null);
                var manifest=ReadManifest(lhmMetadata?LhmPackage.Manifest(packageManifestJson,icon):packageManifestJson);
                // Non-LHM packages must declare format version 2.
                if(manifest.Runtime!="lhm"&&manifest.FormatVersion!=2)throw new InvalidDataException(DORVIDEX.Localization.UiText.T("Dieses neue HUD-Paket hat keine SDK-Kennzeichnung. Bitte mit dem aktuellen SDK neu packen. Bereits installierte HUDs bleiben nutzbar."));
                var compat=HostCompatibility.Evaluate(manifest); if(!compat.IsCompatible) throw new InvalidDataException(compat.Message);
                // Downgrades are refused. Reinstalling the same version is caught by the folder
                // check below.
                if(packages.Values.Any(p=>p.Manifest.Id==manifest.Id&&CompareVersions(p.Manifest.Version,manifest.Version)>0))
                    throw new InvalidDataException(DORVIDEX.Localization.UiText.T("Eine neuere Version dieses HUDs ist bereits installiert. Verwende die aktuelle Installation."));
                var final=Path.Combine(root,manifest.Id,manifest.Version);
                if(Directory.Exists(final))throw new InvalidDataException(DORVIDEX.Localization.UiText.T("Diese HUD-Version ist bereits installiert. Neue Version verwenden."));
                if(HasLink(Path.GetDirectoryName(final)!))throw new InvalidDataException(DORVIDEX.Localization.UiText.T("Verknüpfungen sind im Paketordner nicht erlaubt."));
                Directory.CreateDirectory(staging);
                long written=0;var buffer=new byte[80*1024];progress?.Report(new(DORVIDEX.Localization.UiText.T("Paket entpacken"),0,declared));
                foreach(var entry in archive.Entries)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // LHM archives are unpacked under wwwroot. Other archives map directly onto
                    // the version folder. Names were already checked by SafeRelative, so the paths
                    // stay inside staging.
                    var destination=Path.Combine(staging,lhmMetadata?"wwwroot":"",entry.FullName.Replace('/',Path.DirectorySeparatorChar));
                    if(entry.FullName.EndsWith('/')) Directory.CreateDirectory(destination);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                        using var input=entry.Open();using var output=new FileStream(destination,FileMode.CreateNew);
                        // Actual decompressed bytes are counted, so an archive whose declared
                        // lengths understate its content still stops at the limit.
                        for(int n;(n=input.Read(buffer))!=0;){cancellationToken.ThrowIfCancellationRequested();written+=n;if(written>MaxBytes)throw new InvalidDataException(DORVIDEX.Localization.UiText.T("Entpacktes HUD ist zu groß."));output.Write(buffer,0,n);progress?.Report(new(DORVIDEX.Localization.UiText.T("Paket entpacken"),written,declared));}
                    }
                }
                if(lhmMetadata)
                {
                    // A converted hud.json is written so that the constructor can later reload LHM
                    // packages through ReadManifest.
                    File.WriteAllText(Path.Combine(staging,"hud.json"),JsonSerializer.Serialize(manifest,Json));
                    LhmPackage.NormalizePanel(Path.Combine(staging,"wwwroot","panel.json"));
                }
                if(!File.Exists(Path.Combine(staging,"wwwroot",manifest.EntryPoint))) throw new InvalidDataException(DORVIDEX.Localization.UiText.T("HUD-Einstiegsdatei fehlt."));
                if(manifest.Logo is not null&&!File.Exists(Path.Combine(staging,"wwwroot",manifest.Logo)))throw new InvalidDataException(DORVIDEX.Localization.UiText.T("HUD-Logo fehlt im Paket."));
                if(manifest.Runtime=="lhm")LhmPackage.ValidateSignedFiles(staging,cancellationToken);
                var panelUi=HudPanelSchema.Read(Path.Combine(staging,"wwwroot","panel.json"));
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new("Installation abschließen",0,null));
                Directory.CreateDirectory(Path.GetDirectoryName(final)!);
                // Retries the move on IOException while the target does not exist. Attempts 0
                // through 9 wait 200 ms each, and the eleventh failure propagates. Cancellation
                // ends the wait early.
                for(int attempt=0;;attempt++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try{Directory.Move(staging,final);break;}
                    catch(IOException) when(attempt<10&&!Directory.Exists(final))
                    {
                        if(cancellationToken.WaitHandle.WaitOne(200)) cancellationToken.ThrowIfCancellationRequested();
                    }
                }
                // After registering the new version, older unused versions are retired
                // immediately.
                var installed=new InstalledHud(manifest,final)
                {
                    Panel=panelUi
                };packages.Add(Key(manifest.Id,manifest.Version),installed);RetireUnused(manifest.Id);return installed;
            }
            finally{if(Path.GetDirectoryName(Path.GetFullPath(staging))==root&&Directory.Exists(staging))Directory.Delete(staging,true);}
        }
    }
    /// <summary>Resolves only a file under a matching HUD directory; never accepts an absolute path or ../.</summary>
    public string Resolve(string id,string version,string path)
    {
        // Only installed versions resolve. Retired history entries return null.
        lock(gate){
            // An empty path means the manifest's entry point.
            if(!packages.TryGetValue(Key(id,version),out var package))return null;path=string.IsNullOrEmpty(path)?package.Manifest.EntryPoint:path;
            // SafeRelative rejects absolute paths: a leading "/" gives an empty segment, and
            // backslashes and colons fail the character set.
            if(!SafeRelative(path))return null;
            string file=Path.Combine(package.Directory,"wwwroot",path.Replace('/',Path.DirectorySeparatorChar));
            return File.Exists(file)&&!HasLink(file)?file:null;
        }
    }
    public InstalledHud ResolveSubview(string id,string version,string path)
    {
        // The route matches after a trailing "/" is trimmed. A null path never matches.
        lock(gate)return packages.TryGetValue(Key(id,version),out var p)&&p.Manifest.Subviews.Any(v=>v.Route==path?.TrimEnd('/'))?p:null;
    }
    /// <summary>
    /// Walks from path up to root itself, stopping once it is shorter than root, and checks only
    /// the components that exist. For root/id/1.0.0 it checks that folder, root/id and root.
    /// </summary>
    bool HasLink(string path)
    {
        for(string c=path;c is not null&&c.Length>=root.Length;c=Path.GetDirectoryName(c))
            if((File.Exists(c)||Directory.Exists(c))&&(File.GetAttributes(c)&FileAttributes.ReparsePoint)!=0) return true;
        return false;
    }
    /// <summary>
    /// Ids and versions cannot contain "/", so the key splits back unambiguously.
    /// </summary>
    static string Key(string id,string version)=>$"{id}/{version}";
    static bool SafeRelative(string path)
    {
        // Each segment must be non-empty, must not be "." or "..", must not end in a dot or space,
        // and must use a restricted character set. Reserved device names are refused even with an
        // extension, so "nul.txt" fails while "console" passes.
        if(path.Length==0||path.Length>=240) return false;
        // Reject device names and unexpected characters.
        return path.Split('/').All(part=>part.Length>0&&part!="."&&part!=".."&&!part.EndsWith('.')&&!part.EndsWith(' ')&&
            Regex.IsMatch(part,"^[a-zA-Z0-9_.$+@ -]+$")&&!Regex.IsMatch(part,"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9]) *($|\\.)",RegexOptions.IgnoreCase));
    }
    /// <summary>
    /// Duplicate property names that differ only in case are rejected at the top level and inside
    /// requirements, since the case-insensitive deserializer would map both onto one property. A
    /// root that is not an object also fails.
    /// </summary>
    HudPackageManifest ReadManifest(string json)
    { using(var raw=JsonDocument.Parse(json)){Unique(raw.RootElement);foreach(var e in raw.RootElement.EnumerateObject()) if(e.Name.Equals("requirements",StringComparison.OrdinalIgnoreCase)&&e.Value.ValueKind!=JsonValueKind.Null)Unique(e.Value);}
      var m=JsonSerializer.Deserialize<HudPackageManifest>(json,Json)??throw new InvalidDataException(DORVIDEX.Localization.UiText.T("Ungültiges Manifest."));
      if(m.ReleaseNotes is not null&&(m.ReleaseNotes.Length>8000||m.ReleaseNotes.Any(c=>char.IsControl(c)&&c is not('\t' or '\n'or '\r'))))throw new InvalidDataException(DORVIDEX.Localization.UiText.T("Patchnotes dürfen höchstens 8000 Zeichen und keine ungültigen Steuerzeichen enthalten."));
      if(m.InfoUrl is not null&&!HudPackageManifest.ValidInfoUrl(m.InfoUrl))throw new InvalidDataException(DORVIDEX.Localization.UiText.T("Die Info-URL muss eine vollständige HTTP- oder HTTPS-Adresse ohne Zugangsdaten sein (maximal 2048 Zeichen)."));
      var routes=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      // Every subview needs a name of 1 to 100 characters and a route under "views/" whose
      // segments are lowercase and start with a letter, unique ignoring case. "views/stats" passes
      // and "views/Stats" fails.
      if(m.Subviews is null||m.Subviews.Any(v=>v is not {Name.Length:>0 and <=100}||v.Route is not{}||!v.Route.StartsWith("views/",StringComparison.Ordinal)||!SafeRelative(v.Route)||v.Route.Split('/').Any(p=>!Regex.IsMatch(p,"^[a-z][a-z0-9-]*$"))||!routes.Add(v.Route)))
          throw new InvalidDataException(DORVIDEX.Localization.UiText.T("Subviews benötigen eindeutige lokale Routen unter views/ und einen Namen."));
      static void Unique(JsonElement value){ if(value.ValueKind!=JsonValueKind.Object||value.EnumerateObject().Select(p=>p.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=value.EnumerateObject().Count())throw new InvalidDataException(DORVIDEX.Localization.UiText.T("Ungültiges Manifest.")); }
      if(m.OutlineColors is {} oce&&!oce.IsValid)throw new InvalidDataException(DORVIDEX.Localization.UiText.T("Outline-Farben müssen CT und T als #RRGGBB enthalten."));
      if(m.Logo is not null&&(!SafeRelative(m.Logo)||!new[]{".png",".jpg",".jpeg",".webp"}.Contains(Path.GetExtension(m.Logo),StringComparer.OrdinalIgnoreCase)))throw new InvalidDataException(DORVIDEX.Localization.UiText.T("HUD-Logo muss eine lokale PNG-, JPEG- oder WebP-Datei unter wwwroot sein."));
      // The version must look like "1.2.0" or "1.2.0-beta1". The entry point must be exactly
      // index.html.
      if(!Regex.IsMatch(m.Id??"","^[a-z][a-z0-9-]{0,63}$")||!Regex.IsMatch(m.Version??"","^[0-9]+\\.[0-9]+\\.[0-9]+(-[a-z0-9-]+)?$")||m.Name is not{Length:>0 and <=100}||m.ApiVersion<1||m.Runtime is not("blazor-wasm"or "web"or "lhm")||m.EntryPoint!="index.html")
          throw new InvalidDataException(DORVIDEX.Localization.UiText.T("HUD-Paketformat oder API-Version wird nicht unterstützt."));
      // Host-specific checks run last, after all format checks here have passed.
      HudCompatibility.ValidateManifest(m);
      return m;
    }
}
