// The emblem sources: the folder scan's checks, sidecars and ids, the PNG header, and the library's precedence.
using System;
using System.IO;
using System.Linq;
using RalveVex.Assets;
using RalveVex.Core;
using UnityEngine;
using Xunit;
using static Host;

public class EmblemTests
{
    private static readonly Color32 Red = new Color32(255, 0, 0, 255), Blue = new Color32(0, 0, 255, 255);

    [Fact]
    public void FolderScanSkipsBadFilesAndTakesNameAndCategoryFromPathOrSidecar()
    {
        var root = Folder();
        // tiny is 20 bytes and junk is 64 zero bytes. broken keeps a real PNG's first 24 bytes
        // (signature and IHDR with width and height) followed by zeros. All three must be skipped
        // with InvalidDataException.
        File.WriteAllBytes(Path.Combine(root, "tiny.png"), new byte[20]); File.WriteAllBytes(Path.Combine(root, "junk.png"), new byte[64]);
        File.WriteAllBytes(Path.Combine(root, "broken.png"), Png(4, 4, Red).Take(24).Concat(new byte[40]).ToArray());
        // Flags/red_lion-big lies in a subfolder, so its id carries the folder path.
        foreach (var name in new[] { "Flags/red_lion-big", "named", "bad", "off" }) WritePng(Path.Combine(root, name + ".png"), Red);
        // The sidecar next to named.png sets an id, a padded display name and a category; only the
        // id is refused.
        File.WriteAllText(Path.Combine(root, "named.json"), "{\"id\":\"other\",\"displayName\":\" Lion Rampant \",\"category\":\"Beasts\"}");
        // bad.json does not parse, and off.json only disables its emblem.
        File.WriteAllText(Path.Combine(root, "bad.json"), "{ oops"); File.WriteAllText(Path.Combine(root, "off.json"), "{\"enabled\":false}");
        HeraldryEmblemDef[] defs = null; var output = Capture(() => defs = new LocalFolderEmblemProvider().Load(root, Log).ToArray());
        // Ids come out in case-insensitive order, with Flags between bad and named, and off is
        // listed even though it is disabled.
        Assert.Equal(new[] { "bad", "Flags/red_lion-big", "named", "off" }, defs.Select(x => x.emblemId));
        // Without a sidecar, the display name comes from the path: separators become " / ",
        // underscores and hyphens become spaces, and words are capitalised. The category is the
        // first folder, or Custom when there is none. A sidecar's name is trimmed.
        Assert.Equal(new[] { ("Bad", "Custom", true), ("Flags / Red Lion Big", "Flags", true), ("Lion Rampant", "Beasts", true), ("Off", "Custom", false) }, defs.Select(x => (x.displayName, x.category, x.enabled)));
        Assert.All(new[] { "tiny", "junk", "broken" }, x => Assert.Contains("Skipped invalid Heraldry PNG " + x + ".png: InvalidDataException", output));
        // An unreadable sidecar only drops its metadata; the emblem stays with path-based
        // defaults.
        Assert.Contains("Heraldry emblem metadata skipped for bad.png", output); Assert.Contains("Heraldry ID override ignored; using portable PNG-relative ID: named", output);
    }

    [Fact]
    public void PngHeaderChecksSignatureChunkAndSize()
    {
        // Starts from a valid 1 by 1 PNG, writes width big-endian into IHDR bytes 16 to 19, then
        // sets one byte. The default 137 at index 0 is the PNG signature's own first byte, so only
        // an explicit index and value change anything.
        byte[] Header(int width, int index = 0, byte value = 137) { var bytes = Png(1, 1, Red); bytes[16] = (byte)(width >> 24); bytes[17] = (byte)(width >> 16); bytes[18] = (byte)(width >> 8); bytes[19] = (byte)width; bytes[index] = value; return bytes; }
        Assert.True(HeraldryPngHeader.Valid(Header(4096))); Assert.True(HeraldryPngHeader.Valid(Header(512)));
        // 4096 is the largest accepted width, so 4097 and 0 fail.
        Assert.False(HeraldryPngHeader.Valid(Header(4097))); Assert.False(HeraldryPngHeader.Valid(Header(0)));
        // A broken signature byte, a changed chunk type at byte 12, and a file cut to 23 bytes
        // (inside the IHDR height) all fail.
        Assert.False(HeraldryPngHeader.Valid(Header(1, 0, 0))); Assert.False(HeraldryPngHeader.Valid(Header(1, 12, (byte)'X'))); Assert.False(HeraldryPngHeader.Valid(Header(1).Take(23).ToArray()));
    }

    [Fact]
    public void ReloadPrefersTheDllFolderOverConfigAndADisabledEntryReservesNoId()
    {
        // The DLL folder's Emblems and the config's Evtavel/Heraldry/Emblems each get a lion and a
        // skip PNG in different colours, so the pixel colour shows which file was loaded.
        var config = Folder(); var shared = Path.Combine(config, "Evtavel", "Heraldry", "Emblems"); var adjacent = Path.Combine(AppContext.BaseDirectory, "Emblems");
        WritePng(Path.Combine(adjacent, "flags", "lion.png"), Red); WritePng(Path.Combine(adjacent, "skip.png"), Red); File.WriteAllText(Path.Combine(adjacent, "skip.json"), "{\"enabled\":false}");
        WritePng(Path.Combine(shared, "Flags", "Lion.png"), Blue); WritePng(Path.Combine(shared, "skip.png"), Blue);
        try
        {
            var registry = new HeraldryRegistry(new HeraldryRegistryDef()); HeraldryEmblemLibrary library = null;
            var output = Capture(() => library = new HeraldryEmblemLibrary(config, registry, Log));
            // The Local Flags/Lion clashes with flags/lion ignoring case and is dropped. That
            // leaves two emblems, since the disabled DLL-side skip reserves no id and the Local
            // skip takes it.
            Assert.Contains("Duplicate Heraldry ID skipped: Flags/Lion from Local; earlier source wins.", output); Assert.Equal(2, library.Count);
            Assert.Equal(("DllAdjacent", "Local"), (registry.Emblem("FLAGS/LION").source, registry.Emblem("skip").source));
            // A red pixel shows that the texture comes from the DLL-side file.
            Assert.Equal(Red, library.GetTexture(registry.Emblem("flags/lion")).GetPixels32()[0]);
            // Dispose takes the external emblems back out of the registry, which started empty.
            library.Dispose(); Assert.Empty(registry.Emblems);
        }
        finally { Directory.Delete(adjacent, true); }
    }
}
