/*
 * The host's part: sets BepInEx's paths, loads the plug-in as BepInEx does, builds a small world
 * (the same on every run, so saved choices come back) and runs frames, taking one command a line
 * on standard input. The README lists the commands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using StbImageWriteSharp;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Program
{
    /// <summary>
    /// This is both the world uid in ZNet and the user part of each networked object's ZDOID, so
    /// the ship is 7301:1 and the banner 7301:2 on every run.
    /// </summary>
    private const long WorldUid = 7301;
    /// <summary>The supported capes and the name of each one's cloth renderer.</summary>
    private static readonly Dictionary<string, string> Capes = new Dictionary<string, string> { { "CapeLinen", "cape1" }, { "CapeDeerHide", "cape2" }, { "CapeTrollHide", "cape2" }, { "CapeWolf", "WolfCape_cloth" }, { "CapeLox", "LoxCape" }, { "CapeFeather", "MageCape" }, { "CapeAsksvin", "Asksvincape" } };
    public static GameObject Ship;
    private static GameObject _banner;
    private static Player _player;
    private static GameCamera _camera;

    public static int Main(string[] args)
    {
        string config = null, clanWarfare = null;
        // Each --clanwarfare takes the next argument as the emblem folder, and every other
        // argument becomes the config folder, the last one winning. For example "cfg --clanwarfare
        // emblems" gives cfg and emblems, while a trailing --clanwarfare with nothing after it is
        // itself taken as the config folder.
        for (var i = 0; i < args.Length; i++) if (args[i] == "--clanwarfare" && i + 1 < args.Length) clanWarfare = args[++i]; else config = args[i];
        if (config == null) { System.Console.Error.WriteLine("usage: Example <config folder> [--clanwarfare <emblem folder>]"); return 2; }
        if (clanWarfare != null) UseClanWarfare(Path.GetFullPath(clanWarfare));
        EngineLoop.Clear();
        // AddComponent runs the plug-in's base constructor, which combines Paths.ConfigPath with
        // the plug-in's GUID to open its config file, so both paths must be set before the next
        // line.
        Paths.PluginPath = Path.GetDirectoryName(typeof(RalveVex.Plugin).Assembly.Location); Paths.ConfigPath = Path.GetFullPath(config);
        // The plug-in is added before BuildWorld, so its Awake has already run by the time the
        // Ship and Piece components below get theirs.
        var manager = new GameObject("BepInEx_Manager"); manager.AddComponent<RalveVex.Plugin>();
        BuildWorld();
        string line;
        // The loop reads until input ends or Execute returns false for quit, and each line is
        // trimmed first.
        while ((line = System.Console.ReadLine()) != null && Execute(line.Trim())) { }
        // Destroying the manager sends OnDestroy to the plug-in before the host exits.
        Object.Destroy(manager);
        return 0;
    }

    /// <summary>Loads the ClanWarfare stand-in only when asked, so that the plug-in also runs without it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void UseClanWarfare(string folder) => EvtavelClanWarfare.UI.LocalEmblemCache.FolderPath = folder;

    private static void BuildWorld()
    {
        // Each AddComponent here runs Awake at once, which sets the static instance of ZNet,
        // ZNetScene, Chat and GameCamera that later code reads.
        new GameObject("ZNet").AddComponent<ZNet>().m_world = new World { m_uid = WorldUid };
        var scene = new GameObject("ZNetScene").AddComponent<ZNetScene>();
        new GameObject("Chat").AddComponent<Chat>();
        var camera = new GameObject("GameCamera"); camera.transform.position = new Vector3(0, 2, 0); _camera = camera.AddComponent<GameCamera>();
        var player = new GameObject("Player"); player.AddComponent<VisEquipment>(); _player = player.AddComponent<Player>(); _player.m_playerID = 9001; Player.m_localPlayer = _player;
        foreach (var cape in Capes)
        {
            // The prefab is deactivated before any component is added, so ItemDrop gets no Awake
            // and frame messages skip it. It serves only as a template that VisEquipment copies
            // from.
            var prefab = new GameObject(cape.Key); prefab.SetActive(false);
            var item = prefab.AddComponent<ItemDrop>().m_itemData; item.m_dropPrefab = prefab; item.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Shoulder;
            // Each key maps to its renderer name. For example, CapeWolf gets a child
            // WolfCape_cloth with material CapeWolf_mat and texture CapeWolf_d. The skinned
            // renderer needs a mesh set here because Cloth gives one only to mesh renderers, and
            // equipping copies this sharedMesh.
            Cloth<SkinnedMeshRenderer>(prefab, cape.Value, cape.Key + "_mat", "Custom/Creature", cape.Key + "_d", 128).sharedMesh = new Mesh();
            scene.m_prefabs.Add(prefab);
        }
        // The ship sits 10 units straight ahead of the camera at (0, 2, 0), so "aim ship" gives a
        // forward of (0, 0, 10).
        Ship = Networked("Karve(Clone)", new Vector3(0, 2, 10), new Vector3(4, 4, 4), 1);
        Cloth<MeshRenderer>(Ship, "sail", "sail", "Custom/Cloth", "sail_d", 256);
        // Ship is added after its sail child, so code run on Ship's Awake already finds the cloth.
        Ship.AddComponent<Ship>();
        _banner = Networked("piece_banner01(Clone)", new Vector3(8, 2, 4), new Vector3(1, 2, 1), 2);
        // Custom/Vegetation is the shader that BannerHeraldryTarget.Resolve requires of a banner
        // cloth slot.
        Cloth<MeshRenderer>(_banner, "cloth", "banner", "Custom/Vegetation", "banner_d", 128);
        // Piece is added last, so when the Piece.Awake postfix runs, the object already carries
        // its name and cloth.
        _banner.AddComponent<Piece>();
    }

    /// <summary>
    /// The object gets a BoxCollider of the given size and a ZNetView whose ZDO id pairs WorldUid
    /// with id. For example, id 2 gives 7301:2.
    /// </summary>
    private static GameObject Networked(string name, Vector3 position, Vector3 size, uint id)
    {
        var go = new GameObject(name); go.transform.position = position; go.AddComponent<BoxCollider>().size = size;
        go.AddComponent<ZNetView>().m_zdo = new ZDO { m_uid = new ZDOID(WorldUid, id) }; return go;
    }

    /// <summary>A child with a renderer whose material shows a blank placeholder texture.</summary>
    private static T Cloth<T>(GameObject parent, string name, string material, string shader, string texture, int size) where T : Renderer
    {
        var go = new GameObject(name); go.transform.parent = parent.transform; var renderer = go.AddComponent<T>();
        // Banner Resolve skips mesh renderers without a MeshFilter mesh, so mesh renderers get an
        // empty one here. Skinned renderers get their mesh from the caller.
        if (renderer is MeshRenderer) go.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        // Every pixel is opaque gray (200, 200, 200), and there are size * size of them, for
        // example 65536 for the 256 sail.
        var blank = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = texture }; blank.SetPixels32(Enumerable.Repeat(new Color32(200, 200, 200, 255), size * size).ToArray()); blank.Apply();
        renderer.sharedMaterial = new Material(Shader.Find(shader)) { name = material, mainTexture = blank }; return renderer;
    }

    private static bool Execute(string line)
    {
        // The line is split at the first space only. "frame 5" gives command frame and argument 5,
        // and "click Save all" keeps "Save all" as one label.
        var parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries); var arg = parts.Length > 1 ? parts[1].Trim() : "";
        switch (parts.Length == 0 ? "" : parts[0])
        {
            case "": break;
            case "quit": return false;
            // Key names match ignoring case, so "key f1" presses KeyCode.F1. An unknown name makes
            // Enum.Parse throw, and nothing here catches it.
            case "key": Input.Press(Enum.Parse<KeyCode>(arg, true)); break;
            case "click": GUI.Click(arg); break;
            // With no argument, one frame runs. "frame 0" or a negative count runs none, and a
            // non-numeric count makes int.Parse throw.
            case "frame": for (var i = arg == "" ? 1 : int.Parse(arg); i > 0; i--) EngineLoop.RunFrame(); break;
            case "screen": foreach (var text in GUI.Screen.DefaultIfEmpty("(nothing drawn)")) System.Console.WriteLine(text); break;
            // From the camera at (0, 2, 0), "ship" gives (0, 0, 10) and "banner" gives (8, 0, 4).
            // Any other argument points straight up at neither.
            case "aim": _camera.transform.forward = arg == "ship" ? Ship.transform.position - _camera.transform.position : arg == "banner" ? _banner.transform.position - _camera.transform.position : new Vector3(0, 1, 0); break;
            // "none" unequips. Any other name must match a prefab, or First throws.
            case "equip": _player.EquipItem(arg == "none" ? null : ZNetScene.instance.m_prefabs.First(x => x.name == arg).GetComponent<ItemDrop>().m_itemData); break;
            // "chat on" gives chat focus, and any other argument clears it.
            case "chat": Chat.instance.m_focused = arg == "on"; break;
            case "dump": Dump(arg); break;
            default: System.Console.WriteLine("unknown command: " + line); break;
        }
        return true;
    }

    /// <summary>Writes slot 0's albedo of the ship, banner or cape, or the panel's last preview, as PNG.</summary>
    private static void Dump(string arg)
    {
        // The first word picks the object and the second is the output path. "dump banner b.png"
        // writes the banner's texture, and an unknown first word such as "preview p.png" takes
        // GUI.LastTexture. "dump ship" alone writes nothing.
        var words = arg.Split(' ', 2); var owner = words[0] == "ship" ? Ship : words[0] == "banner" ? _banner : words[0] == "cape" ? _player.gameObject : null;
        // Only the first renderer found in a depth-first walk of active objects is used. For cape
        // this is the equipped cape visual, since the player object itself has no renderer.
        var texture = (owner == null ? GUI.LastTexture : owner.GetComponentsInChildren<Renderer>().FirstOrDefault()?.sharedMaterial.mainTexture) as Texture2D;
        if (texture == null || words.Length < 2) { System.Console.WriteLine("nothing to dump"); return; }
        var pixels = texture.GetPixels32(); var bytes = new byte[pixels.Length * 4];
        // Rows are flipped because GetPixels32 starts at the bottom row while the PNG starts at
        // the top. With width 128, output pixel 0 reads source index 127 * 128 + 0 = 16256, the
        // first pixel of the top row.
        for (var i = 0; i < pixels.Length; i++) { var p = pixels[(texture.height - 1 - i / texture.width) * texture.width + i % texture.width]; bytes[i * 4] = p.r; bytes[i * 4 + 1] = p.g; bytes[i * 4 + 2] = p.b; bytes[i * 4 + 3] = p.a; }
        // Each pixel takes four bytes in R, G, B, A order to match RedGreenBlueAlpha, and
        // File.Create overwrites an existing file.
        using (var file = File.Create(words[1])) new ImageWriter().WritePng(bytes, texture.width, texture.height, ColorComponents.RedGreenBlueAlpha, file);
        System.Console.WriteLine("wrote " + words[1] + " (" + texture.name + ")");
    }
}
