/*
 * Drives heraldry on one placed world object: each enabled instance joins a static set, polls its
 * saved selection every half second and reapplies or restores its materials to match. Subclasses
 * supply the target type and Resolve, which finds the renderer surfaces to paint. Ready must run
 * first because it builds the material controller on demand. A selection is keyed by world UID,
 * network object ID, prefab and type, so Apply, RestoreOriginal and Refresh all need Identity to
 * succeed. Apply paints first and saves second, undoing both the visuals and the in-memory save
 * when the write fails.
 */
namespace RalveVex.Rendering;

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using RalveVex.Core;

/// <summary>Shared single-instance world object controller.</summary>
public abstract class WorldHeraldryTarget:MonoBehaviour,IHeraldryTarget{
 protected HeraldryMaterialController Materials;
 /// <summary>
 /// Holds every enabled instance so RefreshAll can reach them; entries leave only in OnDestroy, not
 /// on disable.
 /// </summary>
 private static readonly HashSet<WorldHeraldryTarget>Active=new();
 private float _nextCheck;
 /// <summary>
 /// _appliedKey is the selection key now painted, compared in Refresh to skip redundant work;
 /// _previewKey pairs a source texture instance with a selection key for the cached preview.
 /// </summary>
 private string _appliedKey,_previewKey,_lastWarning;
 private readonly HashSet<string>_diagnosed=new();
 private Texture2D _preview;
 public abstract string TargetType{get;}
 protected abstract bool Resolve(out List<HeraldrySurface>surfaces,out string reason);
 private void OnEnable()=>Active.Add(this);
 /// <summary>Refreshes all active world targets in the scene.</summary>
 public static void RefreshAll(){foreach(var t in Active.ToArray())if(t!=null)t.Refresh();}
 public string Prefab=>HeraldryRuntime.NormalizePrefabIdentity(gameObject.name);
 public string DisplayName=>Prefab+" (single instance)";
 private bool Identity(out long worldId,out string objectId){
  worldId=0;objectId=null;
  var view=GetComponent<ZNetView>();
  if(ZNet.instance==null||ZNet.instance.GetWorld()==null||view==null||!view.IsValid()||view.GetZDO()==null)return false;
  worldId=ZNet.instance.GetWorldUID();
  ZDOID id=view.GetZDO().m_uid;
  if(worldId==0||id==ZDOID.None)return false;
  objectId=id.ToString();
  return true;
 }
 protected bool Ready(out string reason){
  reason=null;
  if(HeraldryRuntime.Compositor==null||HeraldryRuntime.Saves==null){reason="Heraldry is not initialized.";return false;}
  // Builds the material controller on the first successful call; Materials stays null until then,
  // which is why Restore uses a null-conditional call.
  Materials??=new HeraldryMaterialController(HeraldryRuntime.Compositor);
  return true;
 }
 public HeraldrySelection SavedSelection=>HeraldryRuntime.Saves!=null&&Identity(out var w,out var o)?HeraldryRuntime.Saves.GetWorld(w,o,Prefab,TargetType):null;
 public bool CanApply(out string reason){
  if(!Ready(out reason)||!Resolve(out _,out reason))return false;
  if(!Identity(out _,out _)){reason="Waiting for world object identity.";return false;}
  return true;
 }
 public bool Apply(HeraldrySelection selection,out string reason){
  if(!CanApply(out reason)||!HeraldryRuntime.Compositor.Registry.ValidateTarget(TargetType,Prefab,selection)){reason??="Select an available emblem and valid style.";return false;}
  if(!Resolve(out var surfaces,out reason)||!ApplyVisual(surfaces,selection,out reason))return false;
  Identity(out long world,out string objectId);var previous=SavedSelection;
  try{HeraldryRuntime.Saves.SetWorld(world,objectId,Prefab,TargetType,selection);}
  catch(Exception e){Materials.Restore();_appliedKey=null;HeraldryRuntime.Saves.RevertWorldInMemory(world,objectId,Prefab,TargetType,previous);reason="Heraldry save failed: "+e.Message;Refresh();return false;}
  _appliedKey=HeraldryRuntime.Compositor.SelectionKey(TargetType,selection);
  HeraldryRuntime.Log.LogInfo(TargetType+" Apply: prefab="+Prefab+" object="+objectId+" emblem="+selection.emblemId);
  return true;
 }
 public bool RestoreOriginal(out string reason){
  if(!Ready(out reason))return false;if(!Identity(out long world,out string objectId)){reason="Waiting for world object identity.";return false;}
  var previous=SavedSelection;
  try{HeraldryRuntime.Saves.SetWorld(world,objectId,Prefab,TargetType,null);}
  catch(Exception e){HeraldryRuntime.Saves.RevertWorldInMemory(world,objectId,Prefab,TargetType,previous);reason=e.Message;return false;}
  Restore();
  HeraldryRuntime.Log.LogInfo(TargetType+" Restore Original: prefab="+Prefab+" object="+objectId);
  return true;
 }
 public Texture2D Preview(HeraldrySelection selection){
  if(!Ready(out var reason)||!Resolve(out var surfaces,out reason)||!HeraldryRuntime.Compositor.Registry.ValidateTarget(TargetType,Prefab,selection)){ClearPreview();return null;}
  var source=Materials.SourceTexture(surfaces[0]);if(source==null)return null;
  // Keying by the source texture's instance ID makes a swapped base texture invalidate the cache
  // even when the selection is unchanged.
  var key=source.GetInstanceID()+"|"+HeraldryRuntime.Compositor.SelectionKey(TargetType,selection);
  if(_preview!=null&&key==_previewKey)return _preview;ClearPreview();
  try{_preview=HeraldryRuntime.Compositor.ComposeOverlay(TargetType,source,selection);_previewKey=key;}
  catch(Exception e){Warn("Preview failed: "+e.Message);}
  return _preview;
 }
 private bool ApplyVisual(List<HeraldrySurface>surfaces,HeraldrySelection selection,out string reason){
  foreach(var s in surfaces){var mat=Materials.Source(s.Renderer,s.Slot);
   if(_diagnosed.Add(s.Renderer.name+"|"+s.Slot+"|"+mat.name))HeraldryAlbedo.Diagnose(gameObject,Prefab,s,mat);}
  return Materials.Apply(surfaces,t=>HeraldryRuntime.Compositor.ComposeOverlay(TargetType,t,selection),out reason);
 }
 /// <summary>
 /// Throttles Refresh to twice per second; unscaled time keeps the polling going while the game is
 /// paused or slowed.
 /// </summary>
 private void Update(){if(Time.unscaledTime<_nextCheck)return;_nextCheck=Time.unscaledTime+0.5f;Refresh();}
 public void Refresh(){
  try{if(!Ready(out _))return;var selection=SavedSelection;
   if(selection==null){if(Materials.Count>0||_appliedKey!=null)Restore();return;}
   // An unresolvable saved emblem or style only strips the visuals; the save entry is left
   // untouched so it applies again once the catalogue provides it.
   if(!HeraldryRuntime.Compositor.Registry.ValidateTarget(TargetType,Prefab,selection)){Restore();Warn("Missing emblem/style; saved ID retained: "+selection.emblemId);return;}
   // Skips repainting when the same key is applied, materials are held, and the controller reports
   // no outside change.
   var key=HeraldryRuntime.Compositor.SelectionKey(TargetType,selection);if(_appliedKey==key&&Materials.Count>0&&!Materials.HasChanged())return;
   if(!Resolve(out var s,out string r)){Restore();Warn(r);return;}
   if(ApplyVisual(s,selection,out r)){_appliedKey=key;_lastWarning=null;HeraldryRuntime.Log.LogInfo(TargetType+" Reapply: "+Prefab+" emblem="+selection.emblemId);}else Warn(r);
  }catch(Exception e){Warn("Refresh failed: "+e.Message);}
 }
 /// <summary>
 /// Suppresses repeats of the last warning so the half-second poll does not flood the log; a
 /// successful reapply clears it.
 /// </summary>
 private void Warn(string reason){if(_lastWarning==reason)return;_lastWarning=reason;HeraldryRuntime.Log.LogWarning(TargetType+": "+reason);}
 private void ClearPreview(){if(_preview!=null&&HeraldryRuntime.Compositor!=null)HeraldryRuntime.Compositor.ReleaseGenerated(_preview);_preview=null;_previewKey=null;}
 public void Restore(){Materials?.Restore();ClearPreview();_appliedKey=null;}
 protected virtual void OnDestroy(){Restore();Active.Remove(this);}
}
