// One test a job, through the plug-in loaded as BepInEx loads it and the example's host.
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using RalveVex;
using RalveVex.Core;
using RalveVex.Rendering;
using UnityEngine;
using Xunit;
using static Host;
using Object = UnityEngine.Object;

public class JobTests
{
    /// <summary>
    /// Both constants are command scripts for Run, with steps separated by semicolons. Open sends
    /// F8, the toggle key the first test expects in the rewritten config, and then runs a frame.
    /// TargetShip aims at the ship and sends F9 before its frame.
    /// </summary>
    private const string Open = "key F8;frame", TargetShip = "aim ship;key F9;frame";

    /// <summary>
    /// Loads the plug-in the way BepInEx does, by adding it to a manager GameObject. The config
    /// still binds F7 and the bundled registry has been moved away. The test then checks the
    /// patched methods, the log, the registry written in its place and the rewritten key.
    /// </summary>
    [Fact]
    public void LoadWritesMissingRegistryAndMigratesF7()
    {
        var config = Folder(); File.WriteAllText(Path.Combine(config, Plugin.PluginGuid + ".cfg"), "[UI]\nToggleKey = F7\n");
        // The shipped registry.json is renamed to .keep so the load finds it missing. The finally
        // block moves it back with overwrite set, which replaces the file the load wrote.
        var registry = Path.Combine(AppContext.BaseDirectory, "Config", "registry.json"); File.Move(registry, registry + ".keep");
        try
        {
            var output = Capture(() =>
            {
                // The plug-in path is the test output folder, whose Config/registry.json is the
                // file moved aside above. The config path is the folder holding the F7 config.
                EngineLoop.Clear(); Paths.PluginPath = AppContext.BaseDirectory; Paths.ConfigPath = config;
                var manager = new GameObject("BepInEx_Manager"); manager.AddComponent<Plugin>();
                // The names are sorted, so the check does not depend on patch order. Exactly these
                // three patched methods must exist while the plug-in is loaded.
                Assert.Equal(new[] { "Piece.Awake", "Ship.Awake", "VisEquipment.AttachArmor" }, Harmony.GetAllPatchedMethods().Select(x => x.DeclaringType.Name + "." + x.Name).OrderBy(x => x));
                // The manager is destroyed inside the captured block, so its output is captured
                // too. The next check expects no remaining patch owned by the plug-in's GUID.
                Object.Destroy(manager);
            });
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), x => Harmony.GetPatchInfo(x).Owners.Contains(Plugin.PluginGuid));
            Assert.Contains("[Info   :RalveVex] RalveVex 420.101.3 loaded.", output); Assert.DoesNotContain("[Error", output);
            // The registry written by the load must parse as a HeraldryRegistryDef with an empty
            // styles list.
            Assert.Empty(JsonUtility.FromJson<HeraldryRegistryDef>(File.ReadAllText(registry)).styles);
            Assert.Contains("ToggleKey = F8", File.ReadAllText(Path.Combine(config, Plugin.PluginGuid + ".cfg")));
        }
        finally { File.Move(registry + ".keep", registry, true); }
    }

    [Fact]
    public void PanelOpensOnToggleKeyButNotWhileChatHasFocus()
    {
        // With chat on, F8 draws nothing. After chat off the next F8 opens the panel and the one
        // after closes it again, so the three screens read nothing, panel, nothing.
        var output = Run(Folder(), "chat on", Open, "screen;chat off", Open, "screen", Open, "screen");
        Assert.Equal(new[] { "(nothing drawn)", "== RalveVex ==", "(nothing drawn)" }, Lines(output, "(nothing drawn)", "== RalveVex =="));
    }

    [Fact]
    public void TargetKeyPicksTheShipAndAMissClearsIt()
    {
        // Once the ship is targeted, aiming at nothing and sending F9 again must clear the target
        // and log the miss.
        var output = Run(Folder(), TargetShip, Open, "screen;aim none;key F9;frame;frame;screen");
        Assert.Equal(new[] { "TARGET: Karve (single instance)", "TARGET: none" }, Lines(output, "TARGET: Karve (single instance)", "TARGET: none"));
        Assert.Contains("Sail renderer visibility changed ship=Karve(Clone) activeRenderers=1", output);
        Assert.Contains("Heraldry targeting found no vanilla ship under player crosshair.", output);
    }

    [Fact]
    public void SailApplyPaintsSavesAndComesBackAfterRestartUntilRestored()
    {
        var config = Folder(); var save = Path.Combine(config, "RalveVex", "player-heraldry.json"); var png = Path.Combine(config, "sail.png");
        // The emblem edit is kept across a switch to the Banner tab and back.
        var output = Run(config, TargetShip, Open, "click 7;frame;click Banner;frame;click Sail;frame;click Apply;frame;dump ship " + png, (Action)(() => Assert.NotEqual(Placeholder, Center(png))));
        Assert.Contains("(RalveVex_Sail_sail_d)", output);
        // Single requires exactly one world assignment in the save file.
        var saved = JsonUtility.FromJson<PlayerHeraldrySave>(File.ReadAllText(save)).worldAssignments.Single();
        Assert.Equal(("7301:1", "Karve", "Sail", "diamond"), (saved.objectId, saved.prefabName, saved.objectType, saved.selection.emblemId));
        // The second Run reuses the same config folder. The sail must already be repainted from
        // the saved assignment after one frame, before any targeting. Restore Original then takes
        // the paint off again.
        output = Run(config, "frame;dump ship " + png, (Action)(() => Assert.NotEqual(Placeholder, Center(png))), TargetShip, Open, "click Restore Original;frame;dump ship " + png);
        // The last output line names the original sail_d texture, not the RalveVex_Sail_sail_d one
        // seen while painted.
        Assert.Contains("Sail Reapply: Karve", output); Assert.EndsWith("(sail_d)", output.Trim());
        // After the restore, the save file keeps no world assignment.
        Assert.Equal(Placeholder, Center(png)); Assert.Empty(JsonUtility.FromJson<PlayerHeraldrySave>(File.ReadAllText(save)).worldAssignments);
    }

    /// <summary>
    /// The banner is targeted with the panel's crosshair button rather than F9. Its object id ends
    /// in 2, while the ship's ends in 1.
    /// </summary>
    [Fact]
    public void BannerTargetApplyAndRestore()
    {
        var png = Path.Combine(Folder(), "banner.png");
        var output = Run(Folder(), "aim banner", Open, "click 2;frame;click Target Banner (crosshair, 15 m);frame;click Apply;frame;dump banner " + png,
            (Action)(() => Assert.NotEqual(Placeholder, Center(png))), "click Restore Original;frame;dump banner " + png);
        Assert.Contains("Banner Apply: prefab=piece_banner01 object=7301:2", output); Assert.Contains("(RalveVex_Banner_banner_d)", output);
        Assert.EndsWith("(banner_d)", output.Trim()); Assert.Equal(Placeholder, Center(png));
    }

    [Fact]
    public void CapeApplyIsKeptWhenEquippedAgainUntilRestored()
    {
        var png = Path.Combine(Folder(), "cape.png");
        // The cape is unequipped and equipped again after Apply. The dump must still show paint,
        // and a Cape Reapply line must be logged.
        var output = Run(Folder(), "equip CapeLinen;frame", Open, "click 3;frame;click Apply;frame;equip none;frame;equip CapeLinen;frame;dump cape " + png,
            (Action)(() => Assert.NotEqual(Placeholder, Center(png))), "click Restore Original;frame;dump cape " + png);
        Assert.Contains("Cape Apply: prefab=CapeLinen player=9001", output); Assert.Contains("Cape Reapply: prefab=CapeLinen", output);
        Assert.Contains("(RalveVex_Cape_CapeLinen_d)", output); Assert.EndsWith("(CapeLinen_d)", output.Trim()); Assert.Equal(Placeholder, Center(png));
    }

    [Fact]
    public void ReloadEmblemsListsAnAddedPng()
    {
        var config = Folder();
        // The lion PNG is written only after the panel is open, so it can appear only through
        // Reload Emblems.
        var output = Run(config, Open, (Action)(() => WritePng(Path.Combine(config, "Evtavel", "Heraldry", "Emblems", "flags", "lion.png"), new Color32(0, 0, 255, 255))), "click Reload Emblems;frame;click 6;frame;screen");
        Assert.Contains("Heraldry emblems registered: 1;", output); Assert.Contains("EMBLEM LIBRARY: 1 | ClanWarfare + local Emblems", output);
        // The folder flags and the file lion are shown as "Flags / Lion", with the folder name and
        // the Local source after the dash.
        Assert.Contains("Emblem  [6] <  Flags / Lion — flags (Local)  [7] >", output);
    }

    [Fact]
    public void UnloadRestoresOriginalMaterials()
    {
        // Sail reads the first renderer under the ship each time it is called, so the second check
        // sees the material present after Run returns.
        Renderer Sail() => Program.Ship.GetComponentsInChildren<Renderer>()[0];
        Run(Folder(), TargetShip, Open, "click Apply;frame", (Action)(() => Assert.Equal("RalveVex_Sail_sail_d", Sail().sharedMaterial.mainTexture.name)));
        // Outside Run the sail is again on the material named sail, and HeraldryRuntime.Compositor
        // has been cleared.
        Assert.Equal("sail", Sail().sharedMaterial.name); Assert.Null(HeraldryRuntime.Compositor);
    }

    [Fact]
    public void PreviewFollowsTheAppliedSailSelection()
    {
        // Index 64 * 128 + 64 is row 64, column 64 of a 128-pixel-wide preview, its centre.
        Color32 Center() => HeraldryRuntime.Compositor.PreviewTexture.GetPixels32()[64 * 128 + 64];
        // Emblem Color steps from black to white, is applied, then the draft steps on to gold.
        Run(Folder(), TargetShip, Open, "click 9;frame;click Apply;frame;click 9;frame;frame", (Action)(() => Assert.Equal(new Color32(242, 242, 242, 255), Center())));
    }

    [Fact]
    public void AuditLoadedPrefabsAuditsShipPrefabs()
    {
        var output = Run(Folder(), (Action)(() =>
        {
            // The Karve prefab is inactive, holds a Ship and no child renderers, and is added to
            // ZNetScene's prefab list. The audit matches the Sail profile by name but fails
            // renderer validation.
            var prefab = new GameObject("Karve"); prefab.SetActive(false); prefab.AddComponent<Ship>(); ZNetScene.instance.m_prefabs.Add(prefab);
            HeraldryRuntime.AuditLoadedPrefabs();
        }));
        Assert.Contains("Supported Sail profile matched: Karve", output); Assert.Contains("Renderer validation failed: Verified sail renderer path was not found or is ambiguous.", output);
    }

    [Fact]
    public void ClanWarfareEmblemsWinWhenItsCacheIsLoaded()
    {
        var config = Folder(); var clan = Folder();
        // Without the --clanwarfare argument, the ClanWarfare integration is reported unavailable.
        Assert.Contains("ClanWarfare integration: unavailable", Run(config));
        // Both sources hold the same relative id, north/wolf, red in ClanWarfare and blue locally.
        // Only one can be registered.
        WritePng(Path.Combine(clan, "north", "wolf.png"), new Color32(255, 0, 0, 255)); WritePng(Path.Combine(config, "Evtavel", "Heraldry", "Emblems", "north", "wolf.png"), new Color32(0, 0, 255, 255));
        try
        {
            var output = Run(config, new[] { "--clanwarfare", clan }, Open, "screen");
            // The ClanWarfare copy is registered first, so the local duplicate is skipped and the
            // panel lists the ClanWarfare emblem.
            Assert.Contains("ClanWarfare LocalEmblemCache available; registered 1 emblems", output); Assert.Contains("Duplicate Heraldry ID skipped: north/wolf from Local; earlier source wins.", output);
            Assert.Contains("Emblem  [6] <  North / Wolf — north (ClanWarfare)  [7] >", output);
        }
        finally { ForgetClanWarfare(); }
    }
    /// <summary>
    /// Clears the static cache folder so later tests see no ClanWarfare cache. NoInlining keeps the
    /// EvtavelClanWarfare reference in its own method body.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ForgetClanWarfare() => EvtavelClanWarfare.UI.LocalEmblemCache.FolderPath = null;
}
