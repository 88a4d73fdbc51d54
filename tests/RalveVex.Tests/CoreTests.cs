// The catalogue's rules, the save file and the bundled asset loader.
using System;
using System.IO;
using System.Linq;
using RalveVex.Assets;
using RalveVex.Core;
using UnityEngine;
using Xunit;
using static Host;

public class CoreTests
{
    /// <summary>
    /// Every test colour is white, so colours differ only by id and by the enabled flag.
    /// </summary>
    private static HeraldryColorDef Colour(string id, bool enabled = true) => new HeraldryColorDef { colorId = id, rgba = new[] { 1f, 1f, 1f }, enabled = enabled };
    /// <summary>
    /// All test emblems share the ring shape, and source stays null unless it is given. The
    /// override test tells bundled entries from external ones by that null.
    /// </summary>
    private static HeraldryEmblemDef Emblem(string id, string source = null, bool enabled = true) => new HeraldryEmblemDef { emblemId = id, shape = "ring", source = source, enabled = enabled };
    /// <summary>
    /// Builds a catalogue with one usable Sail style (sail, prefab Karve), one disabled style, and
    /// one style whose profile none is not among the profiles. It has three emblems, of which gone
    /// is disabled, and the given colours (natural, red, black, white when none are given), always
    /// followed by a disabled blue.
    /// </summary>
    private static HeraldryRegistry Registry(params string[] colours) => new HeraldryRegistry(new HeraldryRegistryDef
    {
        styles = new[] { new HeraldryStyleDef { styleId = "sail", objectType = "Sail", profileId = "p", prefabName = "Karve" }, new HeraldryStyleDef { styleId = "off", objectType = "Sail", profileId = "p", enabled = false }, new HeraldryStyleDef { styleId = "loose", objectType = "Sail", profileId = "none" } },
        emblems = new[] { Emblem("calsafen_rune"), Emblem("cross"), Emblem("gone", enabled: false) },
        colors = (colours.Length > 0 ? colours : new[] { "natural", "red", "black", "white" }).Select(x => Colour(x)).Append(Colour("blue", false)).ToArray(),
        profiles = new[] { new HeraldryProfileDef { profileId = "p", objectType = "Sail" } }
    });
    /// <summary>
    /// This catalogue is shared by all tests; the test that adds external emblems builds its own
    /// registry, so this one is never altered.
    /// </summary>
    private static readonly HeraldryRegistry Catalogue = Registry();
    private static HeraldrySelection Valid() => Catalogue.DefaultForStyle(Catalogue.Style("sail"));
    /// <summary>
    /// Takes a fresh default and applies one change, so each selection differs from a valid one in
    /// exactly that field and nothing leaks between tests.
    /// </summary>
    private static HeraldrySelection With(Action<HeraldrySelection> change) { var s = Valid(); change(s); return s; }

    [Fact]
    public void RegistryHidesDisabledEntriesAndStylesWithoutProfile()
    {
        // loose drops out even though it is enabled, because its profile none is not defined.
        Assert.Equal(new[] { "sail" }, Catalogue.Styles("Sail").Select(x => x.styleId));
        Assert.Null(Catalogue.Style("off")); Assert.Null(Catalogue.Emblem("gone")); Assert.Null(Catalogue.Color("blue"));
    }

    [Fact]
    public void ValidationChecksColoursTypeScaleAndPrefabButValidateExceptEmblemKeepsAMissingEmblem()
    {
        // The same selection fails for Banner, since no Banner style exists.
        Assert.True(Catalogue.Validate("Sail", Valid())); Assert.False(Catalogue.Validate("Banner", Valid()));
        // The scale range is inclusive at both ends, .4 and 2; one step past either end, .39 or
        // 2.01, fails on the next line.
        Assert.True(Catalogue.Validate("Sail", With(x => x.emblemScale = .4f))); Assert.True(Catalogue.Validate("Sail", With(x => x.emblemScale = 2)));
        Assert.False(Catalogue.Validate("Sail", With(x => x.emblemScale = .39f))); Assert.False(Catalogue.Validate("Sail", With(x => x.emblemScale = 2.01f)));
        // A disabled colour or a disabled style makes the selection invalid even when every other
        // field is default.
        Assert.False(Catalogue.Validate("Sail", With(x => x.trimColorId = "blue"))); Assert.False(Catalogue.Validate("Sail", With(x => x.styleId = "off")));
        // An emblem id the catalogue lacks passes ValidateExceptEmblem but not Validate.
        var lost = With(x => x.emblemId = "lost"); Assert.True(Catalogue.ValidateExceptEmblem("Sail", lost)); Assert.False(Catalogue.Validate("Sail", lost));
        // ValidateTarget adds a prefab check against the style's prefabName Karve and refuses a
        // null selection.
        Assert.True(Catalogue.ValidateTarget("Sail", "Karve", Valid())); Assert.False(Catalogue.ValidateTarget("Sail", "Longship", Valid())); Assert.False(Catalogue.ValidateTarget("Sail", "Karve", null));
    }

    [Fact]
    public void DefaultTakesColoursByPositionAndDefaultForStylePrefersFixedIds()
    {
        // With colours natural and green plus the disabled blue, the primary takes the second
        // colour, green. Secondary and trim come out as white and gold, which this registry does
        // not list. Placement is the profile id p and the scale is 1.
        var two = Registry("natural", "green").Default("Sail");
        Assert.Equal(("sail", "calsafen_rune", "green", "white", "gold", "p", 1f), (two.styleId, two.emblemId, two.primaryColorId, two.secondaryColorId, two.trimColorId, two.placementId, two.emblemScale));
        // DefaultForStyle on the full catalogue gives red, black, black and scale 1.5, so it does
        // not follow Default's positional choices.
        var style = Valid(); Assert.Equal(("red", "black", "black", "calsafen_rune", 1.5f), (style.primaryColorId, style.secondaryColorId, style.trimColorId, style.emblemId, style.emblemScale));
        // An empty catalogue still yields a selection, with an empty style id rather than null or
        // an exception.
        Assert.Equal("", new HeraldryRegistry(new HeraldryRegistryDef()).Default("Cape").styleId);
    }

    [Fact]
    public void ExternalEmblemReplacesBundledByIdIgnoringCaseUnlessDisabled()
    {
        // The external CROSS replaces the bundled cross despite the case difference and brings
        // source Local. The disabled external calsafen_rune leaves the bundled one, with its null
        // source, in place.
        var registry = Registry(); registry.SetExternalEmblems(new[] { Emblem("CROSS", "Local"), Emblem("calsafen_rune", "Local", false) });
        Assert.Equal("Local", registry.Emblem("cross").source); Assert.Null(registry.Emblem("calsafen_rune").source);
        // The external CROSS is expected first, keeping its own casing, then calsafen_rune; the
        // disabled gone is absent.
        Assert.Equal(new[] { "CROSS", "calsafen_rune" }, registry.Emblems.Select(x => x.emblemId));
    }

    /// <summary>
    /// This is where the save manager is expected to keep its file inside the config folder.
    /// </summary>
    private static string SavePath(string config) => Path.Combine(config, "RalveVex", "player-heraldry.json");
    private static HeraldrySaveManager Saves(string config, string json = null)
    {
        // Without json nothing is written, so a second manager on the same folder reads whatever
        // an earlier one saved.
        if (json != null) { Directory.CreateDirectory(Path.GetDirectoryName(SavePath(config))); File.WriteAllText(SavePath(config), json); }
        return new HeraldrySaveManager(config, Catalogue, Log);
    }

    [Fact]
    public void MissingOrUnreadableSaveGivesDefaults()
    {
        // A new temp folder has no save file, so the default emblem comes back.
        Assert.Equal("calsafen_rune", Saves(Folder()).Get("Sail").emblemId);
        // Broken JSON must not make the constructor throw; it logs and falls back to the defaults.
        HeraldrySaveManager saves = null; var output = Capture(() => saves = Saves(Folder(), "{ not json"));
        Assert.Contains("Heraldry save could not be loaded; defaults are active.", output); Assert.Equal("sail", saves.Get("Sail").styleId);
    }

    [Fact]
    public void LoadResetsASlotThatFailsButKeepsOneThatOnlyLacksItsEmblem()
    {
        // The sail slot names an unknown emblem, and the banner slot uses the disabled blue as its
        // primary.
        var sail = JsonUtility.ToJson(With(x => x.emblemId = "lost")); var banner = JsonUtility.ToJson(With(x => x.primaryColorId = "blue"));
        HeraldrySaveManager saves = null; var output = Capture(() => saves = Saves(Folder(), "{\"sail\":" + sail + ",\"banner\":" + banner + "}"));
        // The sail slot is kept with its unknown emblem plus a warning, matching what
        // ValidateExceptEmblem accepts.
        Assert.Equal("lost", saves.Get("Sail").emblemId); Assert.Contains("Saved Sail emblem is unavailable", output);
        // The banner slot fails and is reset. With no Banner style its style id is empty, and its
        // primary is red, the second of the default colours natural, red, black, white.
        Assert.Equal(("", "red"), (saves.Get("Banner").styleId, saves.Get("Banner").primaryColorId));
    }

    [Fact]
    public void SaveKeepsThePreviousFileAsBak()
    {
        var config = Folder(); var saves = Saves(config);
        // Each Set writes at once: the file from the first write, holding cross, is kept as .bak.
        // The main file then holds the default emblem, which a fresh manager reads back.
        saves.Set("Cape", With(x => x.emblemId = "cross")); saves.Set("Cape", Valid());
        Assert.Equal("cross", JsonUtility.FromJson<PlayerHeraldrySave>(File.ReadAllText(SavePath(config) + ".bak")).cape.emblemId);
        Assert.Equal("calsafen_rune", Saves(config).Get("Cape").emblemId);
    }

    [Fact]
    public void SetCapeAndSetWorldRefuseAMissingIdentityAndNullRemoves()
    {
        // SetWorld takes a number, an id string, a prefab and an object type, and SetCape takes a
        // number and a name. A zero number or an empty id string throws ArgumentException, even
        // for a call that would only remove.
        var saves = Saves(Folder()); saves.SetWorld(7, "7:1", "Karve", "Sail", Valid()); saves.SetCape(9, "CapeLinen", Valid());
        Assert.Throws<ArgumentException>(() => saves.SetWorld(0, "7:1", "Karve", "Sail", null)); Assert.Throws<ArgumentException>(() => saves.SetWorld(7, "", "Karve", "Sail", null));
        Assert.Throws<ArgumentException>(() => saves.SetCape(0, "CapeLinen", null)); Assert.Throws<ArgumentException>(() => saves.SetCape(9, "", null));
        // A lookup matches only the exact key, so the same world entry asked for under Banner is
        // null.
        Assert.NotNull(saves.GetWorld(7, "7:1", "Karve", "Sail")); Assert.NotNull(saves.GetCape(9, "CapeLinen")); Assert.Null(saves.GetWorld(7, "7:1", "Karve", "Banner"));
        // Passing null removes the entry, leaving both assignment lists empty.
        saves.SetWorld(7, "7:1", "Karve", "Sail", null); saves.SetCape(9, "CapeLinen", null);
        Assert.Empty(saves.Current.worldAssignments); Assert.Empty(saves.Current.capeAssignments);
    }

    [Fact]
    public void LoaderRefusesOtherSchemaVersions()
    {
        // Overwrites the bundled registry.json in the test output folder and restores it in
        // finally. This relies on the host assembly disabling parallel tests.
        var registry = Path.Combine(AppContext.BaseDirectory, "Config", "registry.json"); File.Copy(registry, registry + ".keep", true);
        // schemaVersion 2 must make LoadRegistry throw InvalidDataException rather than load.
        try { File.WriteAllText(registry, "{\"schemaVersion\":2}"); Assert.Throws<InvalidDataException>(() => new HeraldryAssetLoader(null, Log).LoadRegistry()); }
        finally { File.Move(registry + ".keep", registry, true); }
    }

    [Fact]
    public void LoadMaskReadsOnlyInsideThePluginFolder()
    {
        // The trailing slash is trimmed so that appending -neighbour names a sibling folder and
        // GetDirectoryName yields the parent.
        var folder = AppContext.BaseDirectory.TrimEnd('/'); var loader = new HeraldryAssetLoader(null, Log);
        // The neighbour path begins with the plugin folder's full path as a plain string, so only
        // a comparison on whole folder names refuses it.
        var inside = Path.Combine(folder, "Config", "mask-test.png"); var neighbour = folder + "-neighbour/mask.png"; var outside = Path.Combine(Path.GetDirectoryName(folder), "mask.png");
        foreach (var path in new[] { inside, neighbour, outside }) WritePng(path, new Color32(255, 0, 0, 255));
        try
        {
            // The 16 by 16 red PNG is read back at 4 by 4, giving 16 red pixels.
            Assert.Equal(Enumerable.Repeat(new Color32(255, 0, 0, 255), 16), loader.LoadMask("Config/mask-test.png", 4, 4));
            // Both relative escapes and the empty path must give null rather than throw.
            Assert.Null(loader.LoadMask("../" + Path.GetFileName(folder) + "-neighbour/mask.png", 4, 4)); Assert.Null(loader.LoadMask("../mask.png", 4, 4)); Assert.Null(loader.LoadMask("", 4, 4));
        }
        finally { File.Delete(inside); File.Delete(outside); Directory.Delete(Path.GetDirectoryName(neighbour), true); }
    }
}
