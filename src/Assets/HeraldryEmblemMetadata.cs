/*
 * Describes one emblem's identifying fields and its enabled flag.
 */
namespace RalveVex.Assets;
using System;

[Serializable]public sealed class HeraldryEmblemMetadata{public string id,displayName,category;public bool enabled=true;}
