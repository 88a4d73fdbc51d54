/*
 * Lists the three kinds of object an emblem can be applied to.
 */
using BepInEx.Logging;
using RalveVex.Assets;
using UnityEngine;

namespace RalveVex.Core {
public enum HeraldryObjectType { Sail, Banner, Cape }
}
