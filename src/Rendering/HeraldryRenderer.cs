/*
 * Builds heraldry textures from a registry selection: a 128×128 procedural preview and flag
 * texture, and full-size overlays painted onto a ship's base texture. Compose fills a background
 * from the style's profile and colours, stamps the emblem into it, records emblem coverage in a
 * shared mask texture, and pushes the result onto any renderer given to Bind. ComposeOverlay reads
 * that mask back when an emblem has only a shape, then copies the base texture through a temporary
 * render texture and hands both pixel sets to HeraldryPixelComposer. Overlays are cached with
 * reference counts, so every returned texture must later go to ReleaseGenerated, and Dispose
 * destroys everything still owned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RalveVex.Assets;
using RalveVex.Core;
using UnityEngine;

namespace RalveVex.Rendering
{
    public sealed class HeraldryRenderer : IDisposable
    {
        /// <summary>
        /// Edge length of the preview, composed and mask textures; DrawEmblem and the background
        /// loops index them as y * Size + x.
        /// </summary>
        private const int Size = 128;
        private readonly HeraldryRegistry _registry;
        private readonly HeraldryAssetLoader _assets;
        private readonly HeraldryEmblemLibrary _emblems;
        /// <summary>
        /// Generated overlays keyed by base texture instance and selection key, each with a count
        /// of the callers currently holding it.
        /// </summary>
        private readonly Dictionary<string, GeneratedTexture> _baseCache = new Dictionary<string, GeneratedTexture>();
        private Texture2D _previewTexture;
        private Texture2D _composedTexture;
        /// <summary>
        /// Per-pixel emblem coverage from the last Compose; ComposeOverlay takes its alpha to cut a
        /// shape emblem out of the composed texture.
        /// </summary>
        private Texture2D _emblemMask;
        private string _lastKey;
        private Renderer _targetRenderer;
        private Material _originalMaterial;
        private Material _previewMaterial;
        /// <summary>
        /// Part of every overlay cache key, so raising it in Invalidate stops older entries from
        /// matching; those entries stay in the cache until released or disposed.
        /// </summary>
        private int _cacheRevision;

        public Texture2D PreviewTexture => _previewTexture;
        public Texture2D ComposedTexture => _composedTexture;
        public HeraldryRegistry Registry => _registry;
        public int CacheRevision => _cacheRevision;

        public HeraldryRenderer(HeraldryRegistry registry, HeraldryAssetLoader assets, HeraldryEmblemLibrary emblems)
        {
            _registry = registry;
            _assets = assets;
            _emblems = emblems;
            _previewTexture = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            _composedTexture = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            _emblemMask = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
        }

        public void UpdatePreview()
        {
            // Composes the applied Sail selection; Compose's key check keeps unchanged frames cheap.
            if (HeraldryRuntime.SelectionStore != null) Compose("Sail", HeraldryRuntime.SelectionStore.Sail);
        }

        public void Invalidate()
        {
            // Clearing the key makes the next Compose redraw even when the selection is unchanged.
            _lastKey = null;
            _cacheRevision++;
        }

        public void Compose(string type, HeraldrySelection selection)
        {
            if (selection == null) return;
            // The key covers every field that affects drawing, and the scale is formatted
            // invariantly so that 0.5 never becomes "0,5" under another culture; an identical
            // selection returns early and keeps the last textures and mask.
            string key = string.Join("|", new[] { type, selection.styleId, selection.emblemId, selection.primaryColorId,
                selection.secondaryColorId, selection.trimColorId, selection.placementId,
                selection.emblemScale.ToString(CultureInfo.InvariantCulture) });
            if (_lastKey == key) return;
            _lastKey = key;

            HeraldryStyleDef style = _registry.Style(selection.styleId);
            HeraldryProfileDef profile = style == null ? null : _registry.Profile(style.profileId);
            // An unknown emblem id falls back to "calsafen_rune", then to the first registered emblem,
            // so only an empty registry stops the draw here.
            HeraldryEmblemDef emblem = _registry.Emblem(selection.emblemId) ?? _registry.Emblem("calsafen_rune") ?? _registry.Emblems.FirstOrDefault();
            HeraldryColorDef primary = _registry.Color(selection.primaryColorId);
            HeraldryColorDef secondary = _registry.Color(selection.secondaryColorId);
            HeraldryColorDef trim = _registry.Color(selection.trimColorId);
            // Any missing definition leaves all textures and the mask from the previous compose in
            // place.
            if (style == null || profile == null || emblem == null || primary == null || secondary == null || trim == null) return;

            Color32[] fallback = new Color32[Size * Size];
            Color32 p = ToColor(primary);
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    // u and v run from 0 at index 0 to 1 at index 127, so the trim bands v < 0.11
                    // and v > 0.89 are rows 0–13 and 114–127, and the stripe near u = 0.13 covers
                    // columns 13–20.
                    float u = x / (float)(Size - 1);
                    float v = y / (float)(Size - 1);
                    Color32 c = p;
                    if (profile.supportsTrim && (v < 0.11f || v > 0.89f)) c = ToColor(trim);
                    else if (Math.Abs(u - 0.13f) < 0.035f || Math.Abs(u - 0.87f) < 0.035f) c = ToColor(secondary);
                    // Mirroring copies from the left half of the same row, which this row has
                    // already filled, so column 100 takes the colour of column 27.
                    if (profile.mirrorU && u > 0.5f) c = fallback[y * Size + (Size - 1 - x)];
                    fallback[y * Size + x] = c;
                }
            }
            Color32[] mask = _assets.LoadMask(profile.maskAsset, Size, Size);
            if (mask != null)
            {
                for (int i = 0; i < fallback.Length; i++)
                {
                    // Mask alpha blends toward the secondary colour: alpha 128 gives about half
                    // background and half secondary.
                    if (mask[i].a > 0) fallback[i] = Color32.Lerp(fallback[i], ToColor(secondary), mask[i].a / 255f);
                }
            }

            // Default Color32 values have zero alpha, so the mask starts fully transparent and
            // only the pixels DrawEmblem touches gain coverage.
            _emblemMask.SetPixels32(new Color32[Size * Size]);
            // The copy keeps the background without the emblem, because DrawEmblem writes straight
            // into fallback.
            Color32[] result = (Color32[])fallback.Clone();
            DrawEmblem(fallback, emblem, profile, ToColor(secondary), selection.emblemScale);
            _emblemMask.Apply(false, false);
            _composedTexture.SetPixels32(fallback);
            _composedTexture.Apply(false, false);
            Color32[] em = _emblemMask.GetPixels32();
            // The preview starts from the emblem-free copy and blends in the drawn pixels by mask
            // alpha, so fully covered pixels match the composed texture and partly covered ones
            // are mixed.
            for (int i = 0; i < em.Length; i++)
                if (em[i].a > 0) result[i] = Color32.Lerp(result[i], fallback[i], em[i].a / 255f);
            _previewTexture.SetPixels32(result);
            _previewTexture.Apply(false, false);
            ApplyToTarget();
        }

        public Texture2D ComposeBaseAware(Texture baseTexture, Texture2D overlay, HeraldrySelection selection)
        {
            // Uses the selection's own object type, so an overlay from this call can differ from
            // one made through ComposeCapeBaseAware.
            return ComposeOverlay(selection.objectType, baseTexture, selection);
        }

        public Texture2D ComposeCapeBaseAware(Texture baseTexture, HeraldrySelection selection)
        {
            return ComposeOverlay("Cape", baseTexture, selection);
        }

        public string SelectionKey(string type, HeraldrySelection selection)
        {
            // Only type, revision, style, emblem, secondary colour and scale go into the key, so
            // selections that differ only in primary colour, trim or placement share one cached
            // overlay.
            return string.Join("|", type, _cacheRevision, selection.styleId, selection.emblemId, selection.secondaryColorId,
                selection.emblemScale.ToString(CultureInfo.InvariantCulture));
        }

        public Texture2D ComposeOverlay(string type, Texture baseTexture, HeraldrySelection selection)
        {
            if (baseTexture == null || !_registry.Validate(type, selection)) return null;
            string cacheKey = "overlay|" + baseTexture.GetInstanceID() + "|" + SelectionKey(type, selection);
            // A cache hit adds a reference for the caller; an entry whose texture has already been
            // destroyed falls through and is rebuilt under the same key.
            if (_baseCache.TryGetValue(cacheKey, out GeneratedTexture cached) && cached.Texture != null) { cached.References++; return cached.Texture; }
            HeraldryStyleDef style = _registry.Style(selection.styleId);
            HeraldryProfileDef profile = _registry.Profile(style.profileId);
            HeraldryEmblemDef emblem = _registry.Emblem(selection.emblemId);
            Texture2D emblemTexture = _emblems.GetTexture(emblem);
            if (emblemTexture == null && string.IsNullOrEmpty(emblem.shape)) return null;
            Color32[] emblemPixels;
            int emblemWidth, emblemHeight;
            if (emblemTexture != null) { emblemPixels = emblemTexture.GetPixels32(); emblemWidth = emblemTexture.width; emblemHeight = emblemTexture.height; }
            else
            {
                // Shape emblems have no source image, so the emblem is drawn through Compose and
                // its coloured pixels are taken from the composed texture with alpha from the
                // mask.
                Compose(type, selection);
                emblemPixels = _composedTexture.GetPixels32();
                Color32[] alpha = _emblemMask.GetPixels32();
                for (int i = 0; i < emblemPixels.Length; i++) emblemPixels[i].a = alpha[i].a;
                int minX = Size, minY = Size, maxX = -1, maxY = -1;
                // Finds the bounding box of covered pixels; with none, maxX stays -1 below minX
                // and no overlay is produced.
                for (int y = 0; y < Size; y++) for (int x = 0; x < Size; x++) if (emblemPixels[y * Size + x].a > 0) { minX = Math.Min(minX, x); minY = Math.Min(minY, y); maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y); }
                if (maxX < minX) return null;
                emblemWidth = maxX - minX + 1; emblemHeight = maxY - minY + 1;
                Color32[] cropped = new Color32[emblemWidth * emblemHeight];
                // Copies the box row by row, starting each row at its offset minX in the full
                // 128-wide image.
                for (int y = 0; y < emblemHeight; y++) Array.Copy(emblemPixels, (minY + y) * Size + minX, cropped, y * emblemWidth, emblemWidth);
                emblemPixels = cropped;
            }
            int width = baseTexture.width, height = baseTexture.height;
            if (width < 1 || height < 1 || width > 4096 || height > 4096) throw new InvalidOperationException("Unsupported base texture dimensions.");
            int target = Math.Max(0, Math.Min(2048, profile.minimumResolution));
            // Small bases are scaled up to the profile minimum, which is held to 0–2048: a 512×256
            // base with minimum 1024 becomes 1024×512.
            if (Math.Max(width, height) < target) { float scale = target / (float)Math.Max(width, height); width = (int)(width * scale); height = (int)(height * scale); }
            RenderTexture temporary = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
            RenderTexture previous = RenderTexture.active;
            Texture2D generated = null;
            try
            {
                // Blitting into a render texture lets a base texture that cannot be read on the
                // CPU still be read back, and ReadPixels reads from whatever render texture is
                // active.
                Graphics.Blit(baseTexture, temporary); RenderTexture.active = temporary;
                generated = new Texture2D(width, height, TextureFormat.RGBA32, true) { name = "RalveVex_" + type + "_" + baseTexture.name, wrapMode = baseTexture.wrapMode, filterMode = baseTexture.filterMode, anisoLevel = baseTexture.anisoLevel };
                generated.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
                Color32[] pixels = generated.GetPixels32();
                HeraldryPixelComposer.Overlay(pixels, width, height, emblemPixels, emblemWidth, emblemHeight, profile, selection.emblemScale);
                // Rebuilds the mipmaps and, with the second argument, drops the CPU-side pixel
                // copy of the generated texture.
                generated.SetPixels32(pixels); generated.Apply(true, true);
                _baseCache[cacheKey] = new GeneratedTexture { Texture = generated, References = 1 };
                return generated;
            }
            catch { if (generated != null) UnityEngine.Object.Destroy(generated); throw; }
            finally { RenderTexture.active = previous; RenderTexture.ReleaseTemporary(temporary); }
        }

        public void ReleaseGenerated(Texture texture)
        {
            if (texture == null) return;
            string removeKey = null;
            // Finds the entry by texture identity with a linear scan; textures this cache did not
            // create are ignored.
            foreach (var kvp in _baseCache) if (kvp.Value.Texture == texture) { removeKey = kvp.Key; break; }
            if (removeKey == null) return;
            GeneratedTexture g = _baseCache[removeKey];
            g.References = Math.Max(0, g.References - 1);
            // Only the last release destroys the texture and removes its entry.
            if (g.References == 0) { _baseCache.Remove(removeKey); UnityEngine.Object.Destroy(g.Texture); }
        }

        public void Bind(Renderer target)
        {
            // Gives the previous renderer back its original material before the new renderer is
            // stored.
            RestoreTarget();
            _targetRenderer = target;
            _originalMaterial = target == null ? null : target.sharedMaterial;
            ApplyToTarget();
        }

        private void ApplyToTarget()
        {
            if (_targetRenderer == null || _composedTexture == null) return;
            // The preview material is copied once from the first bound renderer and reused for
            // every later target.
            if (_previewMaterial == null) _previewMaterial = new Material(_targetRenderer.sharedMaterial);
            _previewMaterial.mainTexture = _composedTexture;
            _targetRenderer.material = _previewMaterial;
        }

        private void RestoreTarget()
        {
            if (_targetRenderer != null && _originalMaterial != null) _targetRenderer.sharedMaterial = _originalMaterial;
            _targetRenderer = null;
            _originalMaterial = null;
        }

        private void DrawEmblem(Color32[] pixels, HeraldryEmblemDef emblem, HeraldryProfileDef profile, Color32 color, float scale)
        {
            // The radius is half the scaled size, clamped to 5–60: selection scale 1 with profile
            // scale 0.5 gives 128 × 0.25 = 32, a 65-pixel square.
            int radius = Mathf.Clamp(Mathf.RoundToInt(Size * scale * profile.emblemScale * 0.5f), 5, 60);
            int cx = Mathf.RoundToInt(profile.emblemCenterX * (Size - 1));
            int cy = Mathf.RoundToInt(profile.emblemCenterY * (Size - 1));
            Texture2D tex = _emblems.GetTexture(emblem);
            if (tex != null)
            {
                Color32[] source = tex.GetPixels32();
                int sw = tex.width, sh = tex.height;
                for (int y = -radius; y <= radius; y++)
                {
                    for (int x = -radius; x <= radius; x++)
                    {
                        if (Math.Abs(x) > radius || Math.Abs(y) > radius) continue;
                        int px = cx + x, py = cy + y;
                        if (profile.mirrorU && px >= Size / 2) px = cx - x;
                        if (profile.mirrorV) py = Size - 1 - py;
                        if (px < 0 || px >= Size || py < 0 || py >= Size) continue;
                        // Maps the square onto the source image: with radius 32 and a 64-wide
                        // source, x = -32 samples column 0 and x = 32 samples column 4096 / 65 =
                        // 63.
                        int sx = Mathf.Clamp((x + radius) * sw / (radius * 2 + 1), 0, sw - 1);
                        int sy = Mathf.Clamp((y + radius) * sh / (radius * 2 + 1), 0, sh - 1);
                        Color32 c = source[sy * sw + sx];
                        if (c.a == 0) continue;
                        int index = py * Size + px;
                        pixels[index] = c;
                        // The mask records the source alpha, so soft edges blend only partly into
                        // the preview.
                        _emblemMask.SetPixel(px, py, new Color32(255, 255, 255, c.a));
                    }
                }
                return;
            }
            if (string.IsNullOrEmpty(emblem.shape)) return;

            for (int y = -radius; y <= radius; y++)
            {
                for (int x = -radius; x <= radius; x++)
                {
                    float nx = x / (float)radius;
                    float ny = y / (float)radius;
                    // Shapes are tested in coordinates normalised to -1..1 by the radius; an
                    // unrecognised shape name draws a filled disc of squared radius 0.72.
                    bool on = emblem.shape == "diamond" ? Math.Abs(nx) + Math.Abs(ny) < 0.9f :
                        emblem.shape == "cross" ? (Math.Abs(nx) < 0.23f || Math.Abs(ny) < 0.23f) && Math.Abs(nx) + Math.Abs(ny) < 1.1f :
                        emblem.shape == "chevron" ? Math.Abs(ny + 0.7f + Math.Abs(nx) * 0.9f) < 0.16f || Math.Abs(nx) < 0.13f :
                        emblem.shape == "ring" ? Math.Abs(Math.Sqrt(nx * nx + ny * ny) - 0.62f) < 0.16f :
                        nx * nx + ny * ny < 0.72f;
                    // With mirrorU, points that land in the right half are reflected about the
                    // emblem centre.
                    int px = profile.mirrorU && cx + x >= Size / 2 ? cx - x : cx + x;
                    int py = profile.mirrorV ? Size - 1 - (cy + y) : cy + y;
                    if (!on || px < 0 || px >= Size || py < 0 || py >= Size) continue;
                    pixels[py * Size + px] = color;
                    _emblemMask.SetPixel(px, py, Color.white);
                }
            }
        }

        private static Color32 ToColor(HeraldryColorDef def)
        {
            float[] c = def.rgba;
            // Components go through Color, so they are read on a 0–1 scale; three entries give
            // full alpha, and fewer than three would fail on indexing.
            return new Color(c[0], c[1], c[2], c.Length > 3 ? c[3] : 1f);
        }

        public void Dispose()
        {
            RestoreTarget();
            if (_previewTexture != null) UnityEngine.Object.Destroy(_previewTexture);
            if (_composedTexture != null) UnityEngine.Object.Destroy(_composedTexture);
            if (_emblemMask != null) UnityEngine.Object.Destroy(_emblemMask);
            // Cached overlays are destroyed here whatever their reference counts are.
            foreach (GeneratedTexture g in _baseCache.Values) if (g.Texture != null) UnityEngine.Object.Destroy(g.Texture);
            _baseCache.Clear();
            if (_previewMaterial != null) UnityEngine.Object.Destroy(_previewMaterial);
        }

        private sealed class GeneratedTexture { public Texture2D Texture; public int References; }
    }
}
