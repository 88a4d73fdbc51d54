/*
 * Runs the immediate-mode editing panel, with one tab each for sails, banners and capes. Each tab
 * keeps a draft HeraldrySelection cloned from saved data. Every frame DrawWindow resolves the live
 * target for the tab, reloads the draft when that target changes and narrows the style list to
 * what the target supports. The player then cycles style, emblem and color and steps the scale.
 * Preview, Apply and Restore Original are delegated to the target's IHeraldryTarget methods.
 * Reload Emblems refreshes the emblem library, the renderer cache, the cape runtime and all world
 * targets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalveVex.Assets;
using RalveVex.Core;
using RalveVex.Rendering;
using UnityEngine;

namespace RalveVex.UI
{
    public sealed class HeraldryWindow
    {
        private readonly HeraldryRegistry _registry; private readonly HeraldrySaveManager _saves; private readonly HeraldryRenderer _renderer; private readonly HeraldryEmblemLibrary _emblems;
        private bool _visible; private Rect _window = new Rect(180, 100, 720, 500); private int _tab; private Vector2 _scroll;
        /// <summary>
        /// Drafts are keyed by tab name and are the only objects the controls mutate; saved
        /// selections are reached only through clones.
        /// </summary>
        private readonly Dictionary<string, HeraldrySelection> _drafts = new Dictionary<string, HeraldrySelection>();
        private readonly string[] _types = { "Sail", "Banner", "Cape" };
        /// <summary>
        /// _draftTarget holds, per tab, the key of the target that tab's draft was loaded for, in
        /// the form built in DrawWindow.
        /// </summary>
        private readonly Dictionary<string, string> _draftTarget = new Dictionary<string, string>(); private string _message;

        public HeraldryWindow(HeraldryRegistry registry, HeraldrySaveManager saves, HeraldryRenderer renderer, HeraldryEmblemLibrary emblems) { _registry = registry; _saves = saves; _renderer = renderer; _emblems = emblems; }
        public void Toggle() { _visible = !_visible; if (_visible) BeginEdit(); }
        /// <summary>
        /// Opening the panel discards old drafts and clears _draftTarget, so the next draw of each tab
        /// reloads its draft from the current target.
        /// </summary>
        private void BeginEdit() { _drafts.Clear(); foreach (var type in _types) _drafts[type] = _saves.Get(type).Clone(); _draftTarget.Clear(); _message = null; }
        public void Draw() { if (_visible) _window = GUILayout.Window(811024, _window, DrawWindow, "RalveVex"); }

        private void DrawWindow(int id)
        {
            GUILayout.BeginHorizontal();
            for (var i = 0; i < _types.Length; i++) if (GUILayout.Toggle(_tab == i, _types[i], GUI.skin.button, GUILayout.Width(110))) { if (_tab != i) _message = null; _tab = i; }
            GUILayout.EndHorizontal();
            var type = _types[_tab];
            GUILayout.Label("EMBLEM LIBRARY: " + _emblems.Count + " | ClanWarfare + local Emblems");
            if (type == "Banner" && GUILayout.Button("Target Banner (crosshair, 15 m)")) BannerHeraldryTarget.SelectCrosshair();
            var target = ResolveTarget(type);
            // reason starts as a hint for when there is no target. CanApply overwrites it when a
            // target exists.
            var reason = type == "Sail" ? "Select a supported ship with F9." : type == "Banner" ? "Aim at a vanilla banner and click Target Banner." : "Equip a supported cape."; var canApply = target != null && target.CanApply(out reason);
            // The key combines tab, Unity instance id and display name. Switching from one
            // selected ship to another changes the id part, so the draft is reloaded from that
            // ship's saved selection and unapplied edits are dropped.
            var key = type + "|" + (target == null ? "none" : ((UnityEngine.Object)target).GetInstanceID() + "|" + target.DisplayName);
            if (!_draftTarget.TryGetValue(type, out var loaded) || loaded != key) { _draftTarget[type] = key; _drafts[type] = (target?.SavedSelection ?? _saves.Get(type)).Clone(); _message = null; }
            var styles = _registry.Styles(type).ToArray();
            if (type == "Sail")
            {
                // With a selected ship that has a profile, only styles sharing that profile are
                // offered; otherwise the full Sail list stays.
                var ship = HeraldryRuntime.SelectionStore?.Target; var shipProfile = ship == null ? null : HeraldryRuntime.ProfileForShip(HeraldryRuntime.NormalizePrefabIdentity(ship.name));
                if (shipProfile != null) styles = styles.Where(x => x.profileId == shipProfile.profileId).ToArray();
            }
            if (type == "Cape" && canApply) styles = styles.Where(x => x.prefabName == target.DisplayName).ToArray();
            if (type == "Banner" && canApply) styles = styles.Where(x => x.prefabName == ((WorldHeraldryTarget)target).Prefab).ToArray();
            var draft = _drafts[type];
            // If the draft's style is not in the filtered list, it falls back to the first entry
            // and takes that style's profile as its placement.
            if (styles.Length > 0 && !styles.Any(x => x.styleId == draft.styleId)) { draft.styleId = styles[0].styleId; draft.placementId = styles[0].profileId; }
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical();
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Width(420), GUILayout.Height(305));
            Field("Style", styles.Cast<object>().ToArray(), draft, 0);
            Field("Emblem", _registry.Emblems.Cast<object>().ToArray(), draft, 1);
            // Field index 3 maps to secondaryColorId in CurrentId, where 0 is style, 1 emblem, 2
            // primary, 3 secondary and 4 trim.
            Field("Emblem Color", _registry.Colors.Cast<object>().ToArray(), draft, 3);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Emblem Scale", GUILayout.Width(130));
            // Each press moves the scale by 0.1 within 0.4 to 2.0; a minus press at 0.4 leaves it
            // at 0.4.
            if (GUILayout.Button("-", GUILayout.Width(36))) draft.emblemScale = Mathf.Clamp(draft.emblemScale - .1f, .4f, 2f);
            GUILayout.Label(draft.emblemScale.ToString("0.0"), GUILayout.Width(45));
            if (GUILayout.Button("+", GUILayout.Width(36))) draft.emblemScale = Mathf.Clamp(draft.emblemScale + .1f, .4f, 2f);
            GUILayout.EndHorizontal();
            GUILayout.Label("PNG colors and original fabric are preserved. Emblem Color affects built-in symbols.");
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
            GUILayout.BeginVertical(GUILayout.Width(250));
            GUILayout.Label("Preview", GUI.skin.box, GUILayout.Height(28));
            // A preview is only requested when the target accepts the draft. Otherwise the label
            // reports a missing emblem or asks for a live target.
            var preview = canApply ? target.Preview(draft) : null;
            if (preview != null) GUILayout.Label(preview, GUILayout.Width(220), GUILayout.Height(220));
            else GUILayout.Label(_registry.Emblem(draft.emblemId) == null ? "Missing: " + draft.emblemId : "Select a live target to preview original fabric + emblem.");
            if (GUILayout.Button("Reload Emblems")) { _emblems.Reload(); _renderer.Invalidate(); if (CapeHeraldryRuntime.Instance != null) CapeHeraldryRuntime.Instance.EmblemsReloaded(); WorldHeraldryTarget.RefreshAll(); }
            GUILayout.Label("Local appearance; multiplayer synchronization is pending.");
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            GUILayout.Label((type == "Cape" ? "CURRENT CAPE: " : "TARGET: ") + (target == null ? "none" : target.DisplayName));
            GUILayout.Label("SELECTED EMBLEM: " + (_registry.Emblem(draft.emblemId) == null ? "Missing: " : "") + draft.emblemId);
            if (!canApply) GUILayout.Label(reason);
            if (!string.IsNullOrEmpty(_message)) GUILayout.Label(_message);
            GUILayout.BeginHorizontal();
            // Reset builds a fresh draft from the first offered style's defaults, or from the type
            // default when no style is offered.
            if (GUILayout.Button("Reset", GUILayout.Height(32))) _drafts[type] = styles.Length > 0 ? _registry.DefaultForStyle(styles[0]) : _registry.Default(type);
            // Apply needs both a usable target and a selection the registry validates. GUI.enabled
            // is set again afterwards so later buttons don't inherit this state.
            GUI.enabled = canApply && _registry.Validate(type, draft);
            if (GUILayout.Button("Apply", GUILayout.Height(32)))
            {
                // A successful sail apply also stores a clone of the draft in the selection store,
                // keeping it separate from the still-editable draft.
                if (target.Apply(draft, out var result)) { _message = type + " heraldry applied."; if (type == "Sail") HeraldryRuntime.SelectionStore.Sail = draft.Clone(); } else _message = result;
            }
            GUI.enabled = canApply;
            if (GUILayout.Button("Restore Original", GUILayout.Height(32))) { _message = target.RestoreOriginal(out var result) ? "Original appearance restored; saved assignment removed." : result; }
            GUI.enabled = true;
            // Cancel reloads drafts from saved data before hiding, so no unapplied edit survives
            // to the next opening.
            if (GUILayout.Button("Cancel", GUILayout.Height(32))) { BeginEdit(); _visible = false; }
            GUILayout.EndHorizontal();
            GUI.DragWindow(new Rect(0, 0, 10000, 22));
        }
        /// <summary>
        /// A ship target component is added on first use, so later frames find the same component.
        /// </summary>
        private static IHeraldryTarget ResolveTarget(string type) { if (type == "Cape") return CapeHeraldryRuntime.Instance; if (type == "Banner") return BannerHeraldryTarget.Selected; var ship = HeraldryRuntime.SelectionStore == null ? null : HeraldryRuntime.SelectionStore.Target; if (ship == null) return null; var t = ship.GetComponent<ShipHeraldryTarget>(); return t != null ? t : ship.gameObject.AddComponent<ShipHeraldryTarget>(); }
        private void Field(string label, object[] items, HeraldrySelection selection, int field)
        {
            if (items.Length == 0) { GUILayout.Label(label + " — None"); return; }
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(130));
            if (GUILayout.Button("<", GUILayout.Width(34))) Move(selection, field, items, -1);
            GUILayout.Label(CurrentName(selection, field, items), GUILayout.Width(190));
            if (GUILayout.Button(">", GUILayout.Width(34))) Move(selection, field, items, 1);
            GUILayout.EndHorizontal();
        }
        private static string CurrentId(HeraldrySelection s, int f) { return f == 0 ? s.styleId : f == 1 ? s.emblemId : f == 2 ? s.primaryColorId : f == 3 ? s.secondaryColorId : s.trimColorId; }
        /// <summary>
        /// Names are looked up by id among the given items. An unknown emblem shows as Missing plus
        /// its id; other unknown ids show the bare id.
        /// </summary>
        private static string CurrentName(HeraldrySelection s, int f, object[] items) { var id = CurrentId(s, f); foreach (var item in items) { if (item is HeraldryStyleDef def && def.styleId == id) return def.displayName; if (item is HeraldryEmblemDef emblem && emblem.emblemId == id) return emblem.displayName + " — " + emblem.category + " (" + (string.IsNullOrEmpty(emblem.source) ? "Built-in" : emblem.source) + ")"; if (item is HeraldryColorDef color && color.colorId == id) return color.displayName; } return f == 1 ? "Missing: " + id : id; }
        /// <summary>
        /// Steps cyclically through the items. With three items at index 0, a minus step gives (0 -
        /// 1 + 3) % 3 = 2, the last item. An id not in the list counts as index 0. Choosing a style
        /// also copies its profileId into placementId.
        /// </summary>
        private static void Move(HeraldrySelection s, int field, object[] items, int delta) { if (items.Length == 0) return; var i = Array.FindIndex(items, x => IdOf(x) == CurrentId(s, field)); if (i < 0) i = 0; i = (i + delta + items.Length) % items.Length; var id = IdOf(items[i]); if (field == 0) { s.styleId = id; s.placementId = ((HeraldryStyleDef)items[i]).profileId; } else if (field == 1) s.emblemId = id; else if (field == 2) s.primaryColorId = id; else if (field == 3) s.secondaryColorId = id; else s.trimColorId = id; }
        /// <summary>
        /// Anything that is neither a style nor an emblem is cast to a color definition.
        /// </summary>
        private static string IdOf(object value) { return value is HeraldryStyleDef s ? s.styleId : value is HeraldryEmblemDef e ? e.emblemId : ((HeraldryColorDef)value).colorId; }
    }
}
