/*
 * Makes vanilla banner pieces decoratable. A Harmony postfix on Piece.Awake attaches a
 * BannerHeraldryTarget to every supported banner, and each instance registers itself in a static
 * set so all can be restored together. A crosshair raycast picks the banner the panel edits.
 * Resolve then collects the cloth surfaces that the shared WorldHeraldryTarget logic paints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RalveVex.Rendering
{
    public sealed class BannerHeraldryTarget : WorldHeraldryTarget
    {
        private static readonly HashSet<BannerHeraldryTarget> Active = new HashSet<BannerHeraldryTarget>();
        public static BannerHeraldryTarget Selected { get; private set; }
        public override string TargetType { get { return "Banner"; } }
        private void Awake() { Active.Add(this); }
        /// <summary>
        /// Accepts exactly the prefix plus two digits from 01 to 11. For example, piece_banner05
        /// parses to 5 and passes, while piece_banner5 fails the length check of 14.
        /// </summary>
        public static bool Supported(string prefab) { int n; return prefab != null && prefab.StartsWith("piece_banner", StringComparison.Ordinal) && prefab.Length == 14 && int.TryParse(prefab.Substring(12), out n) && n >= 1 && n <= 11; }
        public static void SelectCrosshair()
        {
            // Selected is cleared first, so a miss or an unsupported hit leaves no banner
            // selected.
            Selected = null; if (Player.m_localPlayer == null || GameCamera.instance == null) return;
            if (!Physics.Raycast(GameCamera.instance.transform.position, GameCamera.instance.transform.forward, out var hit, 15.0f)) return;
            var piece = hit.collider.GetComponentInParent<Piece>(); if (piece == null || !Supported(HeraldryRuntime.NormalizePrefabIdentity(piece.name))) return;
            Selected = piece.GetComponent<BannerHeraldryTarget>(); if (Selected == null) Selected = piece.gameObject.AddComponent<BannerHeraldryTarget>();
        }
        /// <summary>
        /// The set is copied before iterating and destroyed entries are skipped; the selection is
        /// dropped afterwards.
        /// </summary>
        public static void RestoreAll() { foreach (var t in Active.ToArray()) if (t != null) t.Restore(); Selected = null; }
        protected override void OnDestroy() { base.OnDestroy(); Active.Remove(this); if (Selected == this) Selected = null; }
        protected override bool Resolve(out List<HeraldrySurface> surfaces, out string reason)
        {
            surfaces = new List<HeraldrySurface>(); if (!Ready(out reason)) return false;
            if (!Supported(Prefab)) { reason = "Target a vanilla banner (piece_banner01 through piece_banner11)."; return false; }
            var wear = GetComponent<WearNTear>();
            // Renderers under WearNTear fragment roots are skipped; without a WearNTear nothing is
            // excluded.
            var destroyed = wear == null || wear.m_fragmentRoots == null ? new Transform[0] : wear.m_fragmentRoots.Where(x => x != null).Select(x => x.transform).ToArray();
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;
                if (destroyed.Any(x => renderer.transform == x || renderer.transform.IsChildOf(x))) continue;
                // A mesh renderer needs a MeshFilter with a mesh; a skinned renderer is kept
                // without one.
                var filter = renderer.GetComponent<MeshFilter>(); if (!(renderer is SkinnedMeshRenderer) && (filter == null || filter.sharedMesh == null)) continue;
                var mats = renderer.sharedMaterials;
                for (var i = 0; i < mats.Length; i++)
                {
                    // Only slots whose source material uses the Custom/Vegetation shader and
                    // exposes an albedo property become surfaces.
                    var m = Materials.Source(renderer, i); if (m == null || m.shader == null || m.shader.name != "Custom/Vegetation") continue;
                    var prop = HeraldryAlbedo.Property(m); if (prop != null) surfaces.Add(new HeraldrySurface { Renderer = renderer, Slot = i, Property = prop });
                }
            }
            reason = surfaces.Count == 0 ? "No supported live banner cloth albedo surface was found." : null; return surfaces.Count > 0;
        }
    }
    [HarmonyPatch(typeof(Piece), "Awake")]
    internal static class HeraldryBannerLifecyclePatch
    {
        /// <summary>
        /// Runs for every piece but only attaches to supported banners that lack the component, so
        /// repeated Awake calls never stack components.
        /// </summary>
        [HarmonyPostfix] private static void Postfix(Piece __instance) { if (BannerHeraldryTarget.Supported(HeraldryRuntime.NormalizePrefabIdentity(__instance.name)) && __instance.GetComponent<BannerHeraldryTarget>() == null) __instance.gameObject.AddComponent<BannerHeraldryTarget>(); }
    }
}
