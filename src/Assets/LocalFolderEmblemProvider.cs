/*
 * Collects emblem definitions from three PNG sources and hands them to a registry. Each provider
 * returns HeraldryEmblemDef entries, and the folder-based ones share LoadFolder, which checks file
 * size, header bytes and a trial decode, then builds a slash-separated ID from the file's path
 * relative to the scanned root. HeraldryEmblemLibrary runs the providers in a fixed order
 * (ClanWarfare bridge, plugin-adjacent folder, shared config folder) and keeps the first
 * definition of each ID, compared ignoring case. It tracks the textures it must destroy and gives
 * the final list to the registry. Folder emblems keep only a path, and GetTexture decodes them on
 * first use.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using BepInEx.Logging; using UnityEngine;
using RalveVex.Core;
namespace RalveVex.Assets {
/// <summary>Config-root shared PNG source.</summary>
public sealed class LocalFolderEmblemProvider : IHeraldryEmblemProvider {
 public string Source { get { return "Local"; } }
 /// <summary>
 /// Scans the shared config root with metadata sidecars enabled and labels each result "Local".
 /// </summary>
 public IEnumerable<HeraldryEmblemDef> Load(string sharedRoot, ManualLogSource log){return LoadFolder(sharedRoot,"Local",log,true);}
 /// <summary>
 /// Returns an empty list when the folder is null, empty or missing. Any failure on one file is
 /// logged by exception type and that file is skipped, so one bad PNG never stops the rest.
 /// </summary>
 internal static IEnumerable<HeraldryEmblemDef> LoadFolder(string folder,string source,ManualLogSource log,bool metadata){
  var defs=new List<HeraldryEmblemDef>(); if(string.IsNullOrEmpty(folder)||!Directory.Exists(folder))return defs;
  var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  // Sorting ignoring case, then ordinally, gives the same order on every run even when paths
  // differ only by case. That order decides which entry wins a duplicate ID in Reload. A scan or
  // sort failure returns the empty list.
  string[] paths; try{paths=ScanFolders(folder,log).OrderBy(x=>x,StringComparer.OrdinalIgnoreCase).ThenBy(x=>x,StringComparer.Ordinal).ToArray();}catch(Exception e){log.LogWarning("Heraldry emblem scan skipped an inaccessible folder: "+e.GetType().Name);return defs;}
  foreach(string path in paths){try{
   // Size is checked from file metadata before reading, so files under 24 bytes or over 20971520
   // bytes are rejected without being loaded.
   if(!seen.Add(Path.GetFullPath(path)))continue; var info=new FileInfo(path); if(info.Length<24||info.Length>20971520L)throw new InvalidDataException("PNG size is outside allowed bounds.");
   var bytes=File.ReadAllBytes(path); if(!HeraldryPngHeader.Valid(bytes))throw new InvalidDataException("PNG header or dimensions are invalid (maximum 4096x4096).");
   // The decode only proves the data is readable, and finally always destroys the texture.
   // GetTexture decodes the file again when the emblem is first drawn.
   Texture2D t=null;try{t=new Texture2D(2,2,TextureFormat.RGBA32,false);if(!ImageConversion.LoadImage(t,bytes)||t.width<1||t.height<1||t.width>4096||t.height>4096)throw new InvalidDataException("PNG is unreadable or dimensions are outside 1-4096.");}finally{if(t!=null)UnityEngine.Object.Destroy(t);}
   // The sidecar is the PNG path with a .json extension, so Flags/Lion.png reads Flags/Lion.json.
   // A malformed sidecar drops only the metadata, and the emblem still loads with defaults.
   HeraldryEmblemMetadata meta=null; string metaPath=Path.ChangeExtension(path,".json"); if(metadata&&File.Exists(metaPath)){try{meta=JsonUtility.FromJson<HeraldryEmblemMetadata>(File.ReadAllText(metaPath));}catch(Exception e){log.LogWarning("Heraldry emblem metadata skipped for "+Path.GetFileName(path)+": "+e.GetType().Name);}}
   // Example: with root C:\E and path C:\E\Flags\red_lion.png, rel is "Flags\red_lion.png",
   // portable is "Flags/red_lion", and parts is ["Flags","red_lion.png"]. The prefix length
   // matches because ScanFolders returns paths under the full form of the root.
   string rel=path.Substring(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar).Length).TrimStart(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar),portable=Path.ChangeExtension(rel,null).Replace(Path.DirectorySeparatorChar,'/').Replace(Path.AltDirectorySeparatorChar,'/');string[] parts=rel.Split(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
   // The ID always comes from the file's location; a differing id in the sidecar is only logged.
   if(meta!=null&&!string.IsNullOrWhiteSpace(meta.id)&&meta.id!=portable)log.LogWarning("Heraldry ID override ignored; using portable PNG-relative ID: "+portable);
   // Non-blank sidecar values win. Otherwise the name is Pretty(ID), and the category is the first
   // subfolder, or "Clans"/"Custom" by source for files at the root. With no sidecar the emblem is
   // enabled.
   defs.Add(new HeraldryEmblemDef{emblemId=portable,displayName=meta!=null&&!string.IsNullOrWhiteSpace(meta.displayName)?meta.displayName.Trim():Pretty(portable),category=meta!=null&&!string.IsNullOrWhiteSpace(meta.category)?meta.category.Trim():(parts.Length>1?parts[0]:(source=="ClanWarfare"?"Clans":"Custom")),source=source,enabled=meta==null||meta.enabled,texturePath=Path.GetFullPath(path),ownsTexture=true});
  }catch(Exception e){log.LogWarning("Skipped invalid Heraldry PNG "+Path.GetFileName(path)+": "+e.GetType().Name);}}
  return defs;
 }
 /// <summary>
 /// Walks the tree depth-first with an explicit stack. Files and folders carrying the reparse-point
 /// attribute are skipped, so links and junctions are never followed and cannot form cycles. An
 /// unreadable folder is logged and skipped while the others are still scanned.
 /// </summary>
 private static IEnumerable<string> ScanFolders(string root,ManualLogSource log){var outPaths=new List<string>();var folders=new Stack<string>();folders.Push(Path.GetFullPath(root));while(folders.Count>0){string f=folders.Pop();try{foreach(string p in Directory.GetFiles(f))if(string.Equals(Path.GetExtension(p),".png",StringComparison.OrdinalIgnoreCase)&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)==0)outPaths.Add(p);foreach(string sub in Directory.GetDirectories(f))if((File.GetAttributes(sub)&FileAttributes.ReparsePoint)==0)folders.Push(sub);}catch(Exception e){log.LogWarning("Heraldry emblem folder skipped: "+f+" — "+e.Message);}}return outPaths;}
 /// <summary>
 /// Example: "flags/red_lion-big" becomes "Flags / Red Lion Big". Lowercasing first lets
 /// ToTitleCase recase all-capital words too, so "RED" becomes "Red". A blank input gives "Emblem".
 /// </summary>
 internal static string Pretty(string value){if(string.IsNullOrWhiteSpace(value))return "Emblem";return string.Join(" / ",value.Replace('\\','/').Split('/').Select(part=>System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(part.Replace('_',' ').Replace('-',' ').ToLowerInvariant())));}
}
/// <summary>Plugin-folder <c>Emblems</c> (sibling of the plugin DLL): subfolders are supported.</summary>
public sealed class DllAdjacentEmblemProvider : IHeraldryEmblemProvider {
 private readonly string _folder=Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),"Emblems");
 public string FolderPath { get { return _folder; } }
 public string Source { get { return "DllAdjacent"; } }
 /// <summary>
 /// The sharedRoot argument is not used; this provider scans only its own folder.
 /// </summary>
 public IEnumerable<HeraldryEmblemDef> Load(string sharedRoot, ManualLogSource log){return LocalFolderEmblemProvider.LoadFolder(_folder,Source,log,true);}
}
/// <summary>
/// Reload calls Load on each source in order and treats a null result as empty; Source appears in
/// duplicate and count log messages.
/// </summary>
public interface IHeraldryEmblemProvider {
 string Source { get; }
 IEnumerable<HeraldryEmblemDef> Load(string sharedRoot, ManualLogSource log);
}
/// <summary>Optional read-only bridge to the ClanWarfare emblem cache. Absent ClanWarfare never disables the local folder.</summary>
public sealed class ClanWarfareEmblemProvider : IHeraldryEmblemProvider {
 public string Source { get { return "ClanWarfare"; } }
 public IEnumerable<HeraldryEmblemDef> Load(string sharedRoot, ManualLogSource log){
  // Finds the ClanWarfare assembly by probing every loaded assembly for the cache type, and
  // returns nothing when it is absent so the local sources still run.
  var asm=AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x=>x.GetType("EvtavelClanWarfare.UI.LocalEmblemCache",false)!=null);
  if(asm==null)return Array.Empty<HeraldryEmblemDef>();
  var t=asm.GetType("EvtavelClanWarfare.UI.LocalEmblemCache",false);
  if(t==null)return Array.Empty<HeraldryEmblemDef>();
  try{
   var fp=t.GetProperty("FolderPath",System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Static);
   string folder=fp!=null?fp.GetValue(null,null) as string:null;
   // Preferred path: ClanWarfare's own PNG folder, when it exists.
   if(!string.IsNullOrEmpty(folder)&&Directory.Exists(folder))return LocalFolderEmblemProvider.LoadFolder(folder,Source,log,false);
   // Both methods must resolve, with exactly the shown parameter lists, or control falls through
   // to the folder fallback.
   var names=t.GetMethod("GetNames",System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Static,null,Type.EmptyTypes,null);
   var texture=t.GetMethod("GetTexture",System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Static,null,new[]{typeof(string)},null);
   if(names!=null&&texture!=null){var ids=names.Invoke(null,null) as IEnumerable<string>;
    // An ID is kept only if it is non-blank, a matching PNG exists under folder, and the cache
    // texture is 1-4096 per side. The texture stays the cache's, so ownsTexture is false and
    // Reload never destroys it. Example: "north/wolf" gets category "north" and name "North /
    // Wolf".
    if(ids!=null){var defs=new List<HeraldryEmblemDef>();foreach(string id in ids.OrderBy(x=>x,StringComparer.OrdinalIgnoreCase)){if(string.IsNullOrWhiteSpace(id))continue;if(string.IsNullOrEmpty(folder)||!File.Exists(Path.Combine(folder,id.Replace('/',Path.DirectorySeparatorChar)+".png")))continue;var tex=texture.Invoke(null,new object[]{id}) as Texture2D;if(tex==null||tex.width<1||tex.height<1||tex.width>4096||tex.height>4096)continue;string category=id.Contains("/")?id.Substring(0,id.IndexOf('/')):"Clans";defs.Add(new HeraldryEmblemDef{emblemId=id,displayName=LocalFolderEmblemProvider.Pretty(id),category=category,source=Source,enabled=true,texture=tex});}
    // Once the methods resolve and return a sequence, this list is final even when empty, and the
    // folder fallback is not tried.
    return defs;}}
   // Fallback: the folder path alone.
   if(!string.IsNullOrEmpty(folder))return LocalFolderEmblemProvider.LoadFolder(folder,Source,log,false);
  }catch(Exception e){log.LogWarning("ClanWarfare cache bridge unavailable; trying its PNG folder: "+e.GetType().Name);
   // Fallback: ClanWarfare's PNG folder, still read-only.
   try{var fp=t.GetProperty("FolderPath",System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Static);string folder=fp!=null?fp.GetValue(null,null) as string:null;if(!string.IsNullOrEmpty(folder))return LocalFolderEmblemProvider.LoadFolder(folder,Source,log,false);}catch{}
  }
  return Array.Empty<HeraldryEmblemDef>();
 }
}
/// <summary>
/// The constructor creates both folders and runs a first Reload. Each Reload replaces the
/// registry's list, and Dispose destroys owned textures and clears the registry by passing null.
/// </summary>
public sealed class HeraldryEmblemLibrary : IDisposable {
 private readonly string _sharedRoot;
 public string SharedPath { get { return _sharedRoot; } }
 public string PrimaryPath { get { return _adjacentProvider.FolderPath; } }
 public int Count { get; private set; }
 private readonly ManualLogSource _log;
 private readonly HeraldryRegistry _registry;
 private readonly bool _clanProviderAvailable;
 private readonly DllAdjacentEmblemProvider _adjacentProvider=new DllAdjacentEmblemProvider();
 private readonly List<Texture2D> _ownedTextures=new List<Texture2D>();
 public HeraldryEmblemLibrary(string configPath,HeraldryRegistry registry,ManualLogSource log){
  // A failure to create the shared root propagates out of the constructor, unlike the
  // plugin-adjacent folder, whose failure is only logged.
  _sharedRoot=Path.Combine(configPath,"Evtavel","Heraldry","Emblems");_registry=registry;_log=log;
  Directory.CreateDirectory(_sharedRoot);
  try{Directory.CreateDirectory(_adjacentProvider.FolderPath);}catch(Exception e){_log.LogWarning("Heraldry DLL-adjacent Emblems folder could not be created: "+e.GetType().Name);}
  // Checked once; it affects only the log messages, while ClanWarfareEmblemProvider probes again
  // on every Reload.
  _clanProviderAvailable=AppDomain.CurrentDomain.GetAssemblies().Any(x=>x.GetType("EvtavelClanWarfare.UI.LocalEmblemCache",false)!=null);
  Reload();
  if(!_clanProviderAvailable)_log.LogInfo("ClanWarfare integration: unavailable, using local Heraldry emblems");
 }
 public int Reload(){
  foreach(var owned in _ownedTextures)if(owned!=null)UnityEngine.Object.Destroy(owned);_ownedTextures.Clear();
  // Array order sets precedence: ClanWarfare beats the plugin folder, which beats the config
  // folder. Example: "Flags/Lion" in the plugin folder and "flags/lion" in config collide, and the
  // config copy is logged and dropped.
  var defs=new List<HeraldryEmblemDef>();var providers=new IHeraldryEmblemProvider[]{ new ClanWarfareEmblemProvider(), _adjacentProvider, new LocalFolderEmblemProvider() };
  var ids=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  foreach(var provider in providers){
   IEnumerable<HeraldryEmblemDef> loaded=provider.Load(_sharedRoot,_log)??Enumerable.Empty<HeraldryEmblemDef>();
   int submitted=0;
   // Disabled entries are dropped before the ID check, so they never reserve their ID.
   foreach(var d in loaded){if(d==null||string.IsNullOrWhiteSpace(d.emblemId)||!d.enabled)continue;
    // A losing duplicate's texture is destroyed only when the definition owns it, so cache
    // textures stay untouched.
    if(!ids.Add(d.emblemId)){_log.LogWarning("Duplicate Heraldry ID skipped: "+d.emblemId+" from "+provider.Source+"; earlier source wins.");if(d.texture!=null&&d.ownsTexture)UnityEngine.Object.Destroy(d.texture);continue;}
    if(d.texture!=null&&d.ownsTexture)_ownedTextures.Add(d.texture);
    defs.Add(d);submitted++;
   }
   if(provider.Source=="ClanWarfare"&&_clanProviderAvailable)_log.LogInfo("ClanWarfare LocalEmblemCache available; registered "+submitted+" emblems");
  }
  _registry.SetExternalEmblems(defs);Count=defs.Count;
  _log.LogInfo("Heraldry emblems registered: "+defs.Count+"; local root="+PrimaryPath+" (read-only ClanWarfare first, DLL-adjacent, config)");return defs.Count;
 }
 public Texture2D GetTexture(HeraldryEmblemDef emblem){
  // Returns the cached texture, or null when there is neither a texture nor a path.
  if(emblem==null)return null;if(emblem.texture!=null||string.IsNullOrEmpty(emblem.texturePath))return emblem.texture;
  // On success the texture is cached on the definition and tracked for destruction by Reload or
  // Dispose. On failure the partial texture is destroyed, the emblem is marked disabled, and null
  // is returned.
  Texture2D tex=null;try{tex=new Texture2D(2,2,TextureFormat.RGBA32,false){name=emblem.emblemId,filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp};if(!ImageConversion.LoadImage(tex,File.ReadAllBytes(emblem.texturePath)))throw new InvalidDataException("PNG decode failed");emblem.texture=tex;_ownedTextures.Add(tex);return tex;}catch(Exception e){if(tex!=null)UnityEngine.Object.Destroy(tex);emblem.enabled=false;_log.LogWarning("Skipped invalid Heraldry PNG "+Path.GetFileName(emblem.texturePath)+": "+e.GetType().Name);return null;}
 }
 public void Dispose(){foreach(var t in _ownedTextures)if(t!=null)UnityEngine.Object.Destroy(t);_ownedTextures.Clear();_registry.SetExternalEmblems(null);}
}
//──────────────────────────────────────────────────────────────────────
// PNG validation
//──────────────────────────────────────────────────────────────────────
public static class HeraldryPngHeader {
 /// <summary>
 /// Width and height sit at bytes 16-23, so at least 24 bytes are needed. The first eight bytes
 /// must match a fixed signature and bytes 12-15 a fixed chunk tag. Both sizes are read big-endian
 /// as unsigned values, so bytes 00 00 02 00 give 512. A zero size, or one over 4096, fails.
 /// </summary>
 public static bool Valid(byte[] bytes){
  if(bytes==null||bytes.Length<24||bytes.Length>20971520)return false;
  byte[] sig={137,80,78,71,13,10,26,10};for(int i=0;i<sig.Length;i++)if(bytes[i]!=sig[i])return false;
  if(bytes[12]!=73||bytes[13]!=72||bytes[14]!=68||bytes[15]!=82)return false;
  uint width=((uint)bytes[16]<<24)|((uint)bytes[17]<<16)|((uint)bytes[18]<<8)|bytes[19];
  uint height=((uint)bytes[20]<<24)|((uint)bytes[21]<<16)|((uint)bytes[22]<<8)|bytes[23];
  return width>0&&height>0&&width<=4096&&height<=4096;
 }
}
}
