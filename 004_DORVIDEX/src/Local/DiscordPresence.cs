/*
 * Builds the Discord activity shown while casting and stores whether presence is enabled. Create
 * derives a team line and a map name from an optional live snapshot, and caps each to a UTF-8 byte
 * limit. DiscordPresenceArtwork picks the image asset for the map. Settings round-trip as JSON in
 * discord-presence.json.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DORVIDEX.Live.Contracts;
using static DORVIDEX.Localization.UiText;

namespace DORVIDEX.Local;

public sealed record DiscordPresenceSettings {
 public const string ApplicationId="YOUR_DISCORD_APPLICATION_ID";
 public bool Enabled{get;init;}=true;
 public static DiscordPresenceSettings Load(string directory){
  var path=Path.Combine(directory,"discord-presence.json");
  // A missing file gives defaults with Enabled true. A file holding JSON null throws
  // InvalidDataException.
  return File.Exists(path)?JsonSerializer.Deserialize<DiscordPresenceSettings>(File.ReadAllText(path))??throw new InvalidDataException(T("Discord-Einstellungen konnten nicht gelesen werden.")):new DiscordPresenceSettings();
 }
 public void Save(string directory)=>SettingsFileStore.Write(Path.Combine(directory,"discord-presence.json"),JsonSerializer.Serialize(this));
}
public sealed record DiscordCastingActivity(string Details,string State,long StartedAt){
 public string LargeImage{get;init;}="dorvidex_casting";
 public string LargeText{get;init;}="dorviDex – CS2 Broadcast-Software";
 public static DiscordCastingActivity Create(LiveSnapshot? snapshot,DateTimeOffset launchedAt){
  var match=snapshot?.ManagedMatch;
  // Gives "A vs. B" when both team names are non-blank, otherwise the match's own name, and null
  // when there is no managed match.
  string? team=match==null?null:!string.IsNullOrWhiteSpace(match.TeamA.Name)&&!string.IsNullOrWhiteSpace(match.TeamB.Name)?$"{match.TeamA.Name} vs. {match.TeamB.Name}":match.Name;
  string? raw=snapshot?.Freshness==DataFreshness.Live?snapshot.Game?.Map:null;
  // The map appears only for live data. The game's map name is looked up by GameName among the
  // match maps to get a display name, and falls back to the raw name.
  string? map=raw is {Length:>0}?match?.Maps.FirstOrDefault(m=>m.GameName==raw)?.Name??raw:null;
  // Team is capped at 88 bytes and map at 32, empty parts are dropped, and the rest are joined
  // with " · ", for example "A vs. B · Mirage".
  string state=string.Join(" · ",new[]{Text(team,88),Text(map,32)}.Where(s=>s.Length>0));
  return new("Casting Counter-Strike 2",state.Length==0?null:Text(state,128),launchedAt.ToUnixTimeSeconds()){LargeImage=DiscordPresenceArtwork.ForMap(snapshot?.Freshness==DataFreshness.Live?snapshot.Game?.Map:null),LargeText=Text(map,128) is {Length:>0} t?t:"dorviDex – CS2 Broadcast-Software"};
 }
 /// <summary>
 /// Skips control characters and keeps whole runes while they fit in maxBytes, then trims. For
 /// example, "Zürich" with 3 bytes: Z (1) plus ü (2) makes 3, and r would make 4, so the result is
 /// "Zü".
 /// </summary>
 static string Text(string? value,int maxBytes){var output=new System.Text.StringBuilder();int bytes=0;foreach(var rune in (value??"").EnumerateRunes()){if(System.Text.Rune.IsControl(rune))continue;if(bytes+rune.Utf8SequenceLength>maxBytes)break;output.Append(rune);bytes+=rune.Utf8SequenceLength;}return output.ToString().Trim();}
}
public static class DiscordPresenceArtwork {
 public const string MapAssetPrefix="map_v2_",GenericAsset="dorvidex_casting",BrandAsset="dorvidex_o",Website="https://www.broadcast-tool.example/";
 public static string ForMap(string? gameName){
  var key=MapArtwork.Key(gameName);
  // A null key or "de_cbble" falls back to the generic asset. Any other key gets the prefix.
  return key is not null and not "de_cbble"?MapAssetPrefix+key:GenericAsset;
 }
}
