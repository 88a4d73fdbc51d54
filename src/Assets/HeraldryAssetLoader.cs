/*
 * Reads the bundled catalogue and mask images from the folder holding the running assembly.
 * LoadRegistry writes an empty catalogue file when none exists, then accepts only schema version
 * 1. LoadMask returns pixels resized to the requested size, or null when the path is empty, leads
 * outside that folder, is missing, or is not a decodable image.
 */
namespace RalveVex.Assets;
using System;
using BepInEx.Logging;
using RalveVex.Core;
using UnityEngine;

/// <summary>Loads the bundled registry and mask images.</summary>
public sealed class HeraldryAssetLoader{private readonly string _assetPath;private readonly ManualLogSource _log;
 public HeraldryAssetLoader(string pluginPath,ManualLogSource log){_assetPath=System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);_log=log;}
 public HeraldryRegistry LoadRegistry(){
  var path=System.IO.Path.Combine(_assetPath,"Config","registry.json");
  if(!System.IO.File.Exists(path)){
   System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
   System.IO.File.WriteAllText(path,UnityEngine.JsonUtility.ToJson(new HeraldryRegistryDef(),true));
   _log.LogWarning("Registry missing; created empty registry at "+path);
  }
  var def=UnityEngine.JsonUtility.FromJson<HeraldryRegistryDef>(System.IO.File.ReadAllText(path));
  if(def==null||def.schemaVersion!=1)throw new System.IO.InvalidDataException("Unsupported Heraldry registry schema at "+path);
  return new HeraldryRegistry(def);
 }
 /// <summary>Loads and size-normalizes a mask image.</summary>
 public Color32[]LoadMask(string relativePath,int width,int height){
  // Both paths are made absolute; the trailing separator on the root stops a neighbouring folder
  // whose name merely starts with the same text from passing the prefix check.
  if(string.IsNullOrEmpty(relativePath))return null;var root=System.IO.Path.GetFullPath(_assetPath+System.IO.Path.DirectorySeparatorChar);var path=System.IO.Path.GetFullPath(System.IO.Path.Combine(_assetPath,relativePath));
  if(!path.StartsWith(root,StringComparison.OrdinalIgnoreCase)||!System.IO.File.Exists(path))return null;
  var raw=new Texture2D(2,2,TextureFormat.RGBA32,false);if(!ImageConversion.LoadImage(raw,System.IO.File.ReadAllBytes(path))){UnityEngine.Object.Destroy(raw);return null;}
  // Scales on the GPU by blitting into a temporary render texture and reading it back, then
  // restores the previously active render texture and destroys both textures, returning only the
  // width×height Color32 array.
  var resized=new Texture2D(width,height,TextureFormat.RGBA32,false);var temp=RenderTexture.GetTemporary(width,height,0,RenderTextureFormat.ARGB32);Graphics.Blit(raw,temp);var previous=RenderTexture.active;RenderTexture.active=temp;resized.ReadPixels(new Rect(0,0,width,height),0,0);resized.Apply();RenderTexture.active=previous;RenderTexture.ReleaseTemporary(temp);UnityEngine.Object.Destroy(raw);var pixels=resized.GetPixels32();UnityEngine.Object.Destroy(resized);return pixels;
 }
}
