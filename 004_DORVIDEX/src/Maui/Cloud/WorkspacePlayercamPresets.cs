/*
 * Ties playercam preset calls to one captured snapshot of workspace id, account scope, data
 * directory, revision and manage right, then lists or deletes presets on the server under that
 * workspace path. Current and Player recheck the snapshot and fail once the store or session has
 * moved on.
 */
using DORVIDEX.Contracts;
using DORVIDEX.Local;
namespace DORVIDEX.Maui.Cloud;
/// Exact Workspace/current account/local workspace snapshot captured before display or request.
public sealed record WorkspacePlayercamPresets(Guid Workspace,string AccountScope,string Directory,long Revision,bool CanManage)
{
 /// <summary>
 /// Null without a current workspace or authorization scope; CanManage needs a writable store plus
 /// Editor or Manager in both the sync metadata and the account's workspace list.
 /// </summary>
 public static WorkspacePlayercamPresets? Capture(CloudSession cloud,WorkspaceSync sync,CastLibraryStore store)=>
  store.InCurrentWorkspace(()=>sync.Current is {} workspace && CastEditorSession.CapturePlayercamAuthorizationScope(cloud,sync) is {} scope?
   new WorkspacePlayercamPresets(workspace.Id,scope,store.DataDirectory,store.WorkspaceRevision,
    !store.WorkspaceReadOnly && sync.CurrentMetadata?.Role is "Editor" or "Manager" &&
     cloud.Workspaces.Any(value=>value.Id==workspace.Id && value.Role is "Editor" or "Manager")):null);
 public string Path=>$"workspaces/{Workspace}/playercam-presets";
 /// <summary>
 /// Record equality compares all five captured values against a fresh capture.
 /// </summary>
 public bool Current(CloudSession cloud,WorkspaceSync sync,CastLibraryStore store)=>this==Capture(cloud,sync,store);
 /// <summary>
 /// Take(2) makes a duplicated Steam id match nothing, as does a coach.
 /// </summary>
 public CastPlayer? Player(CastLibraryStore store,string? steam)=>store.InCurrentWorkspace(()=>
  store.WorkspaceRevision==Revision && store.DataDirectory==Directory && steam is {Length:17} &&
  steam.All(char.IsAsciiDigit) && store.Load().Players.Where(player=>player.SteamId==steam).Take(2).ToArray() is [{IsCoach:false} player]?player:null);
 /// <summary>
 /// Deletes one preset; once the server accepted, commit applies the local removal and its result
 /// is returned. A refused request throws.
 /// </summary>
 public async Task<bool> RevokeAsync(CloudSession cloud,Guid id,Func<bool> commit,CancellationToken cancel)
 {
  using var response=await cloud.Api.Send(HttpMethod.Delete,$"{Path}/{id}",null,cancel);
  return commit();
 }
 public async Task<Dictionary<string,CloudPlayercam>?> ListAsync(CloudSession cloud,CancellationToken cancel)
 {
  var values=await cloud.Api.Get<CloudPlayercam[]>(Path,cancel);
  // One malformed or duplicated entry rejects the whole list.
  if(values is null || values.Any(camera=>!camera.IsPlayerPreset || camera.Id==Guid.Empty || camera.SteamId is not {Length:17} || !camera.SteamId.All(char.IsAsciiDigit)) ||
   values.DistinctBy(camera=>camera.Id).Count()!=values.Length || values.DistinctBy(camera=>camera.SteamId).Count()!=values.Length)throw new InvalidDataException();
  // Expired presets are dropped; keying by SteamId cannot collide after the uniqueness check.
  return values.Where(camera=>camera.ExpiresAt>DateTimeOffset.UtcNow).ToDictionary(camera=>camera.SteamId);
 }
}
