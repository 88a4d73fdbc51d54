/*
 * Blends emblem pixels into fabric pixel arrays in place. Overlay maps each fabric pixel through
 * the profile's tiling grid, UV rectangle, mirroring, rotation and scale into the emblem image,
 * then blends the nearest emblem pixel. OverlayNormalized stretches the emblem across the whole
 * fabric instead. Both use Blend, which tints the emblem by the fabric's brightness so folds and
 * shading stay visible.
 */
using RalveVex.Core;
using UnityEngine;
using Math = System.Math;

namespace RalveVex.Rendering
{
    public static class HeraldryPixelComposer
    {
        /// <summary>
        /// Fabric alpha is kept. detail is 0.5 plus half the fabric's Rec. 709 luminance, so the
        /// emblem is darkened by up to half on dark cloth. Example: grey fabric 200,200,200 with an
        /// opaque red emblem at opacity 0.5 gives detail ≈ 0.892, red about 214, and green and blue
        /// 100.
        /// </summary>
        public static Color32 Blend(Color32 fabric, Color32 emblem, float opacity)
        {
            if (fabric.a == 0 || emblem.a == 0 || opacity <= 0f) return fabric;
            float alpha = Mathf.Min(1f, opacity) * emblem.a / 255f;
            float detail = 0.5f + 0.5f * (0.2126f * fabric.r + 0.7152f * fabric.g + 0.0722f * fabric.b) / 255f;
            return new Color32(Channel(fabric.r, emblem.r * detail, alpha), Channel(fabric.g, emblem.g * detail, alpha), Channel(fabric.b, emblem.b * detail, alpha), fabric.a);
        }
        /// <summary>
        /// Moves linearly from original toward art by amount, then rounds and clamps the result to
        /// a byte.
        /// </summary>
        private static byte Channel(float original, float art, float amount) { return (byte)Math.Max(0, Math.Min(255, Math.Round(original + (art - original) * amount))); }

        public static void Overlay(Color32[] pixels, int width, int height, Color32[] art, int artWidth, int artHeight, HeraldryProfileDef profile, float scale)
        {
            int grid = Math.Max(1, profile.styleGrid);
            double span = Math.Max(0.001, profile.uvMaxX - profile.uvMinX), uvHeight = Math.Max(0.001, profile.uvMaxY - profile.uvMinY);
            // aspect is the painted region's width over its height in pixels. Example: a 1024×1024
            // texture with a UV rectangle 0.5 wide and 1 tall gives 0.5.
            double aspect = profile.surfaceAspect > 0f ? profile.surfaceAspect : span * width / (uvHeight * height);
            double size = Math.Max(0.001, profile.emblemScale * scale);
            // height0 is the emblem height in v units, chosen so the art keeps its own
            // proportions. With aspect 0.5, size 0.4 and square art, the emblem spans 0.4 of u and
            // 0.2 of v, which is 204.8 pixels each way on that texture.
            double height0 = size * aspect * artHeight / artWidth;
            double angle = profile.emblemRotation * Math.PI / 180.0;
            double cos = Math.Cos(angle), sin = Math.Sin(angle), opacity = Math.Max(0f, Math.Min(1f, profile.emblemOpacity));

            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    // Pixel centre in 0..1. The modulo folds every tile of a
                    // styleGrid-by-styleGrid layout back onto 0..1; the result is then normalized
                    // into the profile's UV rectangle, and pixels outside it are skipped.
                    double u = (x + 0.5) / width, v = (y + 0.5) / height;
                    u = ((u * grid) % 1.0 - profile.uvMinX) / span;
                    v = ((v * grid) % 1.0 - profile.uvMinY) / uvHeight;
                    if (u < 0 || u > 1 || v < 0 || v > 1) continue;
                    if (profile.mirrorU) u = 1 - u;
                    if (profile.mirrorV) v = 1 - v;
                    // Scaling dx by aspect puts both offsets in the same physical unit before
                    // rotation, so rotating does not skew the emblem.
                    double dx = (u - profile.emblemCenterX) * aspect, dy = v - profile.emblemCenterY;
                    double ax = (dx * cos + dy * sin) / (size * aspect) + 0.5;
                    double ay = (-dx * sin + dy * cos) / height0 + 0.5;
                    if (ax < 0 || ax > 1 || ay < 0 || ay > 1) continue;
                    // Nearest-neighbour sampling; Min keeps an ax or ay of exactly 1 inside the
                    // image.
                    int sx = Math.Min(artWidth - 1, (int)(ax * artWidth)), sy = Math.Min(artHeight - 1, (int)(ay * artHeight));
                    int index = y * width + x; pixels[index] = Blend(pixels[index], art[sy * artWidth + sx], (float)opacity);
                }
        }

        public static void OverlayNormalized(Color32[] pixels, int width, int height, Color32[] art, int artWidth, int artHeight)
        {
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    // Integer arithmetic picks the nearest emblem pixel. Example: on a 512×512
                    // fabric with a 256×256 emblem, pixel (3,5) reads emblem row 2, column 1.
                    int index = y * width + x; pixels[index] = Blend(pixels[index], art[y * artHeight / height * artWidth + x * artWidth / width], 1f);
                }
        }
    }
}
