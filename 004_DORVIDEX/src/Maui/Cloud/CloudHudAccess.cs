/*
 * Links locally installed HUD packages to cloud HUDs and gates them by cloud entitlements. Select
 * loads, per signed-in user, a JSON map from package id to cloud HUD id and a DPAPI-protected
 * grant cache, then registers Allowed as the package store's start check. InstallLatest downloads
 * the newest approved release, checks its hash, manifest version and package ownership, installs
 * it and records the mapping through Track. Refresh reloads grants and, while nothing is running,
 * deletes tracked packages that have lost every approved grant. One lock object guards the map,
 * grants and workspace fields.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using DORVIDEX.Contracts;
using DORVIDEX.Localization;
using DORVIDEX.ApiClient;
using DORVIDEX.Live.Client;
using DORVIDEX.Local;

namespace DORVIDEX.Maui.Cloud;

public sealed class CloudHudAccess(CloudSession session,LocalRuntime runtime,DesktopOverlay overlay,string? dataDirectory=null){
  /// <summary>
  /// Refresh always writes SelectedVersions as null.
  /// </summary>
  public sealed record PermissionCache(string User,CloudGrant[] Grants,Guid[] Accessible,Dictionary<string,string>? SelectedVersions);
  readonly CloudSession cloudSession=session;readonly LocalRuntime localRuntime=runtime;readonly DesktopOverlay desktopOverlay=overlay;readonly object gate=new();readonly string root=dataDirectory??LocalSettings.DefaultDirectory;Dictionary<string,Guid> packages=[];CloudGrant[] grants=[];HashSet<Guid> accessible=[];Guid workspace,personal;string? user;string Provenance=>Path.Combine(root,"cloud-hud-provenance.json");string Cache=>Path.Combine(root,"cloud-hud-access.bin");
  /// <summary>
  /// Grants and the package map are reset and reloaded only when the profile id differs from the
  /// last one seen; the same user keeps its in-memory state.
  /// </summary>
  public void Select(Guid selected){lock(gate){workspace=selected;if(user!=cloudSession.Profile.Id){user=cloudSession.Profile.Id;grants=[];accessible=[];
  packages=File.Exists(Provenance)?JsonSerializer.Deserialize<Dictionary<string,Guid>>(File.ReadAllText(Provenance))!:[];
  // A cache from another user is ignored, and so is an unreadable or malformed one, which leaves
  // grants empty until Refresh.
  try{if(File.Exists(Cache)){var c=JsonSerializer.Deserialize<PermissionCache>(ProtectedData.Unprotect(File.ReadAllBytes(Cache),null,DataProtectionScope.CurrentUser));if(c?.User==user){grants=c.Grants;accessible=[.. c.Accessible];}}}catch(Exception ex) when (ex is CryptographicException or JsonException or IOException){}}
  // First throws if the session has no personal workspace. Any cached accessible set is replaced
  // by the session's current workspaces. An InvalidOperationException from the store is swallowed,
  // and the ConfigurePackages callback still applies to stores configured later.
  personal=cloudSession.Workspaces.First(w=>w.Personal).Id;accessible=[.. cloudSession.Workspaces.Select(w=>w.Id)];localRuntime.ConfigurePackages=Configure;try{Configure(localRuntime.HudPackages);}catch(InvalidOperationException){}}}
  void Configure(HudPackageStore store){store.StartPermission=Allowed;store.SelectedVersion=null;}
  /// <summary>
  /// Packages missing from the map start freely. A mapped package needs an approved grant in the
  /// personal or selected workspace. For example, a grant approved only in a third workspace
  /// returns false.
  /// </summary>
  public bool Allowed(string package){lock(gate)return accessible.Contains(workspace)&&(!packages.TryGetValue(package,out var hud)||grants.Any(g=>g.HudId==hud&&g.Approved&&(g.WorkspaceId==personal||g.WorkspaceId==workspace)&&accessible.Contains(g.WorkspaceId)));}
  /// <summary>
  /// The ids are copied under the lock so the store listing runs outside it.
  /// </summary>
  public bool IsInstalled(Guid hud,string version){string[] packageIds;lock(gate)packageIds=[.. packages.Where(p=>p.Value==hud).Select(p=>p.Key)];try{return localRuntime.HudPackages.List().Any(p=>p.Manifest.Version==version&&packageIds.Contains(p.Manifest.Id));}catch(InvalidOperationException){return false;}}
  public Guid? FindCloudHud(string packageId){lock(gate)return packages.TryGetValue(packageId,out var hud)?hud:null;}
  /// <summary>
  /// Throws when the selected workspace has no approved release for this HUD.
  /// </summary>
  public async Task<CloudRelease> Latest(Guid hud,CancellationToken cancel){return (await cloudSession.Api.Get<CloudRelease[]>($"workspaces/{workspace}/hud-releases",cancel)).Where(r=>r.HudId==hud&&r.State=="approved").MaxBy(r=>r.Version,HudVersionOrder.Comparer)??throw new InvalidOperationException(UiText.T("Für dieses Cloud-HUD liegt keine freigegebene Version vor."));}
  public async Task<InstalledHud> InstallLatest(Guid hud,IProgress<TransferProgress>? transfer,IProgress<HudPackageInstallProgress>? progress,CancellationToken cancel){
    // The workspace is captured first, so a switch during any await cancels the install instead of
    // mixing workspaces.
    Guid expected;lock(gate)expected=workspace;await cloudSession.Refresh(cancel,false);var release=await Latest(hud,cancel);await localRuntime.StartAsync();lock(gate){if(workspace!=expected)throw new OperationCanceledException(UiText.T("Workspace wurde gewechselt."));}
    // An installed version equal to or newer than the release is returned without downloading.
    // SingleOrDefault throws if two latest packages map to this HUD.
    var latest=localRuntime.HudPackages.ListLatest().SingleOrDefault(p=>FindCloudHud(p.Manifest.Id)==hud);if(latest is not null&&HudVersionOrder.Compare(latest.Manifest.Version,release.Version)>=0)return latest;
    var path=Path.Combine(Path.GetTempPath(),"dorvidex-hud-download-"+Guid.NewGuid().ToString("N")+".souhud");
    try{
      // The hash is compared case-insensitively, and a mismatch aborts before the file is opened
      // as an archive.
      using var response=await cloudSession.Api.SendTransfer(System.Net.Http.HttpMethod.Get,$"workspaces/{expected}/releases/{release.Id}/package",null,cancel);await using(var source=await response.Content.ReadAsStreamAsync(cancel))await using(var output=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None,81920,FileOptions.Asynchronous)){if(!string.Equals(await TransferStreams.CopyAndHashAsync(source,output,response.Content.Headers.ContentLength,transfer,cancel),release.Hash,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException(UiText.T("Die Prüfsumme des Pakets stimmt nicht. Das HUD wurde nicht installiert."));}
      // Ownership is checked before installing, so a package id tied to another cloud HUD is never
      // overwritten.
      using(var archive=ZipFile.OpenRead(path)){var manifest=archive.GetEntry("hud.json")?.Open()??throw new InvalidDataException(UiText.T("HUD-Manifest fehlt."));using var document=JsonDocument.Parse(manifest);var packageId=document.RootElement.GetProperty("id").GetString()!;if(document.RootElement.GetProperty("version").GetString()!=release.Version)throw new InvalidDataException(UiText.T("Die Paketversion stimmt nicht mit der Veröffentlichung überein."));lock(gate){if(workspace!=expected)throw new OperationCanceledException(UiText.T("Workspace wurde gewechselt."));if(packages.TryGetValue(packageId,out var owner)&&owner!=hud)throw new InvalidDataException(UiText.T("Diese Paketkennung gehört zu einem anderen Cloud-HUD."));}}
      cancel.ThrowIfCancellationRequested();var installed=await Task.Run(()=>localRuntime.HudPackages.Install(path,progress,cancel),cancel);Track(installed.Manifest.Id,hud);
      return installed;
    }finally{if(File.Exists(path))File.Delete(path);}
  }
  /// <summary>
  /// The map file is written to a temporary file and moved over the old one. The field is swapped
  /// only after that, so a failed write leaves the in-memory map unchanged.
  /// </summary>
  public void Track(string package,Guid hud){lock(gate){if(packages.TryGetValue(package,out var existing)){if(existing!=hud)throw new InvalidDataException(UiText.T("Diese Paketkennung gehört zu einem anderen Cloud-HUD."));return;}var next=new Dictionary<string,Guid>(packages){[package]=hud};var temp=Provenance+".tmp";File.WriteAllText(temp,JsonSerializer.Serialize(next));File.Move(temp,Provenance,true);packages=next;}}
  public async Task Refresh(CancellationToken cancel){
    // Workspaces are queried one after another, and a failed request leaves the previous grants in
    // place.
    var all=new List<CloudGrant>();foreach(var workspace in cloudSession.Workspaces)all.AddRange(await cloudSession.Api.Get<CloudGrant[]>($"workspaces/{workspace.Id}/hud-entitlements",cancel));
    // DistinctBy keeps the first grant seen for each HUD and workspace pair.
    lock(gate){grants=[.. all.DistinctBy(g=>(g.HudId,g.WorkspaceId))];accessible=[.. cloudSession.Workspaces.Select(w=>w.Id)];
    // The cache is encrypted for the current Windows user and replaced through a temporary file;
    // without DPAPI (other systems) it is kept in memory only.
    if(OperatingSystem.IsWindows()){var cache=ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(new PermissionCache(user!,grants,[.. accessible],null)),null,DataProtectionScope.CurrentUser);var tempFile=Cache+".tmp";File.WriteAllBytes(tempFile,cache);File.Move(tempFile,Cache,true);}
    // Pruning is skipped while HUDs are connected, the overlay runs, or the store cannot be
    // obtained.
    if(localRuntime.ConnectedHuds!=0||desktopOverlay.Running)return;HudPackageStore store;try{store=localRuntime.HudPackages;}catch(InvalidOperationException){return;}
    // An approved grant in any accessible workspace keeps a package, which is broader than
    // Allowed. The map entry stays after its versions are deleted.
    foreach(var pair in packages)if(!grants.Any(g=>g.HudId==pair.Value&&g.Approved&&accessible.Contains(g.WorkspaceId))){var versions=store.List().Where(p=>p.Manifest.Id==pair.Key).Select(p=>p.Manifest.Version).ToArray();if(versions.Length>0)store.Delete(pair.Key,versions);}}
  }
}
