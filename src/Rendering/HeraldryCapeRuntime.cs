/*
 * Keeps the local player's equipped cape painted with the saved heraldry selection. Resolve reads
 * the equipped shoulder item and its spawned visual instances through reflected private fields,
 * and resets all applied state whenever the player, character, cape or instance list changes. It
 * then finds the cloth renderers, which Refresh passes to the material controller along with a
 * compose callback. Refresh runs every half second from Update, and in a short burst after the
 * Harmony postfix reports that the local cape was attached. Preview, Apply and Remove are the
 * caller-driven paths; Apply and Remove write the save store and roll it back in memory if the
 * write throws.
 */
using RalveVex.Core;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RalveVex.Rendering
{
    public sealed class CapeHeraldryRuntime : MonoBehaviour, IHeraldryTarget
    {
        /// <summary>
        /// Reflected private fields. Any of them is null if the game lacks the field; Resolve then
        /// reports the API as unsupported and IsLocalShoulder returns false.
        /// </summary>
        private static readonly FieldInfo Shoulder = AccessTools.Field(typeof(Humanoid), "m_shoulderItem");
        private static readonly FieldInfo Instances = AccessTools.Field(typeof(VisEquipment), "m_shoulderItemInstances");
        private static readonly FieldInfo CurrentHash = AccessTools.Field(typeof(VisEquipment), "m_currentShoulderItemHash");
        /// <summary>
        /// Only these drop-prefab names are painted. ClothRenderers must hold a key for every entry
        /// here, because Resolve indexes it directly once the Supported check has passed.
        /// </summary>
        private static readonly HashSet<string> Supported = new HashSet<string>(StringComparer.Ordinal) { "CapeLinen", "CapeDeerHide", "CapeTrollHide", "CapeWolf", "CapeLox", "CapeFeather", "CapeAsksvin" };
        /// <summary>
        /// Name of the skinned mesh renderer that holds the cloth for each cape; any other renderer
        /// under the cape instances is ignored.
        /// </summary>
        private static readonly Dictionary<string, string> ClothRenderers = new Dictionary<string, string>(StringComparer.Ordinal) { { "CapeLinen", "cape1" }, { "CapeDeerHide", "cape2" }, { "CapeTrollHide", "cape2" }, { "CapeWolf", "WolfCape_cloth" }, { "CapeLox", "LoxCape" }, { "CapeFeather", "MageCape" }, { "CapeAsksvin", "Asksvincape" } };
        /// <summary>
        /// Keys of surfaces already logged by HeraldryAlbedo.Diagnose, so each
        /// prefab/renderer/slot/material combination is logged once per runtime instance.
        /// </summary>
        private readonly HashSet<string> _diagnosed = new HashSet<string>();
        private HeraldryMaterialController _materials; private HeraldrySaveManager _saves; private HeraldryRenderer _compositor;
        /// <summary>
        /// _appliedKey is the Key of the selection last painted; Refresh compares against it to
        /// skip redundant work. _previewKey guards the cached _preview in the same way. _nextCheck
        /// is the unscaled time of the next poll.
        /// </summary>
        private Player _player; private GameObject[] _roots = new GameObject[0]; private string _prefab; private string _appliedKey; private string _previewKey; private string _lastError; private long _playerId; private float _nextCheck;
        private Texture2D _preview; private Coroutine _reapply;
        public static CapeHeraldryRuntime Instance { get; private set; }
        public string CurrentCape => _prefab ?? "none";
        public string DisplayName => CurrentCape;
        public bool RestoreOriginal(out string reason) => Remove(out reason);
        /// <summary>
        /// Null until Configure supplies the store. The lookup is keyed by character id and cape
        /// prefab, so each cape on each character keeps its own choice.
        /// </summary>
        public HeraldrySelection SavedSelection => _saves == null ? null : _saves.GetCape(_playerId, _prefab);

        /// <summary>
        /// Must run before Update does anything, because Update returns early while _saves is null.
        /// It also publishes this object as Instance for the attachment patch.
        /// </summary>
        public void Configure(HeraldrySaveManager saves, HeraldryRenderer compositor)
        {
            _saves = saves; _compositor = compositor; _materials = new HeraldryMaterialController(compositor); Instance = this;
        }

        /// <summary>
        /// True only when the attachment targets the local player's own equipment and itemHash
        /// equals the stable hash of the prefab name of a supported cape in the shoulder slot.
        /// Attachments on other players or other slots are ignored.
        /// </summary>
        public static bool IsLocalShoulder(VisEquipment equipment, int itemHash)
        {
            Player player = Player.m_localPlayer; ItemDrop.ItemData item = player == null || Shoulder == null ? null : Shoulder.GetValue(player) as ItemDrop.ItemData;
            return player != null && equipment == player.GetVisEquipment() && item != null && item.m_dropPrefab != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder && Supported.Contains(item.m_dropPrefab.name) && item.m_dropPrefab.name.GetStableHashCode() == itemHash;
        }

        /// <summary>
        /// Restarts the reapply burst instead of stacking it, so repeated attachments within a
        /// second leave a single coroutine running.
        /// </summary>
        public void EquipmentAttached()
        {
            if (_reapply != null) StopCoroutine(_reapply); _reapply = StartCoroutine(ReapplyAfterInitialization());
        }

        /// <summary>
        /// Refreshes four times over about one second (next frame, end of that frame, +0.15 s,
        /// +0.85 s), because the cape's instances and materials may still be rebuilt after
        /// AttachArmor returns. Each Refresh does nothing when the key matches and nothing has
        /// changed.
        /// </summary>
        private IEnumerator ReapplyAfterInitialization()
        {
            yield return null; Refresh(); yield return new WaitForEndOfFrame(); Refresh(); yield return new WaitForSecondsRealtime(0.15f); Refresh(); yield return new WaitForSecondsRealtime(0.85f); Refresh(); _reapply = null;
        }

        /// <summary>
        /// Polls twice a second on unscaled time, so the game's time scale does not affect it.
        /// </summary>
        private void Update()
        {
            if (_saves == null || Time.unscaledTime < _nextCheck) return; _nextCheck = Time.unscaledTime + 0.5f; Refresh();
        }

        /// <summary>
        /// Fills renderers with the cape's cloth renderers. Returns true only when everything
        /// needed to paint is present; otherwise reason says what is missing.
        /// </summary>
        private bool Resolve(out List<Renderer> renderers, out string reason)
        {
            renderers = new List<Renderer>(); reason = null;
            Player player = Player.m_localPlayer; ItemDrop.ItemData item = player == null || Shoulder == null ? null : Shoulder.GetValue(player) as ItemDrop.ItemData;
            string prefab = item == null || item.m_dropPrefab == null ? null : item.m_dropPrefab.name; long id = player == null ? 0L : player.GetPlayerID(); VisEquipment visuals = player == null ? null : player.GetVisEquipment();
            List<GameObject> instances = visuals == null || Instances == null ? null : Instances.GetValue(visuals) as List<GameObject>;
            GameObject[] roots = instances == null ? new GameObject[0] : instances.Where(x => x != null).ToArray();
            // Runs before the validity checks, so a cape swap, character change or rebuilt
            // instance list always removes the old paint and cached preview, even when the new
            // state cannot be painted yet. SequenceEqual compares references, so a respawned
            // visual counts as a change.
            if (_player != player || _playerId != id || _prefab != prefab || !_roots.SequenceEqual(roots)) { _materials.Restore(); ClearPreview(); _appliedKey = null; _player = player; _playerId = id; _prefab = prefab; _roots = roots; }
            if (Shoulder == null || Instances == null || CurrentHash == null) { reason = "Installed equipment API is unsupported."; return false; }
            if (player == null || player.IsDead() || id == 0L || item == null) { reason = "Equip a supported cape on the local player."; return false; }
            if (!Supported.Contains(prefab) || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shoulder) { reason = "Unsupported cape: " + prefab; return false; }
            // The current shoulder hash must match the equipped item's prefab; otherwise the
            // instances may still belong to the cape worn before.
            if (visuals == null || (int)CurrentHash.GetValue(visuals) != prefab.GetStableHashCode() || roots.Length == 0) { reason = "Waiting for the equipped cape visual."; return false; }
            // Inactive children are included. Only renderers that have a mesh and the expected
            // cloth name are kept, with duplicates removed.
            renderers.AddRange(roots.SelectMany(x => x.GetComponentsInChildren<SkinnedMeshRenderer>(true)).Where(x => x.sharedMesh != null && x.name == ClothRenderers[prefab]).Distinct());
            // At least one material must expose a texture that HeraldryAlbedo recognizes;
            // otherwise there is nothing to composite onto.
            if (!renderers.Any(x => x.sharedMaterials.Any(m => m != null && HeraldryAlbedo.Property(m) != null))) { reason = "No supported skinned cape albedo material was found."; return false; }
            return true;
        }

        public bool CanApply(out string reason) => Resolve(out _, out reason);

        /// <summary>
        /// Returns a composed texture for the first paintable surface without touching the cape's
        /// materials, or null when resolution or validation fails.
        /// </summary>
        public Texture2D Preview(HeraldrySelection selection)
        {
            List<Renderer> renderers; string reason;
            if (!Resolve(out renderers, out reason) || !_compositor.Registry.ValidateTarget("Cape", _prefab, selection)) { ClearPreview(); return null; }
            HeraldrySurface surface = Surfaces(renderers).First();
            // SourceTexture returns the unpainted texture even when the cape is already painted,
            // so the preview never stacks the emblem twice.
            Texture texture = _materials.SourceTexture(surface);
            // The cache key joins the source texture's instance id with the selection key. The
            // same choice on the same fabric reuses the preview; a new texture, option or
            // compositor revision recomposes it.
            string key = texture.GetInstanceID() + "|" + Key(selection); if (_previewKey == key && _preview != null) return _preview;
            // The old preview is released before composing. If composing throws, _preview stays
            // null and the warning is logged.
            ClearPreview(); try { _preview = _compositor.ComposeCapeBaseAware(texture, selection); _previewKey = key; } catch (Exception exception) { Report("Cape preview failed: " + exception.Message); }
            return _preview;
        }

        /// <summary>
        /// Paints first and saves second. If saving throws, the paint is removed and the in-memory
        /// record is set back to the selection captured before; Refresh then reapplies that
        /// previous selection if there was one.
        /// </summary>
        public bool Apply(HeraldrySelection selection, out string reason)
        {
            // A reason set by Resolve is kept; the generic message covers only a failed
            // ValidateTarget.
            List<Renderer> renderers; if (!Resolve(out renderers, out reason) || !_compositor.Registry.ValidateTarget("Cape", _prefab, selection)) { reason = reason ?? "Select an available emblem and a valid Cape style."; return false; }
            HeraldrySelection previous = SavedSelection; if (!ApplyMaterials(renderers, selection, out reason)) return false;
            try { _saves.SetCape(_playerId, _prefab, selection); }
            catch (Exception exception) { _materials.Restore(); _appliedKey = null; _saves.RevertCapeInMemory(_playerId, _prefab, previous); Refresh(); reason = "Cape save failed: " + exception.Message; return false; }
            // Recording the key makes the next Refresh a no-op as long as the materials stay as
            // applied.
            _appliedKey = Key(selection); HeraldryRuntime.Log.LogInfo("Cape Apply: prefab=" + _prefab + " player=" + _playerId + " emblem=" + selection.emblemId + " slots=" + _materials.Count); return true;
        }

        /// <summary>
        /// Clears the saved choice before restoring the materials, so a failed save leaves the cape
        /// painted and the stored choice unchanged. It uses the identity Resolve last recorded, not
        /// a fresh read of the equipment.
        /// </summary>
        public bool Remove(out string reason)
        {
            reason = null; if (_playerId == 0L || string.IsNullOrEmpty(_prefab)) { reason = "Equip a cape first."; return false; }
            HeraldrySelection previous = SavedSelection;
            try { _saves.SetCape(_playerId, _prefab, null); } catch (Exception exception) { _saves.RevertCapeInMemory(_playerId, _prefab, previous); reason = "Cape restore save failed: " + exception.Message; return false; }
            _materials.Restore(); ClearPreview(); _appliedKey = null; HeraldryRuntime.Log.LogInfo("Cape Restore Original: prefab=" + _prefab + " player=" + _playerId); return true;
        }

        /// <summary>
        /// Clearing _appliedKey forces a reapply even when CacheRevision, and so the key, did not
        /// change.
        /// </summary>
        public void EmblemsReloaded() { ClearPreview(); _appliedKey = null; Refresh(); }
        /// <summary>
        /// Invariant culture keeps the scale text the same under any locale, so 1.5 never becomes
        /// 1,5 and breaks key equality.
        /// </summary>
        private string Key(HeraldrySelection selection) { return _compositor.CacheRevision + "|" + selection.styleId + "|" + selection.emblemId + "|" + selection.secondaryColorId + "|" + selection.emblemScale.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Brings the materials in line with the saved selection. Any state that cannot be painted
        /// restores the original look, and a matching key with untouched materials returns without
        /// work. Exceptions are caught and reported, so Update and the coroutine keep running.
        /// </summary>
        private void Refresh()
        {
            try
            {
                List<Renderer> renderers; string reason; if (!Resolve(out renderers, out reason)) { _materials.Restore(); _appliedKey = null; return; }
                HeraldrySelection selection = SavedSelection; if (selection == null) { _materials.Restore(); _appliedKey = null; return; }
                // The saved ID is not cleared here, so the emblem comes back once it becomes
                // available again.
                if (!_compositor.Registry.ValidateTarget("Cape", _prefab, selection)) { _materials.Restore(); _appliedKey = null; Report("Cape emblem/style unavailable; saved ID retained: " + selection.emblemId); return; }
                // An empty controller, or materials the game has swapped out, forces a reapply
                // even when the key matches.
                bool changed = _materials.Count == 0 || _materials.HasChanged();
                if (_appliedKey == Key(selection) && !changed) return;
                if (ApplyMaterials(renderers, selection, out reason)) { _appliedKey = Key(selection); _lastError = null; HeraldryRuntime.Log.LogInfo("Cape Reapply: prefab=" + _prefab + " emblem=" + selection.emblemId + " slots=" + _materials.Count); }
                else Report(reason);
            }
            catch (Exception exception) { Report("Cape refresh failed: " + exception.Message); }
        }

        /// <summary>
        /// Lazy iterator. The material controller consumes it while staging, while any earlier
        /// paint is still in place.
        /// </summary>
        private IEnumerable<HeraldrySurface> Surfaces(List<Renderer> renderers)
        {
            foreach (Renderer renderer in renderers)
            {
                Material[] materials = renderer.sharedMaterials; for (int i = 0; i < materials.Length; i++)
                {
                    // Source maps a slot that holds this runtime's painted copy back to its
                    // original material, so property detection and diagnostics see the game's
                    // material.
                    Material source = _materials.Source(renderer, i); string property = HeraldryAlbedo.Property(source);
                    if (property != null)
                    {
                        HeraldrySurface surface = new HeraldrySurface { Renderer = renderer, Slot = i, Property = property };
                        // Depends on _player, which Resolve has set before it returns renderers.
                        if (_diagnosed.Add(_prefab + "|" + renderer.name + "|" + i + "|" + source.name)) HeraldryAlbedo.Diagnose(_player.gameObject, _prefab, surface, source);
                        yield return surface;
                    }
                }
            }
        }

        private bool ApplyMaterials(List<Renderer> renderers, HeraldrySelection selection, out string reason)
        {
            // The callback composes each surface's unpainted texture with the same selection.
            return _materials.Apply(Surfaces(renderers), texture => _compositor.ComposeCapeBaseAware(texture, selection), out reason);
        }

        /// <summary>
        /// Generated previews are handed back to the compositor rather than destroyed here; with no
        /// compositor, only the references are dropped.
        /// </summary>
        private void ClearPreview() { if (_preview != null && _compositor != null) _compositor.ReleaseGenerated(_preview); _preview = null; _previewKey = null; }
        /// <summary>
        /// Suppresses repeats of the same message, which matters under the half-second poll. A
        /// successful Refresh clears it so the warning can appear again later.
        /// </summary>
        private void Report(string message) { if (_lastError == message) return; _lastError = message; HeraldryRuntime.Log.LogWarning(message); }
        public void Shutdown()
        {
            // Stops the burst, restores the original materials and sets _saves to null so Update
            // stops polling. Instance is cleared only if it still points here.
            StopAllCoroutines(); _reapply = null; if (_materials != null) _materials.Restore(); ClearPreview(); _saves = null;
            if (Instance == this) Instance = null;
        }
        private void OnDestroy() { Shutdown(); }
    }

    /// <summary>
    /// Harmony postfix on VisEquipment.AttachArmor, set to run last among postfixes so the others
    /// have finished with the attached objects first.
    /// </summary>
    [HarmonyPatch(typeof(VisEquipment), "AttachArmor")]
    internal static class CapeArmorAttachmentPatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(VisEquipment __instance, int itemHash, List<GameObject> __result)
        {
            try
            {
                CapeHeraldryRuntime runtime = CapeHeraldryRuntime.Instance;
                if (runtime != null && __result != null && CapeHeraldryRuntime.IsLocalShoulder(__instance, itemHash)) runtime.EquipmentAttached();
            }
            catch (Exception exception) { if (HeraldryRuntime.Log != null) HeraldryRuntime.Log.LogWarning("Cape attachment hook failed: " + exception.Message); }
        }
    }
}
