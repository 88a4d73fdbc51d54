// Pixel blending, the overlay cache, the material controller and the name rules of world targets.
using System.Linq;
using RalveVex.Assets;
using RalveVex.Core;
using RalveVex.Rendering;
using UnityEngine;
using Xunit;
using static Host;

public class RenderingTests
{
    /// <summary>
    /// Grey is the fabric colour, and Red and Blue are the emblem colours used by the blend and
    /// overlay tests.
    /// </summary>
    private static readonly Color32 Grey = new Color32(200, 200, 200, 255), Red = new Color32(255, 0, 0, 255), Blue = new Color32(0, 0, 255, 255);
    /// <summary>
    /// One catalogue is loaded for the whole class. Each Renderer call builds a fresh renderer,
    /// with its emblem library in a new folder, so caches are not shared between tests.
    /// </summary>
    private static readonly HeraldryRegistry Catalogue = new HeraldryAssetLoader(null, Log).LoadRegistry();
    private static HeraldryRenderer Renderer() => new HeraldryRenderer(Catalogue, new HeraldryAssetLoader(null, Log), new HeraldryEmblemLibrary(Folder(), Catalogue, Log));
    /// <summary>
    /// Builds a size by size RGBA32 texture without mipmaps, filled with Grey.
    /// </summary>
    private static Texture2D Fabric(int size) { var t = new Texture2D(size, size, TextureFormat.RGBA32, false); t.SetPixels32(Enumerable.Repeat(Grey, size * size).ToArray()); return t; }
    private static HeraldrySelection Banner() => Catalogue.DefaultForStyle(Catalogue.Style("banner01"));

    [Fact]
    public void BlendKeepsFabricAlphaAndShadesTheEmblemByTheFabric()
    {
        // Red at half strength over Grey gives 214, 100, 100. Green and blue fall to half of 200,
        // red rises, and alpha stays 255.
        Assert.Equal(new Color32(214, 100, 100, 255), HeraldryPixelComposer.Blend(Grey, Red, .5f));
        // A fabric pixel with alpha 0 comes back unchanged, even at full strength.
        Assert.Equal(new Color32(9, 9, 9, 0), HeraldryPixelComposer.Blend(new Color32(9, 9, 9, 0), Red, 1));
        // An emblem pixel with alpha 0 leaves the fabric pixel as it was.
        Assert.Equal(Grey, HeraldryPixelComposer.Blend(Grey, new Color32(255, 0, 0, 0), 1));
    }

    [Fact]
    public void OverlayPaintsOnlyInsideTheUvRectangleAndMirrors()
    {
        // Paints a 2 by 1 emblem, red then blue, onto an 8 by 8 grey image. Since uvMaxX is .5,
        // only columns 0 to 3 may change.
        Color32[] Paint(bool mirror)
        {
            var pixels = Enumerable.Repeat(Grey, 64).ToArray();
            HeraldryPixelComposer.Overlay(pixels, 8, 8, new[] { Red, Blue }, 2, 1, new HeraldryProfileDef { uvMaxX = .5f, emblemScale = 1, mirrorU = mirror }, 1);
            return pixels;
        }
        var plain = Paint(false); var mirrored = Paint(true);
        // On row 4, column 0 takes the red emblem pixel and column 3 the blue one. With mirrorU
        // set, the two swap.
        Assert.True(plain[4 * 8].r > plain[4 * 8].b); Assert.True(plain[4 * 8 + 3].b > plain[4 * 8 + 3].r);
        Assert.True(mirrored[4 * 8].b > mirrored[4 * 8].r); Assert.True(mirrored[4 * 8 + 3].r > mirrored[4 * 8 + 3].b);
        // Columns 4 to 7 stay Grey on every row.
        Assert.All(Enumerable.Range(0, 8).SelectMany(y => Enumerable.Range(4, 4).Select(x => plain[y * 8 + x])), x => Assert.Equal(Grey, x));
        Assert.Equal(Grey, plain[0]);
    }

    [Fact]
    public void OverlayCacheCountsReferencesAndInvalidateStartsAfresh()
    {
        var renderer = Renderer(); var fabric = Fabric(32);
        // The same style, fabric and selection return the same cached texture.
        var first = renderer.ComposeOverlay("Banner", fabric, Banner()); Assert.Same(first, renderer.ComposeOverlay("Banner", fabric, Banner()));
        // Two compose calls made two references. The first release keeps the texture alive, and
        // the second destroys it, so Unity's == reports it null.
        renderer.ReleaseGenerated(first); Assert.True(first != null);
        renderer.ReleaseGenerated(first); Assert.True(first == null);
        var again = renderer.ComposeOverlay("Banner", fabric, Banner()); renderer.Invalidate();
        // After Invalidate the cache starts afresh and builds a new texture. A Sail compose with a
        // banner selection yields null.
        Assert.NotSame(again, renderer.ComposeOverlay("Banner", fabric, Banner())); Assert.Null(renderer.ComposeOverlay("Sail", fabric, Banner()));
    }

    [Fact]
    public void ShapeEmblemOverlayPaintsItsColourAtTheCentreOnly()
    {
        var selection = Banner(); selection.emblemId = "diamond"; selection.secondaryColorId = "blue";
        var pixels = Renderer().ComposeOverlay("Banner", Fabric(64), selection).GetPixels32();
        // On a 64 by 64 fabric, index 32 * 64 + 32 is the centre. It must be mostly blue, while
        // the corner stays Grey.
        Assert.True(pixels[32 * 64 + 32].b > 100 && pixels[32 * 64 + 32].r < 50); Assert.Equal(Grey, pixels[0]);
    }

    /// <summary>
    /// Gives each test its own renderer and material named cloth, over a 4 by 4 grey texture.
    /// </summary>
    private static (MeshRenderer, Material) Cloth()
    {
        var material = new Material(Shader.Find("Custom/Vegetation")) { name = "cloth", mainTexture = Fabric(4) };
        var renderer = new GameObject("cloth").AddComponent<MeshRenderer>(); renderer.sharedMaterial = material; return (renderer, material);
    }
    /// <summary>
    /// Builds a single surface for slot 0's _MainTex property.
    /// </summary>
    private static HeraldrySurface[] Surface(Renderer renderer) => new[] { new HeraldrySurface { Renderer = renderer, Slot = 0, Property = "_MainTex" } };

    [Fact]
    public void FailedComposeKeepsThePaintAndRestoreBringsTheOriginalBack()
    {
        var (cloth, original) = Cloth(); var controller = new HeraldryMaterialController(Renderer());
        Assert.True(controller.Apply(Surface(cloth), _ => Fabric(4), out _)); var painted = cloth.sharedMaterial;
        // A compose returning null fails with this reason. The earlier paint stays, and the
        // controller still reports the original material and texture as the source.
        Assert.False(controller.Apply(Surface(cloth), _ => null, out var reason)); Assert.Equal("Composition returned no texture.", reason);
        Assert.Same(painted, cloth.sharedMaterial); Assert.Same(original, controller.Source(cloth, 0)); Assert.Same(original.mainTexture, controller.SourceTexture(Surface(cloth)[0]));
        // Restore puts the original material back and leaves no tracked surfaces.
        controller.Restore(); Assert.Same(original, cloth.sharedMaterial); Assert.Equal(0, controller.Count);
    }

    [Fact]
    public void HasChangedSeesAReplacedMaterialOrPropertyBlock()
    {
        var (cloth, original) = Cloth(); var block = new MaterialPropertyBlock(); block.SetTexture("_MainTex", original.mainTexture); cloth.SetPropertyBlock(block);
        var controller = new HeraldryMaterialController(Renderer()); var generated = Fabric(4);
        // Apply writes the generated texture into slot 0's property block, which the next line
        // reads back. HasChanged is false right after Apply.
        controller.Apply(Surface(cloth), _ => generated, out _); Assert.False(controller.HasChanged());
        var slot = new MaterialPropertyBlock(); cloth.GetPropertyBlock(slot, 0); Assert.Same(generated, slot.GetTexture("_MainTex"));
        // Clearing slot 0's block, or later swapping the material back, counts as a change.
        cloth.SetPropertyBlock(null, 0); Assert.True(controller.HasChanged());
        controller.Apply(Surface(cloth), _ => generated, out _); cloth.sharedMaterial = original; Assert.True(controller.HasChanged());
        // After Restore, slot 0's property block is empty.
        controller.Restore(); cloth.GetPropertyBlock(slot, 0); Assert.True(slot.isEmpty);
    }

    [Fact]
    public void BannersAreZeroPaddedOneToElevenAndOneCloneSuffixIsRemoved()
    {
        Assert.All(new[] { "piece_banner01", "piece_banner11" }, x => Assert.True(BannerHeraldryTarget.Supported(x)));
        // Rejected names include 00 and 12, which fall outside one to eleven; 5, which is
        // unpadded; 011, which has three digits; xx; and null.
        Assert.All(new[] { "piece_banner00", "piece_banner12", "piece_banner5", "piece_banner011", "piece_bannerxx", null }, x => Assert.False(BannerHeraldryTarget.Supported(x)));
        // Only one trailing (Clone) is removed, and null passes through unchanged.
        Assert.Equal(new[] { "Karve", "Karve(Clone)", "Karve", null }, new[] { "Karve(Clone)", "Karve(Clone)(Clone)", "Karve", null }.Select(HeraldryRuntime.NormalizePrefabIdentity));
    }
}
