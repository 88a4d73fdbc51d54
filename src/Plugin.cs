/*
 * Boots the heraldry add-on. Awake binds the two hotkey settings, loads the asset registry and
 * emblem library, and builds the save manager and renderer. It publishes them through
 * HeraldryRuntime's static fields, then adds the cape and ship-hotkey components, applies Harmony
 * patches and creates the panel. Each frame, Update toggles the panel and advances the renderer's
 * preview, and OnGUI draws the panel. OnDestroy unwinds in reverse: world targets are restored,
 * patches removed, statics cleared and the renderer and emblem library disposed.
 */
using BepInEx;
using BepInEx.Configuration;
using RalveVex.Assets;
using RalveVex.Core;
using RalveVex.Rendering;
using RalveVex.UI;
using HarmonyLib;
using UnityEngine;

namespace RalveVex
{
    [BepInPlugin(PluginGuid, "RalveVex", "420.101.3")]
    [BepInDependency("com.evtavel.clanwarfare", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "net.evtavel.ralvevex";
        private HeraldryWindow _window;
        private HeraldryRenderer _renderer;
        private HeraldryEmblemLibrary _emblems;
        private ConfigEntry<KeyboardShortcut> _toggleKey;
        private ConfigEntry<KeyboardShortcut> _targetKey;
        private ShipHeraldryHotkeys _hotkeys;
        private CapeHeraldryRuntime _cape;
        private Harmony _harmony;

        private void Awake()
        {
            _toggleKey = Config.Bind("UI", "ToggleKey", new KeyboardShortcut(KeyCode.F8), "Key used to open RalveVex. F7 is reserved and cannot be used.");
            _targetKey = Config.Bind("UI", "TargetKey", new KeyboardShortcut(KeyCode.F9), "Key used to target a supported Heraldry ship. F7 is reserved and cannot be used.");
            // A stored F7 binding is rewritten to the default, because F7 is refused both here and
            // in Update. The target key gets the same rewrite without a log line.
            if (_toggleKey.Value.MainKey == KeyCode.F7) { _toggleKey.Value = new KeyboardShortcut(KeyCode.F8); Logger.LogInfo("Migrated the old Heraldry F7 panel shortcut to F8."); }
            if (_targetKey.Value.MainKey == KeyCode.F7) { _targetKey.Value = new KeyboardShortcut(KeyCode.F9); }
            var loader = new HeraldryAssetLoader(BepInEx.Paths.PluginPath, Logger);
            var registry = loader.LoadRegistry();
            _emblems = new HeraldryEmblemLibrary(BepInEx.Paths.ConfigPath, registry, Logger);
            var saves = new HeraldrySaveManager(BepInEx.Paths.ConfigPath, registry, Logger);
            _renderer = new HeraldryRenderer(registry, loader, _emblems);
            // The selection store starts from a clone of the saved Sail selection, so edits made
            // through it never touch the save manager's own object.
            HeraldryRuntime.Log = Logger; HeraldryRuntime.Compositor = _renderer; HeraldryRuntime.Saves = saves; HeraldryRuntime.SelectionStore = new HeraldrySelectionStore { Sail = saves.Get("Sail").Clone() };
            _cape = gameObject.AddComponent<CapeHeraldryRuntime>(); _cape.Configure(saves, _renderer);
            _harmony = new Harmony(PluginGuid); _harmony.PatchAll(typeof(Plugin).Assembly);
            _window = new HeraldryWindow(registry, saves, _renderer, _emblems);
            _hotkeys = gameObject.AddComponent<ShipHeraldryHotkeys>(); _hotkeys.Configure(_targetKey);
            Logger.LogInfo("RalveVex 420.101.3 loaded. Shared cape/sail/banner pipeline; local appearance only. Panel default F8; ship target default F9; ClanWarfare emblems preferred.");
        }
        private void Update()
        {
            // The F7 check repeats the Awake rule for bindings changed at runtime.
            // HeraldryInput.AllowsShortcut gates the key before IsDown is read.
            if (_toggleKey.Value.MainKey != KeyCode.F7 && HeraldryInput.AllowsShortcut() && _toggleKey.Value.IsDown()) _window.Toggle();
            _renderer.UpdatePreview();
        }
        private void OnDestroy()
        {
            // Banners and ships are restored while patches are still applied. The statics are then
            // cleared before the renderer and emblem library are disposed.
            ShipHeraldryTarget.RestoreAll(); BannerHeraldryTarget.RestoreAll();
            _harmony?.UnpatchSelf();
            if (_cape != null) _cape.Shutdown();
            HeraldryRuntime.SelectionStore = null; HeraldryRuntime.Compositor = null; HeraldryRuntime.Saves = null;
            _renderer?.Dispose(); _emblems?.Dispose();
        }
        private void OnGUI() { _window.Draw(); }
    }
}
