using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GraveyardOrbit;
using GraveyardOrbit.UI;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UIElements;

namespace GraveBuilder
{
    // Adds a "MAP BUILDER SHORTCUTS" panel to Settings > Controls.
    //
    // The page's rows are moved into a vertical ScrollView together with the new section, and the section
    // is shown or hidden when either of the page's first two tab buttons is clicked.
    [HarmonyPatch(typeof(SettingsModal), "BuildControls")]
    internal static class SettingsShortcutsPatch
    {
        // SettingsModal.Row — private nested type: found once, its `root` field and both its action
        // buttons are used from there on.
        private static readonly Type RowType = AccessTools.Inner(typeof(SettingsModal), "Row");
        private static readonly FieldInfo RowRootField = RowType == null ? null : AccessTools.Field(RowType, "root");
        private static readonly FieldInfo ScaleField = AccessTools.Field(typeof(SettingsModal), "_k");
        private static readonly FieldInfo ControlsPadField = AccessTools.Field(typeof(SettingsModal), "_controlsPad");
        private static readonly MethodInfo SectionMethod = AccessTools.Method(typeof(SettingsModal), "Section",
            new[] { typeof(VisualElement), typeof(string) });
        private static readonly MethodInfo MakeRowMethod = AccessTools.Method(typeof(SettingsModal), "MakeRow",
            new[] { typeof(VisualElement), typeof(string), typeof(float), typeof(bool), typeof(bool) });
        private static readonly MethodInfo ActionButtonMethod = RowType == null ? null
            : AccessTools.Method(typeof(SettingsModal), "ActionButton", new[] { RowType, typeof(string), typeof(bool), typeof(Action) });
        private static readonly MethodInfo BareMethod = AccessTools.Method(typeof(SettingsModal), "Bare",
            new[] { typeof(float), typeof(float) });

        // The game's palette — SettingsModal's own colours are private, so the game values are copied here.
        private static readonly Color Orange = new Color32(255, 157, 46, 255);
        private static readonly Color OrangeLt = new Color32(255, 196, 112, 255);
        private static readonly Color PanelCol = new Color32(10, 10, 16, 255);
        private static readonly Color Control = new Color32(18, 18, 26, 255);
        private static readonly Color White = new Color32(244, 246, 245, 255);

        private const float CellW = 200f, CellH = 42f, CellGap = 20f;

        private static bool _warned;

        private static void Postfix(VisualElement page, VisualElement modal)
        {
            try
            {
                if (page == null) return;
                if (RowRootField == null || SectionMethod == null || MakeRowMethod == null
                    || ActionButtonMethod == null || BareMethod == null)
                {
                    // _warned is static, so the error is logged once however often BuildControls
                    // runs.
                    if (!_warned)
                    {
                        _warned = true;
                        Plugin.Log.LogError("Shortcuts: SettingsModal's Row.root, Section, MakeRow, ActionButton or Bare not found; no MAP BUILDER SHORTCUTS section in Settings > Controls.");
                    }
                    return;
                }

                // Falls back to 1 when _k is missing, not a float, or not above zero. With k =
                // 1.5, P(24) = 36.
                float k = (ScaleField?.GetValue(null) is float kk && kk > 0f) ? kk : 1f;
                var section = new ShortcutsSection(k, modal);

                // Read before the rows are moved. Afterwards page[0] would be the ScrollView, and
                // the query would also reach the rows' buttons.
                var tabs = page.childCount > 0 ? page[0].Query<Button>().ToList() : new List<Button>();

                // Wrap the page's rows in a vertical ScrollView, together with the MAP BUILDER SHORTCUTS section.
                var scroll = new ScrollView(ScrollViewMode.Vertical) { name = "gravebuilder-controls-scroll" };
                MetaUi.AccentScroll(scroll, MetaUi.Fade(White, 0.06f), MetaUi.Fade(Orange, 0.6f), Orange,
                    null, section.P(4f));
                // A zero basis and zero minHeight let the ScrollView shrink below its content's
                // height, so it scrolls instead of growing the page.
                scroll.style.flexGrow = 1f;
                scroll.style.flexShrink = 1f;
                scroll.style.flexBasis = 0f;
                scroll.style.minHeight = 0f;
                // The negative margin widens the ScrollView past the page's right edge by P(24).
                // The equal padding keeps the content width where it was.
                scroll.style.marginRight = -section.P(24f);
                scroll.contentContainer.style.paddingRight = section.P(24f);

                // Snapshot first: adding `page`'s own children to `scroll` while still iterating Children()
                // would re-parent the very list being walked.
                var existing = new List<VisualElement>(page.Children());
                foreach (var child in existing) scroll.Add(child);
                scroll.Add(section.Root);
                page.Add(scroll);

                // The page gets the same flex settings so it, too, can shrink to the space it is
                // given.
                page.style.flexGrow = 1f;
                page.style.flexShrink = 1f;
                page.style.flexBasis = 0f;
                page.style.minHeight = 0f;

                // With fewer than two tab buttons, the section's visibility is set once below and
                // never changes after that.
                if (tabs.Count >= 2)
                {
                    tabs[0].clicked += () => section.SetVisible(true);
                    tabs[1].clicked += () => section.SetVisible(false);
                }
                // A missing or non-bool _controlsPad counts as false, which leaves the section
                // shown.
                bool onControls = ControlsPadField?.GetValue(null) is bool onCtrl && onCtrl;
                section.SetVisible(!onControls);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Shortcuts: building the MAP BUILDER SHORTCUTS section failed: {e}");
            }
        }

        // The MAP BUILDER SHORTCUTS section: built from the same game pieces and game numbers SettingsModal's
        // BuildControls uses, and holding the rebinding state.
        private sealed class ShortcutsSection
        {
            public readonly VisualElement Root;
            private readonly float _k;
            private readonly EventCallback<KeyDownEvent> _onKey;
            private KeyCell _listening;
            private VisualElement _keyHost;
            private readonly List<KeyCell> _cells = new List<KeyCell>();

            public ShortcutsSection(float k, VisualElement modal)
            {
                _k = k;
                // The delegate is created once and kept. Stop must unregister the very instance
                // that was registered, and a fresh method-group conversion would not match it.
                _onKey = OnKey;
                Root = new VisualElement { name = "gravebuilder-shortcuts" };
                Root.style.marginTop = P(CellGap);
                Root.style.flexShrink = 0f; // keeps the section from being crushed inside the ScrollView

                SectionMethod.Invoke(null, new object[] { Root, Loc.T("gravebuilder.shortcuts.header", "MAP BUILDER SHORTCUTS") });
                MakeRowMethod.Invoke(null, new object[] { Root, Loc.T("gravebuilder.shortcuts.note",
                    "Each shortcut is Ctrl + the key shown. Ctrl + Shift + the Undo key also redoes. Esc cancels a rebind."), 52f, false, true });
                foreach (ShortcutAction act in ShortcutBindings.Actions)
                {
                    // Row is SettingsModal's private nested type. Its root field is the element
                    // the key cell is added to.
                    var row = MakeRowMethod.Invoke(null, new object[] { Root, act.DisplayName.ToUpperInvariant(), 62f, true, false });
                    var rowRoot = (VisualElement)RowRootField.GetValue(row);
                    var cell = new KeyCell(this, act.Id);
                    cell.Button.style.marginRight = P(220f);
                    // Each foreach iteration has its own cell variable, so every button starts the
                    // rebind of its own row.
                    cell.Button.clicked += () => Start(cell);
                    rowRoot.Add(cell.Button);
                    _cells.Add(cell);
                }

                var resetRow = MakeRowMethod.Invoke(null, new object[] { Root,
                    Loc.T("gravebuilder.shortcuts.reset_row", "Put every map builder shortcut back to its default key"), 66f, false, true });
                ActionButtonMethod.Invoke(null, new object[] { resetRow, Loc.T("gravebuilder.shortcuts.reset_button", "RESET SHORTCUTS"), false, (Action)ResetAll });

                // While a rebind is listening, the game's menu input is held every frame.
                Root.schedule.Execute(() => { if (_listening != null) In.HoldMenuInput(); }).Every(0);

                // Clicking anywhere off the cell being rebound (elsewhere on the modal's own backdrop,
                // a section header, the reset row) ends the rebind. TrickleDown, registered on the modal
                // itself, so nothing else on the page has to cooperate for this to fire.
                modal?.RegisterCallback<PointerDownEvent>(e =>
                {
                    if (_listening == null) return;
                    // A press on the listening cell keeps listening. A press on another cell stops
                    // here first, then that cell's click starts its own rebind.
                    if (!(e.target is VisualElement target) || !_listening.Button.Contains(target)) Stop();
                }, TrickleDown.TrickleDown);
                // Closing the modal detaches Root. This stops any rebind and removes the key
                // handler from the panel.
                Root.RegisterCallback<DetachFromPanelEvent>(_ => Stop());
            }

            public float P(float px) => px * _k;

            /// MetaUi.Text but the tracking is scaled too.
            public Label Text(string s, MetaUi.Face face, float px, Color c, float trackEm = 0f)
                => MetaUi.Text(s, face, P(px), c, P(px) * trackEm, false);

            // ──────────────────────────────────────────────────────────────────
            // Section visibility + rebinding machine
            public void SetVisible(bool on)
            {
                if (!on) Stop();
                Root.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            }

            private void Start(KeyCell cell)
            {
                if (_listening == cell) return;
                Stop();
                var host = cell.Button.panel?.visualTree;
                // A cell not yet on a panel cannot receive keys. Stop has already run, so nothing
                // is left listening.
                if (host == null) return;
                // The early return above leaves the markers as they were; only a rebind that
                // actually starts clears them.
                foreach (KeyCell c in _cells) c.Cleared = false; // at most one "key cleared" marker, and it always reflects the last unresolved steal
                _listening = cell;
                cell.Listening = true;
                _keyHost = host;
                // Registered on the panel's visual tree with TrickleDown, so the handler sees each
                // key press before the focused element does.
                _keyHost.RegisterCallback(_onKey, TrickleDown.TrickleDown);
                RedrawAll();
            }

            private void Stop()
            {
                // Stop can run any number of times, because both parts check their state first.
                if (_keyHost != null) { _keyHost.UnregisterCallback(_onKey, TrickleDown.TrickleDown); _keyHost = null; }
                if (_listening != null)
                {
                    _listening.Listening = false;
                    _listening.Draw();
                    _listening = null;
                }
            }

            private void OnKey(KeyDownEvent e)
            {
                // A key event arriving after listening ended just removes the handler.
                if (_listening == null) { Stop(); return; }

                KeyCode key = e.keyCode;
                if (key == KeyCode.None) return; // a Shift/Ctrl press on its own carries nothing to bind yet
                e.StopPropagation();             // the key press goes no further than the rebind

                if (key == KeyCode.Escape) { Stop(); return; } // Esc leaves the binding as it was
                if (!ShortcutBindings.IsBindable(key))
                {
                    // Keys that can't be bound are ignored; the current binding stays where it was.
                    return;
                }

                string action = _listening.Id;
                // Looked up before Set, so this is the action that held the key before the rebind.
                string stolen = ShortcutBindings.BoundTo(key);
                ShortcutBindings.Set(action, key);
                // Stopped before the redraw, so the rebound cell draws as idle with its new key.
                Stop();

                // Binding an action to the key it already had marks nothing as cleared.
                if (stolen != null && stolen != action)
                    foreach (KeyCell cell in _cells)
                        if (cell.Id == stolen) cell.Cleared = true;
                RedrawAll();
            }

            private void ResetAll()
            {
                Stop();
                ShortcutBindings.ResetAll();
                foreach (KeyCell cell in _cells) cell.Cleared = false;
                RedrawAll();
            }

            private void RedrawAll()
            {
                foreach (KeyCell cell in _cells) cell.Draw();
            }
        }

        /// One row's editable key cell: the game's bracket slab, coloured by state (hover / listening-for-a-key /
        /// this binding was cleared to free a key for its neighbour), showing `CTRL + <key>` or a placeholder dash.
        private sealed class KeyCell
        {
            public readonly string Id;
            public readonly Button Button;
            public bool Listening;
            public bool Cleared;

            private readonly ShortcutsSection _section;
            private readonly SlabFrame _frame;
            private readonly VisualElement _combo, _keyCap, _dash;
            private readonly Label _word;
            private bool _hot;

            public KeyCell(ShortcutsSection section, string id)
            {
                _section = section;
                Id = id;
                Button = (Button)BareMethod.Invoke(null, new object[] { CellW, CellH });

                _frame = new SlabFrame { Notch = section.P(10f), TintColor = MetaUi.Fade(Orange, 0f) }.Behind(Button);

                _combo = new VisualElement { pickingMode = PickingMode.Ignore };
                _combo.style.flexDirection = FlexDirection.Row;
                _combo.style.alignItems = Align.Center;

                var ctrl = new VisualElement { pickingMode = PickingMode.Ignore };
                BindingGlyph.Apply(ctrl, null, Loc.T("gravebuilder.shortcuts.ctrl_cap", "CTRL"), section.P(28f), 2f, 1f);
                _combo.Add(ctrl);
                Label plus = section.Text("+", MetaUi.Face.Rubik, 15f, MetaUi.Fade(Color.white, 0.6f));
                plus.style.marginLeft = section.P(7f);
                plus.style.marginRight = section.P(7f);
                _combo.Add(plus);

                _keyCap = new VisualElement { pickingMode = PickingMode.Ignore };
                _combo.Add(_keyCap);

                Button.Add(_combo);

                // The "no shortcut" placeholder: a plain dash.
                _dash = new VisualElement { pickingMode = PickingMode.Ignore };
                _dash.style.width = section.P(18f);
                // Clamped to 1 px so the dash stays visible at small scales. With k = 0.4, P(2) =
                // 0.8, which becomes 1.
                _dash.style.height = Mathf.Max(1f, section.P(2f));
                _dash.style.backgroundColor = MetaUi.Fade(Color.white, 0.35f);
                Button.Add(_dash);

                _word = MetaUi.Center(section.Text(Loc.T("gravebuilder.shortcuts.press_a_key", "PRESS A KEY"), MetaUi.Face.Rubik, 13f, Color.white, 0.2f));
                Button.Add(_word);

                Button.RegisterCallback<PointerEnterEvent>(_ => { _hot = true; Draw(); });
                Button.RegisterCallback<PointerLeaveEvent>(_ => { _hot = false; Draw(); });

                Draw();
            }

            public void Draw()
            {
                // Listening outranks hover, and hover outranks the cleared marker.
                if (Listening)
                    Paint(3f, Color.white, Color.Lerp(Control, Orange, 0.35f));
                else if (_hot)
                    Paint(3f, Orange, Color.Lerp(Control, Orange, 0.2f));
                else if (Cleared)
                    Paint(2f, OrangeLt, Color.Lerp(Control, OrangeLt, 0.14f));
                else
                    Paint(2f, Color.Lerp(PanelCol, Color.white, 0.16f), Control);

                KeyCode key = ShortcutBindings.Get(Id);
                var bound = key != KeyCode.None;
                _word.style.display = Listening ? DisplayStyle.Flex : DisplayStyle.None;
                _combo.style.display = !Listening && bound ? DisplayStyle.Flex : DisplayStyle.None;
                _dash.style.display = !Listening && !bound ? DisplayStyle.Flex : DisplayStyle.None;

                // The key-cap glyph is rebuilt only when the combo is shown.
                if (!Listening && bound)
                    BindingGlyph.Apply(_keyCap, null, ShortcutBindings.KeyText(key), _section.P(28f), 2f, 1f);
            }

            private void Paint(float stroke, Color edge, Color fill)
            {
                _frame.Stroke = _section.P(stroke);
                _frame.StrokeColor = edge;
                _frame.FillColor = fill;
            }
        }
    }
}
