/*
 * Swaps a renderer's material slots for painted copies and can put the originals back. Apply first
 * stages every surface by composing a texture and cloning the material. Only after all of them
 * succeed does it restore the previous paint and commit the staged states to the renderers, so a
 * failure while staging leaves the current paint untouched. Each State keeps the original
 * material, texture and per-slot property block, so Source, SourceTexture and Restore can always
 * reach the unpainted look. HeraldryAlbedo picks which texture property on a material holds the
 * fabric colour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RalveVex.Rendering
{
    /// <summary>
    /// One material slot of a renderer, plus the name of the texture property to paint.
    /// </summary>
    public sealed class HeraldrySurface { public Renderer Renderer; public int Slot; public string Property; }

    public sealed class HeraldryMaterialController : IDisposable
    {
        /// <summary>
        /// States of the slots currently painted. Apply replaces the whole list and Restore empties
        /// it.
        /// </summary>
        private readonly HeraldryRenderer _compositor; private List<State> _states = new List<State>();
        public int Count => _states.Count;
        public HeraldryMaterialController(HeraldryRenderer compositor) { _compositor = compositor; }

        /// <summary>
        /// Returns the original material when the slot still holds the copy this controller made,
        /// otherwise the slot's current material. Returns null for an out-of-range slot.
        /// </summary>
        public Material Source(Renderer renderer, int slot)
        {
            Material[] materials = renderer.sharedMaterials; if (slot < 0 || slot >= materials.Length) return null;
            State state = _states.FirstOrDefault(x => x.Surface.Renderer == renderer && x.Surface.Slot == slot && x.Owned == materials[slot]);
            if (state != null) return state.Original;
            return materials[slot];
        }

        public Texture SourceTexture(HeraldrySurface surface)
        {
            // A slot painted by this controller returns the texture it was painted from, so
            // repainting composes onto clean fabric.
            State state = _states.FirstOrDefault(x => x.Surface.Renderer == surface.Renderer && x.Surface.Slot == surface.Slot && surface.Slot < surface.Renderer.sharedMaterials.Length && x.Owned == surface.Renderer.sharedMaterials[surface.Slot]);
            if (state != null) return state.OriginalTexture;
            Material source = Source(surface.Renderer, surface.Slot); if (source == null || !source.HasProperty(surface.Property)) return null;
            // A per-slot property block wins. When it is empty, the renderer-wide block is read
            // instead; if neither sets the property, the material's own texture is used.
            MaterialPropertyBlock block = new MaterialPropertyBlock(); surface.Renderer.GetPropertyBlock(block, surface.Slot); if (block.isEmpty) surface.Renderer.GetPropertyBlock(block);
            return block.GetTexture(surface.Property) ?? source.GetTexture(surface.Property);
        }

        /// <summary>
        /// True when the game has undone any part of the paint: the renderer was destroyed, the
        /// slot removed, the material replaced, or the property-block override no longer holds the
        /// generated texture.
        /// </summary>
        public bool HasChanged()
        {
            foreach (State state in _states)
            {
                Renderer renderer = state.Surface.Renderer; if (renderer == null) return true;
                Material[] materials = renderer.sharedMaterials;
                if (state.Surface.Slot >= materials.Length || materials[state.Surface.Slot] != state.Owned) return true;
                if (state.OverridesSlot) { MaterialPropertyBlock block = new MaterialPropertyBlock(); renderer.GetPropertyBlock(block, state.Surface.Slot); if (block.GetTexture(state.Surface.Property) != state.Generated) return true; }
            }
            return false;
        }

        /// <summary>
        /// Returns false with a reason, and leaves the existing paint in place, when any staging
        /// step throws or no surface qualifies.
        /// </summary>
        public bool Apply(IEnumerable<HeraldrySurface> surfaces, Func<Texture, Texture2D> compose, out string reason)
        {
            reason = null; List<State> staged = new List<State>();
            try
            {
                foreach (HeraldrySurface surface in surfaces)
                {
                    // Source and SourceTexture run before the Restore below, so a repainted slot
                    // still resolves to its unpainted material and texture. Surfaces with no
                    // material or texture are skipped.
                    Material source = Source(surface.Renderer, surface.Slot); Texture sourceTexture = SourceTexture(surface); if (source == null || sourceTexture == null) continue;
                    // The state is added before composing, so a later throw also releases whatever
                    // was already created for it.
                    State state = new State { Surface = surface, Original = source, OriginalTexture = sourceTexture }; staged.Add(state);
                    state.Generated = compose(sourceTexture); if (state.Generated == null) throw new InvalidOperationException("Composition returned no texture.");
                    // The copy keeps every setting of the original; only the albedo property
                    // changes.
                    state.Owned = new Material(source) { name = "RalveVex_" + surface.Renderer.GetInstanceID() + "_" + surface.Slot };
                    state.Owned.SetTexture(surface.Property, state.Generated);
                }
                if (staged.Count == 0) throw new InvalidOperationException("No supported albedo surface was found.");
            }
            catch (Exception exception) { foreach (State state in staged) Release(state); reason = exception.Message; return false; }

            // The old states are released only now, once the whole new set exists.
            Restore(); _states = staged;
            try
            {
                foreach (State state in _states)
                {
                    Renderer renderer = state.Surface.Renderer; Material[] materials = renderer.sharedMaterials;
                    // The slot's own block is captured as it was, so Restore can put it back.
                    state.OriginalSlot = new MaterialPropertyBlock(); renderer.GetPropertyBlock(state.OriginalSlot, state.Surface.Slot);
                    MaterialPropertyBlock block = new MaterialPropertyBlock(); renderer.GetPropertyBlock(block, state.Surface.Slot); if (block.isEmpty) renderer.GetPropertyBlock(block);
                    // A property block that already sets the albedo texture would hide the
                    // material's texture, so the generated texture is written into the block too.
                    // Example: a renderer-wide block carrying _MainTex makes OverridesSlot true,
                    // and the composed texture goes into a per-slot block.
                    state.OverridesSlot = block.GetTexture(state.Surface.Property) != null; if (state.OverridesSlot) block.SetTexture(state.Surface.Property, state.Generated);
                    // sharedMaterials returns a copy of the array, so the edited array must be
                    // assigned back.
                    materials[state.Surface.Slot] = state.Owned; renderer.sharedMaterials = materials;
                    if (state.OverridesSlot) renderer.SetPropertyBlock(block, state.Surface.Slot);
                }
                return true;
            }
            catch (Exception exception) { Restore(); reason = exception.Message; return false; }
        }

        /// <summary>
        /// Puts back the original material only where the slot still holds the painted copy. It
        /// resets the block only where the block still holds the generated texture, so changes the
        /// game has made since are left alone. An originally empty block is cleared by passing
        /// null.
        /// </summary>
        public void Restore()
        {
            foreach (State state in _states)
            {
                Renderer renderer = state.Surface.Renderer;
                if (renderer != null)
                {
                    Material[] materials = renderer.sharedMaterials;
                    if (state.Surface.Slot < materials.Length && materials[state.Surface.Slot] == state.Owned) { materials[state.Surface.Slot] = state.Original; renderer.sharedMaterials = materials; }
                    MaterialPropertyBlock block = new MaterialPropertyBlock(); renderer.GetPropertyBlock(block, state.Surface.Slot);
                    if (state.OverridesSlot && block.GetTexture(state.Surface.Property) == state.Generated) renderer.SetPropertyBlock(state.OriginalSlot == null || state.OriginalSlot.isEmpty ? null : state.OriginalSlot, state.Surface.Slot);
                }
                Release(state);
            }
            _states.Clear();
        }

        /// <summary>
        /// Generated textures go back to the compositor; the cloned material is destroyed.
        /// </summary>
        private void Release(State state) { if (state.Generated != null) _compositor.ReleaseGenerated(state.Generated); if (state.Owned != null) Object.Destroy(state.Owned); }
        public void Dispose() { Restore(); }
        private sealed class State { public HeraldrySurface Surface; public Material Original, Owned; public Texture OriginalTexture, Generated; public MaterialPropertyBlock OriginalSlot; public bool OverridesSlot; }
    }

    public static class HeraldryAlbedo
    {
        /// <summary>
        /// _StyleTex wins only when the material enables styles and has a texture there. Otherwise
        /// the first of the common base-colour property names with a texture set is used, or null
        /// if none has one.
        /// </summary>
        public static string Property(Material material)
        {
            if (material == null) return null;
            if (material.HasProperty("_UseStyles") && material.GetFloat("_UseStyles") > 0.5f && material.HasProperty("_StyleTex") && material.GetTexture("_StyleTex") != null) return "_StyleTex";
            return new[] { "_BaseMap", "_BaseColorMap", "_MainTex" }.FirstOrDefault(x => material.HasProperty(x) && material.GetTexture(x) != null);
        }

        /// <summary>
        /// Logs where the renderer sits under the target and which texture properties the material
        /// offers, so the chosen property can be checked.
        /// </summary>
        public static void Diagnose(GameObject target, string prefab, HeraldrySurface surface, Material source)
        {
            HeraldryRuntime.Log.LogInfo("Heraldry target=" + target.GetInstanceID() + " prefab=" + prefab + " path=" + HeraldryRuntime.HierarchyPath(target.transform, surface.Renderer.transform) + " renderer=" + surface.Renderer.GetType().Name + " material=" + source.name + " slot=" + surface.Slot + " shader=" + (source.shader == null ? "<none>" : source.shader.name) + " albedo=" + surface.Property + " properties=" + string.Join(",", source.GetTexturePropertyNames()));
        }
    }
}
