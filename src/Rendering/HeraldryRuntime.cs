/*
 * Links the game's ships to the heraldry renderer. Static fields hold the logger, selection store,
 * renderer and save manager, and the members that use them assume they are assigned before they
 * run. A Harmony postfix on Ship.Awake adds a ShipHeraldryTarget to every ship whose prefab name,
 * without its clone suffix, matches a Sail profile. The target hotkey casts a ray from the camera,
 * stores the ship it hits and adds an audit component that logs changes in renderer visibility.
 * CanApply checks the profile against the ship's renderer path, renderer type, material, shader
 * and texture before any sail is painted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace RalveVex.Rendering
{
    public static class HeraldryRuntime
    {
        public static ManualLogSource Log;
        public static HeraldrySelectionStore SelectionStore;
        public static HeraldryRenderer Compositor;
        public static Core.HeraldrySaveManager Saves;

        public static void AuditPrefab(Ship ship)
        {
            if (ship == null) return;
            // Instances carry a clone suffix that profiles do not, so the name is normalised
            // before the lookup.
            string name = NormalizePrefabIdentity(ship.gameObject.name);
            var profile = ProfileForShip(name);
            Log.LogInfo("Normalized ship identity: " + name);
            Log.LogInfo(profile == null ? "Unsupported Sail target=" + ship.gameObject.name : "Supported Sail profile matched: " + profile.prefabName);
            if (profile != null)
            {
                Renderer r;
                string reason;
                // Runs the full validation chain only for logging; the resolved renderer is not
                // kept.
                bool valid = ShipHeraldryTarget.CanApply(ship, profile, out r, out reason);
                Log.LogInfo(valid ? "Renderer validation PASS; Sail Apply ready." : "Renderer validation failed: " + reason);
            }
        }

        public static IEnumerable<GameObject> FindVanillaShipPrefabs()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs == null) yield break;
            foreach (GameObject prefab in scene.m_prefabs)
            {
                if (prefab == null || prefab.GetComponent<Ship>() == null) continue;
                yield return prefab;
            }
        }

        public static void AuditLoadedPrefabs() { foreach (GameObject prefab in FindVanillaShipPrefabs()) AuditPrefab(prefab.GetComponent<Ship>()); }

        public static string NormalizePrefabIdentity(string runtimeName)
        {
            const string suffix = "(Clone)";
            // Removes only one trailing "(Clone)": "Karve(Clone)" becomes "Karve", and names
            // without the suffix come back unchanged.
            if (string.IsNullOrEmpty(runtimeName) || !runtimeName.EndsWith(suffix, StringComparison.Ordinal)) return runtimeName;
            return runtimeName.Substring(0, runtimeName.Length - suffix.Length);
        }

        public static Core.HeraldryProfileDef ProfileForShip(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName) || Compositor == null) return null;
            Core.HeraldryRegistry registry = Compositor.Registry;
            // Ship variants and vehicle pieces must never inherit a Sail signature match.
            return registry.Styles("Sail").Select(x => registry.Profile(x.profileId)).FirstOrDefault(x => x != null && x.prefabName == prefabName);
        }

        public static string HierarchyPath(Transform root, Transform child)
        {
            if (root == null || child == null) return "<null>";
            var parts = new List<string>();
            Transform cursor = child;
            // Walks upward from the child and includes the root's own name as the first segment; a
            // child outside root produces a path up to the scene top instead.
            while (cursor != null) { parts.Add(cursor.name); if (cursor == root) break; cursor = cursor.parent; }
            parts.Reverse(); return string.Join("/", parts);
        }

        public static string TextureDescription(Texture texture)
        {
            if (texture == null) return "<null>";
            return texture.name + " " + texture.width + "x" + texture.height + " " + texture.GetType().Name + " id=" + texture.GetInstanceID();
        }
    }

    public sealed class ShipSailAudit : MonoBehaviour
    {
        /// <summary>
        /// Starting at -1 makes the first LateUpdate always log the current count.
        /// </summary>
        private int _lastActive = -1;

        private void LateUpdate()
        {
            if (GetComponent<Ship>() == null) return;
            // Inactive children are listed too, then only enabled renderers active in the
            // hierarchy are counted.
            int active = GetComponentsInChildren<Renderer>(true).Count(x => x.enabled && x.gameObject.activeInHierarchy);
            if (_lastActive != active)
            {
                _lastActive = active;
                HeraldryRuntime.Log.LogInfo("Sail renderer visibility changed ship=" + gameObject.name + " activeRenderers=" + active);
            }
        }
    }

    public sealed class HeraldrySelectionStore
    {
        public Core.HeraldrySelection Sail;
        public Ship Target;
    }

    public static class HeraldryInput
    {
        public static bool AllowsShortcut()
        {
            if (Player.m_localPlayer == null) return false;
            // Blocks the shortcut while chat has focus or while the console, a text prompt, the
            // menu, the inventory or a minimap text field is open.
            return (Chat.instance == null || !Chat.instance.HasFocus()) && !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible() && !Minimap.InTextInput();
        }
    }

    public sealed class ShipHeraldryHotkeys : MonoBehaviour
    {
        private BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> _targetKey;
        public void Configure(BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> targetKey) { _targetKey = targetKey; }
        private void Update()
        {
            if (HeraldryRuntime.SelectionStore == null || _targetKey == null || !HeraldryInput.AllowsShortcut()) return;
            // A shortcut whose main key is F7 never targets anything here, whatever its modifiers.
            if (_targetKey.Value.MainKey != KeyCode.F7 && _targetKey.Value.IsDown())
            {
                Ship ship = FindLookTarget(Player.m_localPlayer);
                // The stored target is replaced on every press, including with null when nothing
                // is hit.
                HeraldryRuntime.SelectionStore.Target = ship;
                if (ship != null)
                {
                    HeraldryRuntime.AuditPrefab(ship);
                    // Each ship gets at most one audit component, however often it is targeted.
                    if (ship.GetComponent<ShipSailAudit>() == null) ship.gameObject.AddComponent<ShipSailAudit>();
                    HeraldryRuntime.Log.LogInfo("Targeted one ship using Heraldry target hotkey: " + ship.gameObject.name + " instance=" + ship.GetInstanceID());
                }
                else HeraldryRuntime.Log.LogInfo("Heraldry targeting found no vanilla ship under player crosshair.");
            }
        }

        private static Ship FindLookTarget(Player player)
        {
            if (GameCamera.instance == null) return null;
            RaycastHit hit;
            // Only hits within 15 units of the camera along its forward axis count, and the ship
            // is found on the hit collider or any parent of it.
            if (!Physics.Raycast(GameCamera.instance.transform.position, GameCamera.instance.transform.forward, out hit, 15f)) return null;
            return hit.collider.GetComponentInParent<Ship>();
        }
    }

    public sealed class ShipHeraldryTarget : WorldHeraldryTarget
    {
        /// <summary>
        /// Tracks every live target so RestoreAll can reach them; the loop runs over a copy so the
        /// set may change while targets are restored.
        /// </summary>
        private static readonly HashSet<ShipHeraldryTarget> Active = new HashSet<ShipHeraldryTarget>();
        public override string TargetType { get { return "Sail"; } }
        private void Awake() { Active.Add(this); }
        public static void RestoreAll() { foreach (ShipHeraldryTarget target in Active.ToArray()) if (target != null) target.Restore(); }
        protected override void OnDestroy() { base.OnDestroy(); Active.Remove(this); }

        public static bool CanApply(Ship ship, Core.HeraldryProfileDef profile, out Renderer resolved, out string reason)
        {
            resolved = null; reason = null;
            // Every check fills reason and returns false, so resolved is only set when all of them
            // pass.
            if (ship == null || profile == null || HeraldryRuntime.NormalizePrefabIdentity(ship.gameObject.name) != profile.prefabName)
            { reason = "Target a supported ship with F9."; return false; }
            // Profiles must name exactly one renderer path and a material property.
            if (profile.rendererPaths == null || profile.rendererPaths.Length != 1 || string.IsNullOrEmpty(profile.materialProperty))
            { reason = "Sail profile is incomplete."; return false; }
            Renderer[] candidates = ship.GetComponentsInChildren<Renderer>(true)
                .Where(x => HeraldryRuntime.HierarchyPath(ship.transform, x.transform) == profile.rendererPaths[0]).ToArray();
            if (candidates.Length != 1) { reason = "Verified sail renderer path was not found or is ambiguous."; return false; }
            Renderer renderer = candidates[0];
            if (renderer.GetType().Name != profile.rendererType) { reason = "Sail renderer type mismatch."; return false; }
            ShipHeraldryTarget target = ship.GetComponent<ShipHeraldryTarget>();
            // When the ship already has a target with materials, the check uses the renderer's
            // source material from them instead of its current shared material.
            Material material = target == null || target.Materials == null ? renderer.sharedMaterial : target.Materials.Source(renderer, 0);
            if (material == null || material.shader == null || material.shader.name != profile.shaderName || material.name != profile.materialName)
            { reason = "Sail material or shader mismatch."; return false; }
            if (!material.HasProperty(profile.materialProperty)) { reason = "Verified sail albedo property is missing."; return false; }
            Texture texture = material.GetTexture(profile.materialProperty);
            // The texture must match the verified name and exact size, so a sail that is
            // retextured or resized is refused.
            if (texture == null || texture.name != profile.sourceTextureName || texture.width != profile.sourceTextureWidth || texture.height != profile.sourceTextureHeight)
            { reason = "Sail source texture mismatch."; return false; }
            resolved = renderer;
            return true;
        }

        protected override bool Resolve(out List<HeraldrySurface> surfaces, out string reason)
        {
            surfaces = new List<HeraldrySurface>();
            // Ready runs before the profile lookup, and the one surface uses material slot 0 with
            // the profile's property.
            if (!Ready(out reason)) return false;
            Core.HeraldryProfileDef profile = HeraldryRuntime.ProfileForShip(Prefab);
            Renderer renderer;
            if (!CanApply(GetComponent<Ship>(), profile, out renderer, out reason)) return false;
            surfaces.Add(new HeraldrySurface { Renderer = renderer, Slot = 0, Property = profile.materialProperty });
            return true;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Ship), "Awake")]
    internal static class HeraldryShipLifecyclePatch
    {
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix(Ship __instance)
        {
            // Runs after every Ship.Awake, and because of the component check a ship never gets a
            // second target.
            if (HeraldryRuntime.ProfileForShip(HeraldryRuntime.NormalizePrefabIdentity(__instance.name)) != null && __instance.GetComponent<ShipHeraldryTarget>() == null)
                __instance.gameObject.AddComponent<ShipHeraldryTarget>();
        }
    }
}
