/*
 * Finds Counter-Strike 2 installs through Steam library folders and writes the game-state
 * integration config into the game's cfg folder. Detect gathers candidate Steam roots from the
 * registry and Program Files (x86). FindInstallations expands those roots into library folders via
 * libraryfolders.vdf and reads each library's appmanifest_730.acf for the install directory.
 * Install checks the chosen folder and writes settings.GsiConfig through a temp file.
 */
using System.Text.RegularExpressions;
using DORVIDEX.Live.Client;
using static DORVIDEX.Localization.UiText;

namespace DORVIDEX.Local;

public static class GsiInstaller {
 public const string FileName="gamestate_integration_dorvidex.cfg";
 public static bool IsCs2(string root)=>Directory.Exists(Path.Combine(root,"game","csgo","cfg"))&&File.Exists(Path.Combine(root,"game","bin","win64","cs2.exe"));
 public static IReadOnlyList<string> Detect(){
  var roots=new List<string>();
  // Roots are added without checking that they exist, and a root that cannot be read simply yields
  // no libraries.
  if(OperatingSystem.IsWindows())try{using var key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");if(key?.GetValue("SteamPath") is string path)roots.Add(path);}catch(System.Security.SecurityException){}
  roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),"Steam"));
  return FindInstallations(roots);
 }
 public static IReadOnlyList<string> FindInstallations(IEnumerable<string> steamRoots){
  var libraries=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  // Captures every quoted "path" value, including escaped characters, and collapses doubled
  // backslashes. For example, D:\\\\Games becomes D:\\Games. Unreadable files are skipped, and the
  // case-insensitive set removes duplicate libraries.
  foreach(var root in steamRoots){libraries.Add(root);var vdf=Path.Combine(root,"steamapps","libraryfolders.vdf");try{if(File.Exists(vdf))foreach(Match match in Regex.Matches(File.ReadAllText(vdf),@"""path""\s*""(?<path>(?:\\.|[^""\\])*)""",RegexOptions.IgnoreCase))libraries.Add(match.Groups["path"].Value.Replace(@"\\",@"\"));}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){}}
  var found=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  foreach(var library in libraries)try{
   var manifest=Path.Combine(library,"steamapps","appmanifest_730.acf");if(!File.Exists(manifest))continue;
   var dir=Regex.Match(File.ReadAllText(manifest),@"""installdir""\s*""(?<dir>[^""]+)""",RegexOptions.IgnoreCase);if(!dir.Success)continue;
   // The install directory must resolve inside steamapps/common. A value such as ..\\x resolves
   // outside it and is dropped.
   var common=Path.GetFullPath(Path.Combine(library,"steamapps","common"))+Path.DirectorySeparatorChar;var path=Path.GetFullPath(Path.Combine(common,dir.Groups["dir"].Value));
   if(path.StartsWith(common,StringComparison.OrdinalIgnoreCase)&&IsCs2(path))found.Add(path);
  }catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException){}
  // Results are de-duplicated and sorted case-insensitively.
  return found.Order(StringComparer.OrdinalIgnoreCase).ToArray();
 }
 public static string Install(string root,LocalSettings settings){
  // Trims whitespace and surrounding quotes, as in a path pasted from Explorer.
  root=Path.GetFullPath(root.Trim().Trim('"'));if(!IsCs2(root))throw new IOException(T("Bitte den CS2-Installationsordner auswählen, der den Unterordner game mit cs2.exe und csgo/cfg enthält."));
  var path=Path.Combine(root,"game","csgo","cfg",FileName);var contents=settings.GsiConfig;
  // If the file already has identical contents, nothing is written.
  if(File.Exists(path)&&File.ReadAllText(path)==contents)return path;
  var tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
  // Writes UTF-8 without a BOM to a unique temp file, then either replaces the existing file
  // (keeping a .bak copy) or moves the temp file into place. The finally block removes the temp
  // file if it is left behind.
  try{File.WriteAllText(tmp,contents,new System.Text.UTF8Encoding(false));if(File.Exists(path))File.Replace(tmp,path,path+"."+Guid.NewGuid().ToString("N")+".bak");else File.Move(tmp,path);}
  finally{if(File.Exists(tmp))File.Delete(tmp);}
  return path;
 }
}
