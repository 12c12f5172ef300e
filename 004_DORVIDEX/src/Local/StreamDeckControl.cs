/*
 * Answers a Stream Deck client with a snapshot of HUD packages, live players, library data, the
 * active match, the camera and observer state and live telemetry, and it carries out the deck's
 * commands. ExecuteAsync removes duplicate commands by their Id and runs one command at a time
 * behind a single-permit semaphore. It then hands each command to ApplyAsync, which either patches
 * HUD panel state, drives the observer, opens a HUD view, or edits the active match through
 * ApplyMatch. Workspace() ties a random id to the current library data directory. Snapshots and
 * commands carry that id, so a directory change makes older ones fail. Bomb-timer state is kept
 * between snapshots under its own lock.
 */
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using DORVIDEX.Contracts;
using DORVIDEX.Live;
using DORVIDEX.Live.Client;
using DORVIDEX.Live.Contracts;
using DORVIDEX.Localization;
namespace DORVIDEX.Local;
public sealed partial class StreamDeckControl(
 HudPackageStore packages,
 HudPanelStore panels,
 CastLibraryStore library,
 LiveStateStore live,
 HlaeCameraControl camera,
 HudConnections connections,
 RalroliaController ralrolia,
 HudOverlayOutput overlay,
 DORVIDEX.Live.Client.LocalSettings settings,
 HudViewStore hudViews,
 HudViewManager hudManager)
{
 readonly HudPackageStore packages=packages;readonly HudPanelStore panels=panels;
 readonly CastLibraryStore library=library;readonly LiveStateStore live=live;
 readonly HlaeCameraControl camera=camera;readonly HudConnections connections=connections;
 readonly RalroliaController ralrolia=ralrolia;
 readonly HudOverlayOutput overlay=overlay;
 readonly DORVIDEX.Live.Client.LocalSettings settings=settings;
 readonly HudViewStore hudViews=hudViews;
 readonly HudViewManager hudManager=hudManager;
 readonly object commandGate=new();
 /// <summary>
 /// One permit, so across all command types only one ApplyAsync runs at a time; duplicates of a
 /// running command wait on its task rather than on this semaphore.
 /// </summary>
 readonly SemaphoreSlim cameraCommands=new(1,1);
 /// <summary>
 /// Guards the workspace directory and id pair, plus the completed, pending and used collections
 /// that ExecuteAsync reads and changes together.
 /// </summary>
 readonly object contextGate=new();
 /// <summary>
 /// Finished commands by Id, stored with their fingerprint key so a replay returns the same reply.
 /// Failure replies are stored here too.
 /// </summary>
 readonly Dictionary<Guid,(string Key,DeckReply Reply)> completed=[];
 /// <summary>
 /// Commands that are still running, so a second request with the same Id awaits the same task
 /// instead of running again.
 /// </summary>
 readonly Dictionary<Guid,(string Key,Task<DeckReply> Work)> pending=[];
 /// <summary>
 /// Ids of completed commands in the order they finished; this queue is what limits the size of
 /// completed.
 /// </summary>
 readonly Queue<Guid> used=new();
 /// <summary>
 /// Last data directory seen by Workspace(); when the library reports a different one, a fresh
 /// workspaceId is created.
 /// </summary>
 string? workspaceDirectory;
 string workspaceId=Guid.NewGuid().ToString("N");
 /// <summary>
 /// Guards bombScope, explosionAt and lastBombSample, which ExplosionSeconds carries from one
 /// snapshot to the next.
 /// </summary>
 readonly object telemetryGate=new();
 (Guid Session,string Workspace,string? Map,int? Round)? bombScope;
 /// <summary>
 /// Projected explosion time, taken as sample time plus the planted countdown. It is kept through
 /// defusing samples and cleared on any gap or scope change.
 /// </summary>
 DateTimeOffset? explosionAt;
 /// <summary>
 /// ReceivedAt of the previous live sample; a later sample that goes backwards, or comes more than
 /// 2 seconds after it, drops the projection.
 /// </summary>
 DateTimeOffset? lastBombSample;
 public string InstanceId=>hudViews.InstanceId;
 /// <summary>
 /// Optional callbacks whose results go into Snapshot as HudPreview, HudWeb and ObserverMap; each
 /// one gives null when it is not set.
 /// </summary>
 internal Func<object?>? HudPreviewCapability{get;set;} internal Func<object?>? HudWebCapability{get;set;} internal Func<object?>? ObserverMapCapability{get;set;}
 /// <summary>
 /// True only when both the instance id and the current workspace id match. Calling it can mint a
 /// new workspace id if the data directory changed in the meantime.
 /// </summary>
 public bool MatchesContext(string instanceId,string expectedWorkspaceId)=>instanceId==InstanceId&&expectedWorkspaceId==Workspace().Id;
 (string Directory,string Id) Workspace()=>library.InCurrentWorkspace(()=>{lock(contextGate){string directory=library.DataDirectory;if(workspaceDirectory!=directory){workspaceDirectory=directory;workspaceId=Guid.NewGuid().ToString("N");}return(directory,workspaceId);}});
 string? Image(string? value)=>value is null||!value.StartsWith("/cast-media/",StringComparison.Ordinal)||library.ResolveImage(value[12..])is null?null:"/integrations/streamdeck/media/"+value[12..];
 /// <summary>
 /// The workspace is captured before any data is loaded, so the check further down can notice a
 /// directory switch that happens while the snapshot is being built. Game data is used only when
 /// the snapshot is Live.
 /// </summary>
 public object Snapshot(){var work=Workspace();var data=library.Load();var snapshot=live.Current;var current=snapshot.Freshness==DataFreshness.Live?snapshot.Game:null;
  var observer=ralrolia.LoadSettings();
  // Lists only the newest installed version of each HUD. An "lhm" runtime gets no subviews; every
  // other runtime gets a main view with an empty route placed in front of the manifest's subviews.
  var hudPackages=LatestPackages().Select(p=>new{p.Manifest.Id,p.Manifest.Version,p.Manifest.Name,Subviews=p.Manifest.Runtime=="lhm"?Array.Empty<HudSubview>():
   new[]{new HudSubview(UiText.T("Hauptansicht"),"")}.Concat(p.Manifest.Subviews).ToArray(),Panel=p.Panel,State=panels.Snapshot(p.Manifest.Id,p.Manifest.Version),Outputs=panels.ConnectedOutputs(p.Manifest.Id,p.Manifest.Version),Available=packages.MayStart(p.Manifest.Id,p.Manifest.Version),Compatibility=packages.Compatibility(p.Manifest.Id,p.Manifest.Version)}).ToArray();
  // Keeps only CT or T players with a 17-character SteamId whose SteamId appears exactly once in
  // the game. Name and avatar come from the library's non-coach entry, which SingleOrDefault
  // requires to be unique. The side is sent in camel case, so CounterTerrorists becomes
  // "counterTerrorists".
  var players=(current?.Players??ImmutableArray<PlayerState>.Empty).Where(p=>p.SteamId?.Length==17&&p.Side is TeamSide.CounterTerrorists or TeamSide.Terrorists).GroupBy(p=>p.SteamId!).Where(g=>g.Count()==1).Select(g=>{var p=g.Single();var d=data.Players.SingleOrDefault(v=>v.SteamId==p.SteamId&&!v.IsCoach);return new{SteamId=p.SteamId,Name=d==null?p.Name:PlayerNameText.Plain(d.Name),Avatar=Image(d?.Avatar),Observer=p.ObserverSlot,Alive=p.IsAlive,Kills=p.Stats?.Kills,Deaths=p.Stats?.Deaths,Assists=p.Stats?.Assists,RoundDamage=p.RoundDamage,Health=p.Health,Armor=p.Armor,Helmet=p.Helmet,Kit=p.DefuseKit,Weapon=p.ActiveWeapon,Weapons=p.Weapons,Side=JsonNamingPolicy.CamelCase.ConvertName(p.Side!.Value.ToString()),Current=current?.ObservedPlayer?.SteamId==p.SteamId};}).ToArray();
  // Gathers player avatars, team logos and every string or string-array value in the HUD panel
  // state, removes duplicates and keeps only those Image can resolve. Key is the original path and
  // File is that path without its "/cast-media/" prefix.
  var images=data.Players.Select(p=>p.Avatar).Concat(data.Teams.Select(t=>t.Logo)).Concat(hudPackages.SelectMany(h=>h.State.Values.Values.SelectMany(v=>v.Values).SelectMany(v=>v.ValueKind==JsonValueKind.Array?v.EnumerateArray().Select(e=>e.ValueKind==JsonValueKind.String?e.GetString():null):new[]{v.ValueKind==JsonValueKind.String?v.GetString():null}))).Distinct().Where(s=>Image(s)!=null)
   .Select(s=>new{Key=s!,File=s![12..],Url=Image(s)}).ToArray();
  // If the data directory moved while the snapshot was being built, the parts could come from two
  // workspaces, so the snapshot is refused and the client must reconnect.
  if(library.DataDirectory!=work.Directory)throw new InvalidDataException(UiText.T("Workspace wird gewechselt. Bitte erneut verbinden."));
  // MatchRevision is sent here so that match commands can return it; ApplyMatch rejects any
  // command whose revision no longer fits the loaded data.
  return new{Revision=1,Instance=InstanceId,Workspace=work.Id,Language=UiText.Language,Session=snapshot.SessionId,Packages=hudPackages,Players=players,Telemetry=Telemetry(data,snapshot),MatchRevision=MatchRevision(data),Match=MatchSnapshot(data,current),Library=new{Players=data.Players.Where(p=>!p.IsCoach).Select(p=>new{p.SteamId,Name=PlayerNameText.Plain(p.Name),Avatar=Image(p.Avatar)}),Teams=data.Teams.Select(t=>new{t.Id,t.Name,Logo=Image(t.Logo)}),Matches=data.Matches.Select(m=>new{m.Id,m.Name,m.TeamA,m.TeamB,m.BestOf,m.StartsAt,m.DelayedStartsAt,Active=m.Id==data.ActiveMatchId}),MapPools=data.MapPools.Select(p=>new{p.Id,p.Name,p.MapIds}),Images=images},
   Camera=new{Freshness=JsonNamingPolicy.CamelCase.ConvertName(snapshot.Freshness.ToString()),Connected=camera.Connected,Observer=ralrolia.ObserverSupported,Connections=connections.Count,Overlay=OverlaySnapshot(),ObserverState=new{Active=ralrolia.Active,Paused=ralrolia.Paused,Busy=ralrolia.Busy,Linked=ralrolia.Linked,Mode="cloud",CameraAssetsReady=ralrolia.CloudCameraAssetsReady,CameraAssets=new{Version=ralrolia.CloudCameraAssetVersion,State=ralrolia.CameraAssetStatus.ToString().ToLowerInvariant()},Categories=new[] {"warmup","freezetime","live"},Message=ralrolia.Message,Settings=new {observer.Warmup,observer.Freezetime,observer.LiveCinematics,Timeouts=false,Overtime=false}}},Active=hudViews.Active,HudPreview=HudPreviewCapability?.Invoke(),HudWeb=HudWebCapability?.Invoke(),ObserverMap=ObserverMapCapability?.Invoke()};}
 /// <summary>
 /// Runs a command at most once per Id. A repeat of a finished command gets the stored reply, and a
 /// repeat of a running one awaits the same task.
 /// </summary>
 public async Task<DeckReply> ExecuteAsync(DeckCommand command,CancellationToken token){
  // The Id is the key for duplicate removal and replay, so an empty Id cannot be tracked.
  if(command.Id==Guid.Empty)throw new InvalidDataException(UiText.T("Stream-Deck-Aktion ohne Aufgabenschlüssel."));
  // The workspace is captured before waiting for the semaphore and checked again afterwards, so a
  // command queued across a workspace switch is refused.
  var work=Workspace();var nonce=command.Id;
  // Fingerprints every command field, joined by newlines, with the preset changes serialized and
  // their values as raw text. An Id reused with any different content therefore fails the key
  // check instead of replaying another action's result.
  var key=string.Join("\n",command.Type,command.HudId,command.Section,command.Field,command.Operation,command.Route,command.SteamId,command.Slot,command.Enabled,command.Category,command.MapId,command.TeamId,command.MatchId,command.MatchRevision,command.Value.ToString(),JsonSerializer.Serialize(command.Changes?.Select(v=>new{v.Section,v.Field,Value=v.Value.ToString()}),HudPanelSchema.Json));
  TaskCompletionSource<DeckReply>? source=null;Task<DeckReply> task;
  lock(contextGate){
   // Replay path: the stored reply is returned without running anything, provided the fingerprint
   // matches.
   if(completed.TryGetValue(nonce,out var finished)){if(finished.Key!=key)throw new InvalidDataException(UiText.T("Diese Bestätigung gehört zu keiner gleichen Stream-Deck-Aktion mehr."));return finished.Reply;}
   // The command is already running, so this caller shares its task; source stays null, and that
   // marks the caller as a waiter.
   if(pending.TryGetValue(nonce,out var working)){if(working.Key!=key)throw new InvalidDataException(UiText.T("Diese Bestätigung gehört zu keiner gleichen Stream-Deck-Aktion mehr."));task=working.Work;}
   else{source=new TaskCompletionSource<DeckReply>(TaskCreationOptions.RunContinuationsAsynchronously);task=source.Task;pending[nonce]=(key,task);}
  }
  // A waiter's token cancels only its own wait, not the shared work started by the first caller.
  if(source is null)return await task.WaitAsync(token);
  try{
   // The token can cancel the wait for the permit; in that case the catch below faults the pending
   // task and nothing is stored in completed.
   await cameraCommands.WaitAsync(token);
   DeckReply reply;
   // When the workspace changed during the wait, the exception reaches the catch, so waiters fail
   // and the Id is not remembered; a retry with the same Id runs again.
   try{if(Workspace().Id!=work.Id)throw new InvalidDataException(UiText.T("Der Arbeitsbereich wurde gewechselt. Bitte Aktion bestätigen."));reply=await ApplyAsync(command,work.Directory,token);}
   finally{cameraCommands.Release();}
   // Nonces are kept for replay in insertion order; once more than 128 are remembered, the oldest
   // are dropped from the queue and the completed set, so a retry of a dropped nonce runs as new work.
   lock(contextGate){completed[nonce]=(key,reply);used.Enqueue(nonce);while(used.Count>128)completed.Remove(used.Dequeue());}
   // The reply is stored in completed before the task finishes, so a duplicate that arrives after
   // pending is cleared still finds it.
   source.SetResult(reply);return reply;
  }
  catch(Exception error){source.TrySetException(error);throw;}
  finally{lock(contextGate)pending.Remove(nonce);}
 }
 /// <summary>
 /// Groups installed packages by manifest Id and keeps the highest version of each, as ordered by
 /// HudPackageStore.CompareVersions.
 /// </summary>
 InstalledHud[] LatestPackages()=>packages.List().GroupBy(p=>p.Manifest.Id).Select(g=>g.OrderByDescending(p=>p.Manifest.Version,Comparer<string>.Create(HudPackageStore.CompareVersions)).First()).ToArray();
 /// <summary>
 /// Looks up the HUD among the newest versions only; the Id must appear exactly once there.
 /// </summary>
 InstalledHud Package(DeckCommand c)=>LatestPackages().SingleOrDefault(p=>p.Manifest.Id==c.HudId)??throw new InvalidDataException(UiText.T("Das gewählte HUD ist nicht installiert."));
 object OverlaySnapshot()
 {
  // Reports a package only while the overlay is running and its address authority equals BaseUrl
  // without a trailing slash. The versioned UrlPath of each package is tried first, then
  // LatestUrlPath. The route is the rest of the path after the package root, so it is empty for
  // the main view and the subview route otherwise.
  var status=overlay.Status;InstalledHud? selected=null;string? selectedRoute=null;
  if(status.Running&&status.Address is{} address&&address.GetLeftPart(UriPartial.Authority)==settings.BaseUrl.TrimEnd('/')){
   foreach(var package in packages.List()){var root="/"+package.UrlPath;if(address.AbsolutePath==root||package.Manifest.Subviews.Any(v=>address.AbsolutePath==root+v.Route)){selected=package;selectedRoute=address.AbsolutePath[root.Length..];break;}}
   if(selected is null)
    foreach(var package in packages.ListLatest()){var root="/"+package.LatestUrlPath;if(address.AbsolutePath==root||package.Manifest.Subviews.Any(v=>address.AbsolutePath==root+v.Route)){selected=package;selectedRoute=address.AbsolutePath[root.Length..];break;}}
  }
  return new{Available=status.Available,Running=status.Running,Package=selected?.Manifest.Id,Version=selected?.Manifest.Version,Name=selected?.Manifest.Name,Route=selectedRoute};
 }
 /// <summary>
 /// Finds the panel input by section and field name; both must exist and match uniquely, otherwise
 /// an InvalidDataException is raised.
 /// </summary>
 DORVIDEX.Live.Contracts.HudPanelInput Field(InstalledHud p,string section,string field)=>p.Panel.SingleOrDefault(s=>s.Name==section)?.Inputs.SingleOrDefault(f=>f.Name==field)??throw new InvalidDataException(UiText.T("Das gewählte Panelfeld ist nicht verfügbar."));
 async Task<DeckReply> ApplyAsync(DeckCommand c,string directory,CancellationToken ct){
 // Match commands run in ApplyMatch without awaiting anything, so cancellation is checked once
 // here before the synchronous work starts.
 if(c.Type?.StartsWith("match.",StringComparison.Ordinal)==true){ct.ThrowIfCancellationRequested();return ApplyMatch(c,directory,ct);}
 switch(c.Type){
 // Rewrites one stored field through Value, using the field's current value and the given
 // operation, which defaults to "set". Action fields are rejected here because they fire rather
 // than store.
 case"panel.set":{var p=Package(c);var field=Field(p,c.Section!,c.Field!);if(field.Type==DORVIDEX.Live.Contracts.HudPanelFieldType.Action)throw new InvalidDataException(UiText.T("Bitte Sofortaktion statt Feldänderung wählen."));panels.Patch(p.Manifest.Id,p.Manifest.Version,state=>state.Values[c.Section!][c.Field!]=Value(field,state.Values[c.Section!][c.Field!],c.Operation??"set",c.Value,directory),directory);return new(true,null,null);}
 // A preset needs 1 to 128 non-null changes with distinct section and field pairs. All of them are
 // applied inside one Patch callback as plain "set" operations, and an Action field among them
 // throws from inside that callback.
 case"panel.preset":{var p=Package(c);if(c.Changes is not{Length:>0 and <=128}||c.Changes.Any(v=>v is null)||c.Changes.Select(v=>(v.Section,v.Field)).Distinct().Count()!=c.Changes.Length)throw new InvalidDataException(UiText.T("Preset benötigt 1 bis 128 unterschiedliche Panelfelder."));panels.Patch(p.Manifest.Id,p.Manifest.Version,state=>{foreach(var change in c.Changes!){var field=Field(p,change.Section,change.Field);if(field.Type==DORVIDEX.Live.Contracts.HudPanelFieldType.Action)throw new InvalidDataException(UiText.T("Ein Preset darf keine Sofortaktionen enthalten."));state.Values[change.Section][change.Field]=Value(field,state.Values[change.Section][change.Field],"set",change.Value,directory);}},directory);return new(true,null,null);
 }
 // Checks only that the field exists, then fires it with an optional string value. The count tells
 // how many outputs received it; zero gives a failure reply, and ExecuteAsync stores that reply
 // like any other.
 case"panel.action":{var p=Package(c);Field(p,c.Section!,c.Field!);if(c.Value.ValueKind is not(JsonValueKind.Undefined or JsonValueKind.String or JsonValueKind.Null))throw new InvalidDataException(UiText.T("Aktionswert muss Text sein."));var count=panels.Fire(p.Manifest.Id,p.Manifest.Version,c.Section!,c.Field!,c.Value.ValueKind==JsonValueKind.String?c.Value.GetString():null,directory);return count>0?new(true,null,count):new(false,UiText.T("Keine passende HUD-Ausgabe verbunden. Aktion wird nicht nachgeholt."),0);}
 case"observer.slot":case"observer.player":
 {if(ralrolia.Busy)throw new InvalidDataException(UiText.T("Observer führt gerade eine andere Aktion aus."));
  // FreshGame throws unless the live snapshot is Live and has a game, so observer commands never
  // act on stale data.
  var candidates=FreshGame().Players.Where(p=>p.Side is TeamSide.CounterTerrorists or TeamSide.Terrorists);
  // Slots are 0 to 9; the check only applies to observer.slot, while observer.player matches by
  // SteamId.
  if(c.Type=="observer.slot"&&c.Slot is not(>=0 and <=9))throw new InvalidDataException(UiText.T("Observer-Slot muss 0 bis 9 sein."));
  var selected=candidates.Where(p=>c.Type=="observer.slot"?p.ObserverSlot==c.Slot:p.SteamId==c.SteamId).ToArray();
  // Exactly one player must match and must have a 17-character SteamId; two players on the same
  // slot, or none, are rejected.
  if(selected.Length!=1||selected[0].SteamId is not{Length:17})throw new InvalidDataException(UiText.T("Spieler oder Slot ist nicht eindeutig verfügbar."));
  // Checks the data directory again just before switching the camera, because the semaphore
  // protects only against other deck commands.
  if(library.DataDirectory!=directory)throw new InvalidDataException(UiText.T("Workspace wurde gewechselt."));
  return await ralrolia.ObservePlayerAsync(selected[0].SteamId!,ct)?new(true,null,null):new(false,ralrolia.Message,null);
 }
 case"ralrolia.start":case"ralrolia.pause":case"ralrolia.resume":case"ralrolia.stop":case"ralrolia.cinematic":
 {if(ralrolia.Busy)throw new InvalidDataException(UiText.T("Observer führt gerade eine andere Aktion aus."));
  // Starting an observer that is already active counts as success, so repeated presses do no harm.
  if(c.Type=="ralrolia.start"&&ralrolia.Active)return new(true,null,null);
  // Pause and resume need an active observer, while stop is passed on even when it is inactive.
  if(c.Type is"ralrolia.pause"or"ralrolia.resume"&&!ralrolia.Active)throw new InvalidDataException(UiText.T("Observer ist nicht gestartet."));
  if(c.Type=="ralrolia.start"&&!ralrolia.Active)await ralrolia.StartAsync();
  else if(c.Type=="ralrolia.pause")await ralrolia.PauseAsync();
  else if(c.Type=="ralrolia.resume")await ralrolia.ResumeAsync();
  else if(c.Type=="ralrolia.stop")await ralrolia.StopAsync();
  else if(c.Type=="ralrolia.cinematic"){if(c.Enabled is null)throw new InvalidDataException(UiText.T("Kameraschalter benötigt Ein oder Aus."));if(!await ralrolia.SetCinematicAsync(c.Category??"",c.Enabled.Value))return new(false,ralrolia.Message,null);}
  // Success is read back from the observer's state after the call. For example, pause counts only
  // if the observer is still active and now paused; cinematic falls to the default case and relies
  // on the message kind being Success.
  var done=c.Type switch{"ralrolia.start"=>ralrolia.Active,"ralrolia.pause"=>ralrolia.Active&&ralrolia.Paused,"ralrolia.resume"=>ralrolia.Active&&!ralrolia.Paused,"ralrolia.stop"=>!ralrolia.Active,_=>ralrolia.MessageKind==RalroliaMessageKind.Success};
  return done?new(true,null,null):new(false,ralrolia.Message,null);
 }
 // A missing HudId or Route is passed on as an empty string.
 case"hud.view":await hudManager.OpenAsync(c.HudId??"",c.Route??"",ct,directory,null,true);return new(true,null,null);
 default:throw new InvalidDataException(UiText.T("Unbekannte Stream-Deck-Aktion."));}}
 DORVIDEX.Live.Contracts.GameState FreshGame(){var snapshot=live.Current;if(snapshot is null||snapshot.Freshness!=DataFreshness.Live||snapshot.Game is not{} game)throw new InvalidDataException(UiText.T("Keine aktuellen Spieldaten verfügbar."));return game;}
 /// <summary>
 /// Works out the new stored JSON for a panel field from its type, the current value, the operation
 /// and the incoming value; throws when an operation does not fit the field type.
 /// </summary>
 JsonElement Value(DORVIDEX.Live.Contracts.HudPanelInput field,JsonElement current,string operation,JsonElement value,string directory)
 {
  if(field.Type==DORVIDEX.Live.Contracts.HudPanelFieldType.Action)throw new InvalidDataException(UiText.T("Sofortaktionen sind keine gespeicherten Felder."));
  // "clear" resets a field to its empty form: false for a checkbox, an empty array for Images, and
  // an empty string for every other type.
  if(operation=="clear")return JsonSerializer.SerializeToElement<object>(field.Type switch{DORVIDEX.Live.Contracts.HudPanelFieldType.Checkbox=>(object)false,DORVIDEX.Live.Contracts.HudPanelFieldType.Images=>Array.Empty<string>(),_=>""});
  // Any current value other than JSON true, including null or a missing value, turns into true.
  if(operation=="toggle"&&field.Type==DORVIDEX.Live.Contracts.HudPanelFieldType.Checkbox)return JsonSerializer.SerializeToElement(current.ValueKind!=JsonValueKind.True);
  // Steps through the select options with wrap-around. With 3 options and the current value at
  // index 2, next gives (2+1+3)%3=0 and previous gives (2+2+3)%3=1. An unknown current value
  // (index -1) gives the first option for next and the last for previous.
  if(operation is"next"or"previous"&&field.Type==DORVIDEX.Live.Contracts.HudPanelFieldType.Select){var values=field.Values!;var index=Array.FindIndex(values,c=>c.Name==current.GetString());return JsonSerializer.SerializeToElement(values[(index+(operation=="next"?1:index<0?0:values.Length-1)+values.Length)%values.Length].Name);}
  // A cycle list must hold 1 to 64 strings, each at most 4096 characters long.
  if(operation=="cycle"&&field.Type==DORVIDEX.Live.Contracts.HudPanelFieldType.Text&&(value.ValueKind!=JsonValueKind.Array||value.GetArrayLength() is<1 or>64||value.EnumerateArray().Any(v=>v.ValueKind!=JsonValueKind.String||v.GetString()!.Length>4096)))throw new InvalidDataException(UiText.T("Textwechsel benötigt 1 bis 64 Texte mit höchstens 4096 Zeichen."));
  // Picks the entry after the first one equal to the current text. With ["A","B"] and current "B",
  // the result is "A"; an unknown current value gives the first entry.
  if(operation=="cycle"&&field.Type==DORVIDEX.Live.Contracts.HudPanelFieldType.Text){var values=value.EnumerateArray().ToArray();var index=Array.FindIndex(values,v=>v.GetString()==current.GetString());return values[(index+1)%values.Length].Clone();}
  // Stores the SteamId of the player being observed in the live game, but only if the library
  // lists that player as a non-coach.
  if(operation=="observed"&&field.Type==DORVIDEX.Live.Contracts.HudPanelFieldType.Player){var steamId=FreshGame().ObservedPlayer?.SteamId;if(steamId==null||!library.Load().Players.Any(p=>p.SteamId==steamId&&!p.IsCoach))throw new InvalidDataException(UiText.T("Beobachteter Spieler ist im Workspace nicht verfügbar."));return JsonSerializer.SerializeToElement(steamId);}
  // Past this point only "set" is allowed; for example, a toggle on a text field ends up here.
  if(operation!="set")throw new InvalidDataException(UiText.T("Diese Bedienart passt nicht zum Feldtyp."));
  // Assignment fields need a string id. An empty string clears the assignment, and any other id
  // must exist in the workspace; the value then falls through to the clone below.
  if(field.Type is DORVIDEX.Live.Contracts.HudPanelFieldType.Player or DORVIDEX.Live.Contracts.HudPanelFieldType.Team or DORVIDEX.Live.Contracts.HudPanelFieldType.Match){if(value.ValueKind!=JsonValueKind.String)throw new InvalidDataException(UiText.T("Zuordnung benötigt eine Kennung."));var id=value.GetString();var data=library.Load();if(id!=""&&!(field.Type==DORVIDEX.Live.Contracts.HudPanelFieldType.Player?data.Players.Any(p=>p.SteamId==id&&!p.IsCoach):field.Type==DORVIDEX.Live.Contracts.HudPanelFieldType.Team?data.Teams.Any(t=>t.Id==id):data.Matches.Any(m=>m.Id==id)))throw new InvalidDataException(UiText.T("Gewählte Zuordnung ist im aktuellen Workspace nicht verfügbar."));}
  if(field.Type==DORVIDEX.Live.Contracts.HudPanelFieldType.Image)return JsonSerializer.SerializeToElement(Import(value,directory));
  // Up to 16 images, each sent through Import, so data URLs are saved as library files and known
  // paths pass through as they are.
  if(field.Type==DORVIDEX.Live.Contracts.HudPanelFieldType.Images){if(value.ValueKind!=JsonValueKind.Array||value.GetArrayLength()>16)throw new InvalidDataException(UiText.T("Maximal 16 Bilder erlaubt."));return JsonSerializer.SerializeToElement(value.EnumerateArray().Select(v=>Import(v,directory)).ToArray());}
  // Clone keeps the element usable after the JSON document of the incoming command is released.
  return value.Clone();
 }
 string Import(JsonElement value,string directory){
  if(value.ValueKind!=JsonValueKind.String)throw new InvalidDataException(UiText.T("Bildwert muss eine lokale Bildzuordnung sein."));
  // An empty string, or a path the library can already resolve, is returned as it is; only data
  // URLs go on to be imported.
  var path=value.GetString()!;if(path==""||Image(path)!=null)return path;
  var type=path.StartsWith("data:image/png;base64,",StringComparison.Ordinal)?"data:image/png;base64,":path.StartsWith("data:image/jpeg;base64,",StringComparison.Ordinal)?"data:image/jpeg;base64,":null;
  // The limit covers the whole string, prefix included: 6,291,456 characters, and at 3 bytes per 4
  // base64 characters that is at most about 4.7 million decoded bytes.
  if(type==null||path.Length>6*1024*1024)throw new InvalidDataException(UiText.T("Bitte ein PNG- oder JPEG-Bild bis 4 MB vorbereiten."));
  // Invalid base64 raises FormatException, which is turned into the same InvalidDataException as
  // the other input errors.
  try{return library.ImportImage(Convert.FromBase64String(path[type.Length..]),false,directory);}catch(FormatException){throw new InvalidDataException(UiText.T("Bild enthält ungültige Daten."));}
 }
 /// <summary>
 /// SHA-256 over everything a match edit depends on, written as 64 hex characters. Any change to
 /// matches, teams, maps, pools, player team links or the read-only flag gives a new revision and
 /// makes older deck commands fail.
 /// </summary>
 string MatchRevision(CastLibrary data)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{data.ActiveMatchId,data.Matches,data.Teams,data.Maps,data.MapPools,Players=data.Players.Select(p=>new{p.SteamId,p.TeamId,p.IsCoach}),ReadOnly=library.WorkspaceReadOnly},HudPanelSchema.Json)));
 /// <summary>
 /// Returns null when no active match is set, or when the active id is not found among the matches.
 /// </summary>
 object? MatchSnapshot(CastLibrary data,DORVIDEX.Live.Contracts.GameState? game){var match=data.Matches.Find(m=>m.Id==data.ActiveMatchId);if(match==null)return null;
    var resolved=TeamRecognition.Resolve(game,data);
    // For each map the team could play, this adds the first veto for it, a 1-based play order and
    // a 1-based decision order, with null where the map has none. For example, a map at MapIds
    // index 0 gets Order 1.
    var maps=MatchMapChoices(data,match).Select(map=>{var veto=match.Vetos.Find(v=>v.MapId==map.Id);var order=match.MapIds.IndexOf(map.Id);var decision=match.Vetos.FindIndex(v=>v.MapId==map.Id);return new{map.Id,map.Name,map.GameName,Logo=MapImage(map,false),Background=MapImage(map,true),Type=veto?.Type,Team=veto?.TeamId,Order=order>=0?order+1:(int?)null,DecisionOrder=decision>=0?decision+1:(int?)null,Result=match.MapResults?.Find(r=>r.MapId==map.Id)};}).ToArray();
    // Single requires both match teams to exist in the library. The side and recognition status
    // are attached only for a team that the resolution places on CT or T.
    return new{
     match.Id,Revision=MatchRevision(data),match.Name,match.BestOf,match.MapPoolId,match.StartsAt,match.DelayedStartsAt,Teams=new[]{match.TeamA,match.TeamB}.Select(id=>{var t=data.Teams.Single(v=>v.Id==id);var side=resolved.Ct.TeamId==id?resolved.Ct:resolved.T.TeamId==id?resolved.T:null;return new{t.Id,t.Name,Logo=Image(t.Logo),Wins=id==match.TeamA?MatchResults.WinsA(match):MatchResults.WinsB(match),Side=side?.Side,Recognition=side?.Status};}).ToArray(),
     Maps=maps,
     PlayedMapIds=match.MapIds,
     Vetos=match.Vetos,
     MapResults=match.MapResults,
     ManualCtTeamId=match.ManualCtTeamId,
     WorkspaceReadOnly=library.WorkspaceReadOnly,Editable=true,CanAssignSides=CanAssignSides(resolved),Wins=new{match.WinsA,match.WinsB}};}
 /// <summary>
 /// Manual side assignment is allowed only when both the CT and the T resolution are Recognized or
 /// Manual.
 /// </summary>
 static bool CanAssignSides(DORVIDEX.Live.Contracts.ManagedMatch match)=>match.Ct.Status is DORVIDEX.Live.Contracts.TeamRecognitionStatus.Recognized or DORVIDEX.Live.Contracts.TeamRecognitionStatus.Manual&&match.T.Status is DORVIDEX.Live.Contracts.TeamRecognitionStatus.Recognized or DORVIDEX.Live.Contracts.TeamRecognitionStatus.Manual;
 /// <summary>
 /// A library image set on the map wins; otherwise built-in artwork is used, keyed by the map's
 /// game name, and null is returned when no key exists.
 /// </summary>
 string? MapImage(CastMap map,bool background)=>Image(background?map.Background:map.Logo)??(MapArtwork.Key(map.GameName) is {} key?"/integrations/streamdeck/map-art/"+key+"/"+(background?"background":"logo"):null);
 /// <summary>
 /// A map is a choice if it is in the match's pool, is already played, or has a veto. The results
 /// keep the order of data.Maps.
 /// </summary>
 internal static IReadOnlyList<CastMap> MatchMapChoices(CastLibrary data,CastMatch match){var pool=data.MapPools.Find(p=>p.Id==match.MapPoolId);return data.Maps.Where(map=>(pool?.MapIds.Contains(map.Id)??false)||match.MapIds.Contains(map.Id)||match.Vetos.Any(v=>v.MapId==map.Id)).ToArray();}
 /// <summary>
 /// Runs the whole edit inside the directory captured by ExecuteAsync, not the library's current
 /// one.
 /// </summary>
 DeckReply ApplyMatch(DeckCommand c,string directory,CancellationToken ct)=>library.InWorkspace(directory,()=>{
  ct.ThrowIfCancellationRequested();var data=library.Load();
  // Works like optimistic concurrency: the client's revision and match id must both equal what is
  // stored now, otherwise it must reload before acting.
  if(c.MatchRevision==null||c.MatchRevision!=MatchRevision(data)||c.MatchId!=data.ActiveMatchId)throw new InvalidDataException(UiText.T("Das Match oder seine Daten wurden inzwischen geändert. Zustand neu laden und Aktion erneut auswählen."));
  // A JSON null clears the active match; any other value must be an id that still exists.
  if(c.Type=="match.activate"){var value=c.Value.ValueKind==JsonValueKind.Null?null:Text(c.Value);if(value!=null&&!data.Matches.Any(m=>m.Id==value))throw new InvalidDataException(UiText.T("Dieses Match existiert nicht mehr."));library.SetActiveMatch(value);return new DeckReply(true,null,null);}
  // A JSON round-trip makes a deep copy, so the edits below change only the copy and old stays
  // intact for the save call.
  var old=data.Matches.Find(m=>m.Id==data.ActiveMatchId)??throw new InvalidDataException(UiText.T("Zuerst ein aktives Match auswählen."));var match=JsonSerializer.Deserialize<CastMatch>(JsonSerializer.Serialize(old))!;
  // A read-only workspace still allows side assignment; every other match edit is refused.
  if(library.WorkspaceReadOnly&&c.Type!="match.sides")
   throw new InvalidDataException(UiText.T("Dieser Workspace ist schreibgeschützt."));
  switch(c.Type){
  case"match.veto":Veto(c,match,data);break;
  case"match.order":Order(c,match);break;
  // "auto" clears the manual CT team. "swap" sets TeamB when TeamA holds CT, and TeamA in every
  // other case, including when no manual team is set yet.
  case"match.sides":if(c.Operation=="auto")match.ManualCtTeamId=null;else{var snapshot=live.Current;if(!CanAssignSides(TeamRecognition.Resolve(snapshot.Freshness==DataFreshness.Live?snapshot.Game:null,data)))throw new InvalidDataException(UiText.T("Die Teamseiten werden aus den aktuellen Spielerkadern erkannt. Manuelle Zuordnung ist nur bei fehlender Erkennung möglich."));match.ManualCtTeamId=c.Operation switch{"ct"=>MatchTeam(c.TeamId,match),"swap"=>match.ManualCtTeamId==match.TeamA?match.TeamB:match.TeamA,_=>throw new InvalidDataException(UiText.T("Unbekannte Teamseiten-Aktion."))};}break;
  // Any Int32 is taken here; Number only rejects values that are not whole numbers.
  case"match.format":match.BestOf=Number(c.Value);break;
  case"match.pool":{var id=Text(c.Value);if(!data.MapPools.Any(p=>p.Id==id))throw new InvalidDataException(UiText.T("Der Mappool ist nicht mehr verfügbar."));match.MapPoolId=id;break;}
  case"match.result":Result(c,match);break;
  // The series score can be set by hand only while per-map results are off; once they are on, the
  // wins come from those results.
  case"match.series":
      {if(match.MapResults!=null)throw new InvalidDataException(UiText.T("Der Serienstand wird bereits aus Mapergebnissen berechnet. Einzelne Mapergebnisse korrigieren."));
      var team=MatchTeam(c.TeamId,match);var target=Number(c.Value);
      // "score-delta" adds ±1 to the team's current wins; for example, WinsA 1 with +1 gives 2.
      // "score" takes the number as the new total.
      if(c.Operation=="score-delta"){if(target is not(-1 or 1))throw new InvalidDataException(UiText.T("Mapsiege nur einzeln erhöhen oder verringern."));target+=team==match.TeamA?match.WinsA:match.WinsB;}else if(c.Operation!="score")throw new InvalidDataException(UiText.T("Unbekannte Serienstand-Aktion."));
      if(team==match.TeamA)match.WinsA=target;else match.WinsB=target;
      break;}
  // Needs an explicit true. This empties the results but keeps results mode on, because the list
  // stays non-null.
  case"match.results.reset":if(c.Value.ValueKind!=JsonValueKind.True)throw new InvalidDataException(UiText.T("Das Zurücksetzen aller Ergebnisse muss ausdrücklich bestätigt werden."));match.MapResults=new List<CastMapResult>();break;
  default:throw new InvalidDataException(UiText.T("Unbekannte Match-Aktion."));}
  // This is the last point where cancellation can stop the command; once saved, the edit stays.
  ct.ThrowIfCancellationRequested();
  // Undoing a veto is saved through SaveMatch and every other edit through SaveActiveMatch; both
  // get the untouched match, the edited copy and the loaded data.
  if(c.Type=="match.veto"&&c.Operation=="undo")library.SaveMatch(old,match,data);else library.SaveActiveMatch(old,match,data);
  return new DeckReply(true,null,null);});
 /// <summary>
 /// Accepts only a non-empty JSON string.
 /// </summary>
 static string Text(JsonElement value)=>(value.ValueKind==JsonValueKind.String?value.GetString():null)is{Length:>0}text?text:throw new InvalidDataException(UiText.T("Eine gültige Kennung auswählen."));
 /// <summary>
 /// Accepts only a JSON number that fits an Int32, so 2.5 or "2" is rejected.
 /// </summary>
 static int Number(JsonElement value)=>value.ValueKind==JsonValueKind.Number&&value.TryGetInt32(out var number)?number:throw new InvalidDataException(UiText.T("Eine ganze Zahl eingeben."));
 /// <summary>
 /// The id must be one of the match's two teams; null is rejected.
 /// </summary>
 static string MatchTeam(string? id,CastMatch match)=>id!=null&&(id==match.TeamA||id==match.TeamB)?id:throw new InvalidDataException(UiText.T("Das gewählte Team gehört nicht zu diesem Match."));
 internal static void Veto(DeckCommand c,CastMatch match,CastLibrary data)
 {string mapId=c.MapId??throw new InvalidDataException(UiText.T("Eine Map auswählen."));
  // Undo needs the map to be played or vetoed, and refuses while the map has result data. It then
  // removes the map from the play order, the vetoes and the results.
  if(c.Operation=="undo"){if(!match.MapIds.Contains(mapId)&&!match.Vetos.Any(v=>v.MapId==mapId))throw new InvalidDataException(UiText.T("Für diese Map gibt es keine Entscheidung."));if(match.MapResults?.Any(r=>r.MapId==mapId&&MatchResults.HasData(r))==true)throw new InvalidDataException(UiText.T("Zuerst das Mapergebnis ausdrücklich zurücksetzen."));match.MapIds.Remove(mapId);match.Vetos.RemoveAll(v=>v.MapId==mapId);match.MapResults?.RemoveAll(r=>r.MapId==mapId);return;}
  // New decisions need the match's pool; undo returns before this point, so it works without a
  // pool.
  var pool=data.MapPools.Find(p=>p.Id==match.MapPoolId)??throw new InvalidDataException(UiText.T("Vor neuen Pick/Ban-Entscheidungen einen Mappool auswählen."));
  if(!data.Maps.Any(m=>m.Id==mapId)||!pool.MapIds.Contains(mapId))throw new InvalidDataException(UiText.T("Die Map gehört nicht zum aktuellen Mappool."));
  // Each map can carry only one decision; to change it, undo it first.
  if(match.Vetos.Any(v=>v.MapId==mapId)||match.MapIds.Contains(mapId))throw new InvalidDataException(UiText.T("Diese Map wurde bereits entschieden. Entscheidung zuerst zurücknehmen."));
  var type=c.Operation switch{"pick"=>DORVIDEX.Live.Contracts.MapDecisionKind.Pick,"ban"=>DORVIDEX.Live.Contracts.MapDecisionKind.Ban,"decider"=>DORVIDEX.Live.Contracts.MapDecisionKind.Decider,"unknown"=>DORVIDEX.Live.Contracts.MapDecisionKind.Unknown,_=>throw new InvalidDataException(UiText.T("Unbekannte Pick/Ban-Aktion."))};
  // Picks and bans need one of the match's teams, while deciders and unknown maps must not carry a
  // team id.
  string? team=type is DORVIDEX.Live.Contracts.MapDecisionKind.Pick or DORVIDEX.Live.Contracts.MapDecisionKind.Ban?MatchTeam(c.TeamId,match):null;if(type==DORVIDEX.Live.Contracts.MapDecisionKind.Unknown||type==DORVIDEX.Live.Contracts.MapDecisionKind.Decider) if(c.TeamId!=null)throw new InvalidDataException(UiText.T("Decider und unzugeordnete Spielmaps haben kein Pick-Team."));
  // Bans are stored only as vetoes; picks, deciders and unknown maps are also added to the end of
  // the play order.
  match.Vetos.Add(new(){MapId=mapId,Type=type,TeamId=team});if(type!=DORVIDEX.Live.Contracts.MapDecisionKind.Ban)match.MapIds.Add(mapId);
 }
 static void Order(DeckCommand c,CastMatch match)
 {int direction=Number(c.Value);if(direction is not(-1 or 1))throw new InvalidDataException(UiText.T("Reihenfolge nur um eine Position verschieben."));
  // Swaps the map with its neighbour in the play order. For example, moving b by -1 in [a,b,c]
  // gives [b,a,c]; moving past either end is refused.
  if(c.Operation=="play"){int index=match.MapIds.IndexOf(c.MapId??"");if(index<0||index+direction<0||index+direction>=match.MapIds.Count)throw new InvalidDataException(UiText.T("Die Map kann nicht weiter verschoben werden."));(match.MapIds[index],match.MapIds[index+direction])=(match.MapIds[index+direction],match.MapIds[index]);return;}
  // Same neighbour swap for the decision order in Vetos, finding the first veto with this map.
  if(c.Operation=="veto"){int index=match.Vetos.FindIndex(v=>v.MapId==c.MapId);if(index<0||index+direction<0||index+direction>=match.Vetos.Count)throw new InvalidDataException(UiText.T("Die Entscheidung kann nicht weiter verschoben werden."));(match.Vetos[index],match.Vetos[index+direction])=(match.Vetos[index+direction],match.Vetos[index]);return;}
  throw new InvalidDataException(UiText.T("Spiel- oder Veto-Reihenfolge auswählen."));
 }
 static void Result(DeckCommand c,CastMatch match)
 {if(c.Operation=="enable")
  {if(match.MapResults!=null)throw new InvalidDataException(UiText.T("Mapergebnisse sind bereits aktiviert."));
   // A series score other than 0:0 is dropped when results are switched on, so the client must
   // confirm that with true.
   if((match.WinsA!=0||match.WinsB!=0)&&c.Value.ValueKind!=JsonValueKind.True)throw new InvalidDataException(UiText.T("Den bisherigen Serienstand ausdrücklich durch Mapergebnisse ersetzen."));
   match.MapResults=new List<CastMapResult>();
   return;}
  if(match.MapResults is null)throw new InvalidDataException(UiText.T("Zuerst die Verwendung einzelner Mapergebnisse bestätigen."));
  // Results are only kept for maps in the play order; a banned map cannot get one.
  var mapId=c.MapId;if(mapId==null||!match.MapIds.Contains(mapId))throw new InvalidDataException(UiText.T("Ergebnisse benötigen eine gespielte Map."));
  var result=match.MapResults.Find(r=>r.MapId==mapId);
  // A result entry is created the first time a map is touched.
  if(result==null){result=new CastMapResult{MapId=mapId};match.MapResults.Add(result);}
  switch(c.Operation){
  case"reset":result.Status=DORVIDEX.Live.Contracts.MapResultStatus.Pending;result.ScoreA=null;result.ScoreB=null;return;
  // Moving back to pending is refused while scores exist, so points are only cleared through an
  // explicit reset.
  case"status":{var status=Text(c.Value)switch{"pending"=>DORVIDEX.Live.Contracts.MapResultStatus.Pending,"live"=>DORVIDEX.Live.Contracts.MapResultStatus.Live,"completed"=>DORVIDEX.Live.Contracts.MapResultStatus.Completed,_=>throw new InvalidDataException(UiText.T("Unbekannter Ergebnisstatus."))};if(status==DORVIDEX.Live.Contracts.MapResultStatus.Pending&&MatchResults.HasData(result))throw new InvalidDataException(UiText.T("Zum Löschen vorhandener Punkte das Ergebnis ausdrücklich zurücksetzen."));result.Status=status;return;}
  case"score":case"score-delta":
   {string mapTeam=MatchTeam(c.TeamId,match);int? value;
   // A missing score counts as 0, so a first -1 gives -1, which the check below rejects.
   if(c.Operation=="score-delta"){var delta=Number(c.Value);if(delta is not(-1 or 1))throw new InvalidDataException(UiText.T("Punkte nur einzeln erhöhen oder verringern."));value=(mapTeam==match.TeamA?result.ScoreA:result.ScoreB).GetValueOrDefault()+delta;}
   else value=c.Value.ValueKind!=JsonValueKind.Null?Number(c.Value):null;
   // A null value compares as false here, so a cleared score passes.
   if(value<0)throw new InvalidDataException(UiText.T("Rundenpunkte dürfen nicht negativ sein."));
   if(mapTeam==match.TeamA)result.ScoreA=value;else result.ScoreB=value;
   // Entering any score moves a pending map to live; live or completed stay as they are.
   if(result.Status==DORVIDEX.Live.Contracts.MapResultStatus.Pending)result.Status=DORVIDEX.Live.Contracts.MapResultStatus.Live;
   return;}
  default:throw new InvalidDataException(UiText.T("Unbekannte Ergebnisaktion."));}
 }
 /// <summary>
 /// Molotov and incendiary are both reported as "fire"; names are compared in lower case, and
 /// unknown weapons give null.
 /// </summary>
 static string? UtilityKind(WeaponState weapon)=>weapon.Name?.ToLowerInvariant() switch{"weapon_flashbang"=>"flashbang","weapon_smokegrenade"=>"smoke","weapon_hegrenade"=>"he","weapon_molotov" or "weapon_incgrenade"=>"fire","weapon_decoy"=>"decoy",_=>null};
 static object TeamUtility(PlayerState[] players)
 {
  int? Count(string kind){
   // Returns null, meaning unknown, when the side has no players or any alive state is unknown. It
   // also does so when a living player's weapons are missing, or include an item that is not
   // recognised as utility but is typed Unknown, Grenade or has no type.
   if(players.Length==0||players.Any(p=>p.IsAlive is null||p.IsAlive==true&&(p.Weapons is not{IsDefault:false} carried||carried.Any(w=>UtilityKind(w)==null&&w.Type is null or WeaponCategory.Unknown or WeaponCategory.Grenade))))return null;
   var items=players.Where(p=>p.IsAlive==true).SelectMany(p=>p.Weapons!.Value).Where(w=>UtilityKind(w)==kind).ToArray();
   // Every matching reserve must be between 0 and 10, or the count is null. For example, living
   // players holding flashbangs with reserves 2 and 1 give 3.
   return items.Any(w=>w.AmmoReserve is not(>=0 and <=10))?null:items.Sum(w=>w.AmmoReserve!.Value);
  }
  return new{Flashbang=Count("flashbang"),Smoke=Count("smoke"),He=Count("he"),Fire=Count("fire"),Decoy=Count("decoy")};
 }
 double? ExplosionSeconds(CastLibrary data,LiveSnapshot snapshot)
 {
  // The directory is read before taking the lock and becomes part of the scope key, so a workspace
  // switch resets the timer.
  var directory=library.DataDirectory;
  lock(telemetryGate){
   var game=snapshot.Game;
   (Guid Session,string Workspace,string? Map,int? Round) scope=(snapshot.SessionId,directory+"|"+data.ActiveMatchId,game?.Map,game?.RoundNumber);
   // A sample that is not live, has no time or has no game clears all timer state, so the next
   // live sample starts fresh.
   if(snapshot.Freshness!=DataFreshness.Live||snapshot.ReceivedAt is not{} received||game is null){explosionAt=null;bombScope=null;lastBombSample=null;return null;}
   // A new session, workspace or active match, map or round, or a sample gap that goes backwards
   // or is longer than 2 seconds, drops the projected explosion time.
   if(bombScope!=scope||lastBombSample is{} last&&(received<last||received-last>TimeSpan.FromSeconds(2)))explosionAt=null;
   bombScope=scope;lastBombSample=received;
   // Takes a planted countdown of 0 to 3600 seconds. For example, a sample at time T with 40
   // seconds left gives an explosion at T+40s.
   if(game.Bomb?.State==BombStatus.Planted&&game.Bomb.SecondsRemaining is{} seconds&&seconds>=0&&seconds<=3600)explosionAt=received.AddSeconds(seconds);
   else if(game.Bomb?.State!=BombStatus.Defusing)explosionAt=null;
   // Remaining time is measured against the sample time, not the clock, and never drops below 0.
   // For example, a defusing sample at T+30s gives 10.
   return explosionAt is{} at?Math.Max(0,(at-received).TotalSeconds):null;
  }
 }
 internal object? Telemetry(CastLibrary data,LiveSnapshot snapshot)
 {
  // Runs before the live check so that a non-live snapshot also resets the bomb-timer state.
  var explosion=ExplosionSeconds(data,snapshot);
  if(snapshot.Freshness!=DataFreshness.Live||snapshot.Game is not{} game)return null;
  var match=TeamRecognition.Resolve(game,data);
  // The Min of nullable ints gives null for a side with no players, and then the left side falls
  // back to CT.
  int? ctSlot=game.Players.Where(p=>p.Side==TeamSide.CounterTerrorists).Min(p=>p.ObserverSlot==0?10:p.ObserverSlot);
  int? tSlot=game.Players.Where(p=>p.Side==TeamSide.Terrorists).Min(p=>p.ObserverSlot==0?10:p.ObserverSlot);
  // Slot 0 is ranked as 10; the side whose lowest slot is the lower goes on the left, and CT is
  // the default. For example, CT slots 6 and 8 and T slot 1 puts T on the left.
  var left=ctSlot is{} ct&&tSlot is{} t&&ct>t?TeamSide.Terrorists:TeamSide.CounterTerrorists;
  var actorId=game.Bomb?.PlayerSteamId;
  // DefuseKit in the reply is set only when exactly one player holds the bomb SteamId and that
  // player is on CT.
  var actors=actorId!=null?game.Players.Where(p=>p.SteamId==actorId).ToArray():Array.Empty<PlayerState>();
  object Team(TeamSide side){
   var state=side==TeamSide.CounterTerrorists?game.Ct:game.T;
   var resolution=side==TeamSide.CounterTerrorists?match?.Ct:match?.T;
   var teamId=resolution?.TeamId;
   // Library team data is used only when the resolution points at TeamA or TeamB; otherwise the
   // game's own team name is used.
   var team=teamId==match?.TeamA.Id?match?.TeamA:teamId==match?.TeamB.Id?match?.TeamB:null;
   var players=game.Players.Where(p=>p.Side==side).ToArray();
   // The sum is null if the side is empty or any player's value is missing or negative; it is
   // added up in long.
   long? Total(Func<PlayerState,int?> value)=>players.Length==0||!players.All(p=>value(p) is>=0)?null:players.Sum(p=>(long)value(p)!.Value);
   // The count is null if any player's flag is unknown; otherwise it counts the players whose flag
   // is true.
   int? Tally(Func<PlayerState,bool?> value)=>players.Length==0||!players.All(p=>value(p).HasValue)?null:players.Count(p=>value(p)==true);
   // For the kit count, dead players count as no kit and living players use DefuseKit. A living
   // player with an unknown kit, or an unknown alive state, makes the whole count null.
   return new{Id=team?.Id,Name=team?.Name??state?.Name,Logo=Image(team?.Logo),Side=side==TeamSide.CounterTerrorists?"ct":"t",state?.Score,state?.ConsecutiveRoundLosses,state?.TimeoutsRemaining,Money=Total(p=>p.Money),Equipment=Total(p=>p.EquipmentValue),Alive=Tally(p=>p.IsAlive),Players=players.Length!=0?players.Length:(int?)null,Utility=TeamUtility(players),Kits=side==TeamSide.CounterTerrorists?Tally(p=>p.IsAlive==false?false:p.IsAlive==true?p.DefuseKit:null):null};
  }
  // Now is the server's UTC time, sent next to ReceivedAt so the client can age the countdown
  // values.
  return new{game.Map,Round=game.RoundNumber,game.Phase,game.RoundPhase,game.Countdown,game.Bomb,snapshot.ReceivedAt,Now=DateTimeOffset.UtcNow,ExplosionSeconds=explosion,DefuseKit=actors.Length==1&&actors[0].Side==TeamSide.CounterTerrorists?actors[0].DefuseKit:null,Left=Team(left),Right=Team(left==TeamSide.CounterTerrorists?TeamSide.Terrorists:TeamSide.CounterTerrorists)};
 }
}
