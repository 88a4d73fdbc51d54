/*
 * Defines the JSON shapes for the bundled catalogue and the player save, a query layer over the
 * catalogue, and the manager that reads and writes the player file. The registry hides disabled
 * entries and checks a selection's style, profile, colours, object type and scale range. Emblem
 * presence is checked separately, so a save can keep an ID the catalogue has lost. The save
 * manager loads once at construction and swaps any slot that fails those checks for catalogue
 * defaults. It writes the whole document after every Set, SetCape or SetWorld call, while the
 * Revert methods change only memory.
 */
namespace RalveVex.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>Registry manifest schema.</summary>
[Serializable]public sealed class HeraldryRegistryDef{public int schemaVersion=1;public HeraldryStyleDef[]styles=new HeraldryStyleDef[0];public HeraldryEmblemDef[]emblems=new HeraldryEmblemDef[0];public HeraldryColorDef[]colors=new HeraldryColorDef[0];public HeraldryProfileDef[]profiles=new HeraldryProfileDef[0];}
[Serializable]public sealed class HeraldryStyleDef{public string styleId,displayName,objectType,profileId,prefabName;public bool enabled=true,allowHeraldry=true;public string baseColorId="natural";}
/// <summary>
/// texture, ownsTexture and texturePath are marked NonSerialized, so they never round-trip through
/// JSON and must be filled at runtime.
/// </summary>
[Serializable]public sealed class HeraldryEmblemDef{public string emblemId,displayName,category,shape,source;[NonSerialized]public Texture2D texture;[NonSerialized]public bool ownsTexture;[NonSerialized]public string texturePath;public bool enabled=true;}
[Serializable]public sealed class HeraldryColorDef{public string colorId,displayName;public float[]rgba;public bool enabled=true;}
[Serializable]public sealed class HeraldryProfileDef{
 public string profileId,objectType,rendererName,prefabName,rendererType,materialName,shaderName,sourceTextureName,maskAsset;
 public int sourceTextureWidth,sourceTextureHeight;
 public float emblemRotation,uvMinX,uvMinY,surfaceAspect;public int minimumResolution;public bool mirrorU,mirrorV;
 public string[]rendererPaths=new string[0];public string materialProperty="_MainTex";
 public float emblemCenterX=.5f,emblemCenterY=.5f,emblemScale=.28f,emblemOpacity=1,uvMaxX=1,uvMaxY=1;
 public int styleGrid=1;public bool tintPrimary=true,supportsTrim=true;
}
/// <summary>Serializable heraldry selection.</summary>
[Serializable]public sealed class HeraldrySelection{public string objectType="Sail",styleId,emblemId,primaryColorId,secondaryColorId,trimColorId,placementId;public float emblemScale=1;public HeraldrySelection Clone()=>(HeraldrySelection)MemberwiseClone();}
/// <summary>Player heraldry save document.</summary>
[Serializable]public sealed class PlayerHeraldrySave{public int schemaVersion=1;public HeraldrySelection sail;public HeraldrySelection banner;public HeraldrySelection cape;public CapeHeraldryAssignment[]capeAssignments=new CapeHeraldryAssignment[0];public WorldHeraldryAssignment[]worldAssignments=new WorldHeraldryAssignment[0];}
[Serializable]public sealed class CapeHeraldryAssignment{public long playerId;public string prefabName;public HeraldrySelection selection;}
/// <summary>
/// World choices are keyed by all four of world ID, object ID, prefab name and object type.
/// </summary>
[Serializable]public sealed class WorldHeraldryAssignment{public long worldId;public string objectId,prefabName,objectType;public HeraldrySelection selection;}
/// <summary>Searchable validated registry view.</summary>
public sealed class HeraldryRegistry{
 private HeraldryEmblemDef[]_externalEmblems=new HeraldryEmblemDef[0];
 public HeraldryRegistryDef Data{get;private set;}
 public HeraldryRegistry(HeraldryRegistryDef data){Data=data;}
 /// <summary>
 /// A style is offered only if it is enabled, allows heraldry, matches the type and points at an
 /// existing profile.
 /// </summary>
 public IEnumerable<HeraldryStyleDef>Styles(string type)=>Data.styles.Where(x=>x.enabled&&x.allowHeraldry&&x.objectType==type&&Profile(x.profileId)!=null);
 /// <summary>
 /// External emblems come first, so after disabled entries are dropped and IDs are grouped
 /// case-insensitively, an external emblem replaces a bundled one with the same ID; a disabled
 /// external entry does not hide an enabled bundled one.
 /// </summary>
 public IEnumerable<HeraldryEmblemDef>Emblems=>_externalEmblems.Concat(Data.emblems).Where(x=>x.enabled).GroupBy(x=>x.emblemId,StringComparer.OrdinalIgnoreCase).Select(x=>x.First());
 public IEnumerable<HeraldryColorDef>Colors=>Data.colors.Where(x=>x.enabled);
 public HeraldryStyleDef Style(string id)=>Data.styles.FirstOrDefault(x=>x.styleId==id&&x.enabled);
 public HeraldryEmblemDef Emblem(string id)=>Emblems.FirstOrDefault(x=>string.Equals(x.emblemId,id,StringComparison.OrdinalIgnoreCase));
 public void SetExternalEmblems(IEnumerable<HeraldryEmblemDef>emblems)=>_externalEmblems=(emblems??Enumerable.Empty<HeraldryEmblemDef>()).ToArray();
 public HeraldryColorDef Color(string id)=>Data.colors.FirstOrDefault(x=>x.colorId==id&&x.enabled);
 public HeraldryProfileDef Profile(string id)=>Data.profiles.FirstOrDefault(x=>x.profileId==id);
 /// <summary>
 /// Colours are taken by position from the enabled list, skipping index 0: with two enabled colours
 /// the primary becomes the second one, while secondary and trim fall back to the IDs white and
 /// gold. An empty catalogue yields empty style, emblem and placement IDs, which later fail
 /// validation.
 /// </summary>
 public HeraldrySelection Default(string type){var s=Styles(type).FirstOrDefault();var cs=Colors.ToArray();var g=Emblems.FirstOrDefault();return new HeraldrySelection{objectType=type,styleId=s?.styleId??"",emblemId=g?.emblemId??"",primaryColorId=cs.Length>1?cs[1].colorId:"natural",secondaryColorId=cs.Length>2?cs[2].colorId:"white",trimColorId=cs.Length>3?cs[3].colorId:"gold",placementId=s?.profileId??"",emblemScale=1};}
 /// <summary>
 /// Overrides the Default choice with fixed colour and emblem IDs only when the registry has them
 /// enabled or available, and sets the scale to 1.5.
 /// </summary>
 public HeraldrySelection DefaultForStyle(HeraldryStyleDef style){var s=Default(style.objectType);s.styleId=style.styleId;s.placementId=style.profileId;s.primaryColorId=Color("red")!=null?"red":s.primaryColorId;s.secondaryColorId=Color("black")!=null?"black":s.secondaryColorId;s.trimColorId=Color("black")!=null?"black":s.trimColorId;s.emblemId=Emblem("calsafen_rune")!=null?"calsafen_rune":s.emblemId;s.emblemScale=1.5f;return s;}
 public bool Validate(string type,HeraldrySelection s)=>ValidateExceptEmblem(type,s)&&Emblem(s.emblemId)!=null;
 /// <summary>
 /// Also requires the style to be bound to this prefab; style is dereferenced only after Validate
 /// has confirmed it exists.
 /// </summary>
 public bool ValidateTarget(string type,string prefab,HeraldrySelection selection){var style=selection==null?null:Style(selection.styleId);return Validate(type,selection)&&style.prefabName==prefab;}
 /// <summary>Validates everything except the emblem, retaining saved ID.</summary>
 public bool ValidateExceptEmblem(string type,HeraldrySelection s){var st=s==null?null:Style(s.styleId);return st!=null&&s.objectType==type&&st.objectType==type&&Profile(st.profileId)!=null&&Color(s.primaryColorId)!=null&&Color(s.secondaryColorId)!=null&&Color(s.trimColorId)!=null&&s.emblemScale>=.4f&&s.emblemScale<=2;}
}
public sealed class HeraldrySaveManager{
 private readonly string _path;private readonly HeraldryRegistry _registry;private readonly BepInEx.Logging.ManualLogSource _log;
 public PlayerHeraldrySave Current{get;private set;}
 public HeraldrySaveManager(string configPath,HeraldryRegistry registry,BepInEx.Logging.ManualLogSource log){_path=System.IO.Path.Combine(configPath,"RalveVex","player-heraldry.json");_registry=registry;_log=log;Load();}
 private PlayerHeraldrySave Defaults()=>new(){sail=_registry.Default("Sail"),banner=_registry.Default("Banner"),cape=_registry.Default("Cape")};
 private void Load(){
  if(!System.IO.File.Exists(_path)){Current=Defaults();return;}
  // A file that parses to null falls back to defaults, and any read or parse exception lands in
  // the catch and discards the whole file.
  try{Current=UnityEngine.JsonUtility.FromJson<PlayerHeraldrySave>(System.IO.File.ReadAllText(_path))??Defaults();
   // A slot whose style, colours or scale no longer check out is reset, while one that only lacks
   // its emblem is kept and just warned about.
   if(!_registry.ValidateExceptEmblem("Sail",Current.sail))Current.sail=_registry.Default("Sail");else WarnMissingEmblem("Sail",Current.sail);
   if(!_registry.ValidateExceptEmblem("Banner",Current.banner))Current.banner=_registry.Default("Banner");else WarnMissingEmblem("Banner",Current.banner);
   if(!_registry.ValidateExceptEmblem("Cape",Current.cape))Current.cape=_registry.Default("Cape");else WarnMissingEmblem("Cape",Current.cape);}
  catch(Exception e){_log.LogWarning("Heraldry save could not be loaded; defaults are active. "+e.Message);Current=Defaults();}
 }
 private void WarnMissingEmblem(string type,HeraldrySelection selection){if(_registry.Emblem(selection.emblemId)==null)_log.LogWarning("Saved "+type+" emblem is unavailable; retaining its ID until the library is restored.");}
 /// <summary>
 /// Writes to a temporary file first, then swaps it in and keeps the previous file as .bak; when no
 /// file exists yet, the temporary file is simply moved into place.
 /// </summary>
 public void Save(){System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path));var tmp=_path+".tmp";System.IO.File.WriteAllText(tmp,UnityEngine.JsonUtility.ToJson(Current,true));if(System.IO.File.Exists(_path))System.IO.File.Replace(tmp,_path,_path+".bak");else System.IO.File.Move(tmp,_path);}
 /// <summary>
 /// Any type other than Banner or Cape, including null, reads the sail slot; Set routes the same
 /// way.
 /// </summary>
 public HeraldrySelection Get(string type)=>type=="Banner"?Current.banner:type=="Cape"?Current.cape:Current.sail;
 public void Set(string type,HeraldrySelection selection){if(type=="Banner")Current.banner=selection;else if(type=="Cape")Current.cape=selection;else Current.sail=selection;Save();}
 public HeraldrySelection GetCape(long playerId,string prefab)=>(Current.capeAssignments??new CapeHeraldryAssignment[0]).FirstOrDefault(x=>x!=null&&x.playerId==playerId&&x.prefabName==prefab)?.selection;
 /// <summary>
 /// Removes every entry for this player and prefab, then adds a clone of the selection; passing
 /// null therefore deletes the assignment.
 /// </summary>
 public void RevertCapeInMemory(long playerId,string prefab,HeraldrySelection selection){var a=(Current.capeAssignments??new CapeHeraldryAssignment[0]).Where(x=>x!=null&&(x.playerId!=playerId||x.prefabName!=prefab)).ToList();if(selection!=null)a.Add(new(){playerId=playerId,prefabName=prefab,selection=selection.Clone()});Current.capeAssignments=a.ToArray();}
 /// <summary>
 /// Rejects a zero player ID or empty prefab before touching memory, so the thrown
 /// ArgumentException leaves the assignments unchanged.
 /// </summary>
 public void SetCape(long playerId,string prefab,HeraldrySelection selection){if(playerId==0||string.IsNullOrEmpty(prefab))throw new ArgumentException("A real local character and cape are required.");RevertCapeInMemory(playerId,prefab,selection);Save();}
 public HeraldrySelection GetWorld(long worldId,string objectId,string prefab,string type)=>(Current.worldAssignments??new WorldHeraldryAssignment[0]).FirstOrDefault(x=>x!=null&&x.worldId==worldId&&x.objectId==objectId&&x.prefabName==prefab&&x.objectType==type)?.selection;
 public void RevertWorldInMemory(long worldId,string objectId,string prefab,string type,HeraldrySelection selection){var a=(Current.worldAssignments??new WorldHeraldryAssignment[0]).Where(x=>x!=null&&(x.worldId!=worldId||x.objectId!=objectId||x.prefabName!=prefab||x.objectType!=type)).ToList();if(selection!=null)a.Add(new(){worldId=worldId,objectId=objectId,prefabName=prefab,objectType=type,selection=selection.Clone()});Current.worldAssignments=a.ToArray();}
 /// <summary>
 /// If Save throws after the in-memory edit, the new entry stays in memory; callers undo it with
 /// RevertWorldInMemory.
 /// </summary>
 public void SetWorld(long worldId,string objectId,string prefab,string type,HeraldrySelection selection){if(worldId==0||string.IsNullOrEmpty(objectId)||string.IsNullOrEmpty(prefab))throw new ArgumentException("A real world object identity is required.");RevertWorldInMemory(worldId,objectId,prefab,type,selection);Save();}
}
