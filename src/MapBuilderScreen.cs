/*
 * Opens and closes a single map-builder screen as a runtime-created GameObject carrying a
 * UIDocument, and routes every open or close through the game's wipe transition, falling back to
 * an immediate swap if the transition throws. Editor state such as the map, brush, mode toggles
 * and last status lives in static fields, so it survives closing and reopening. UI element
 * references live on the instance and are reset on every Build. OpenNow copies the shared
 * PanelSettings, attaches the document, registers the instance and then calls Build. Build clears
 * the root, lays out the frame, the painting view, the floating panels and the status line, and
 * wires the stats tick and Ctrl shortcuts once per instance. The palette helpers derive the
 * special tile list from SandboxMap's runtime alt tables, leaving out the sentinel keys, and
 * back-fill the game's key-to-alt table.
 */
using System.Collections.Generic;
using System.Linq;
using GraveyardOrbit;
using GraveyardOrbit.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace GraveBuilder
{
    // The in-game map builder: a hex map editor drawn in the game's terminal chrome, opened over
    // whatever scene is up.
    internal sealed partial class MapBuilderScreen : MonoBehaviour, IHexCanvasHost
    {
        /// <summary>
        /// True exactly while _instance is set: OpenNow sets it before building, and CloseNow and
        /// OnDestroy clear it.
        /// </summary>
        public static bool IsOpen
        {
            get { return _instance != null; }
        }

        /// <summary>
        /// The open-or-close choice is made inside the deferred callback, so it reflects the state
        /// at the moment the wipe actually swaps, not the state when Toggle was called.
        /// </summary>
        public static void Toggle()
        {
            WipeSwap(() => { if (IsOpen) { CloseNow(); } else { OpenNow(); } });
        }

        /// <summary>
        /// Open and Close check IsOpen up front only to avoid starting a wipe that would do
        /// nothing; OpenNow repeats its check because the state can change before the callback
        /// runs.
        /// </summary>
        public static void Open()
        {
            if (!IsOpen) { WipeSwap(OpenNow); }
        }

        public static void Close()
        {
            if (IsOpen) { WipeSwap(CloseNow); }
        }

        // Open/close goes through the game's own wipe transition in both directions. If the
        // transition is unavailable the swap runs instantly.
        private static bool _swapPending;
        /// <summary>
        /// Uses realtimeSinceStartup, which Time.timeScale does not affect. If the callback never
        /// clears the flag, calls stop being blocked after 3 seconds: with the flag set at 10.0s, a
        /// call at 12.5s is dropped and a call at 13.1s goes through.
        /// </summary>
        private static float _swapPendingSince;

        private static void WipeSwap(System.Action swap)
        {
            // Wall-clock cooldown against re-entrancy: a double-fired callback inside the wipe beat
            // must not queue a second swap.
            if (_swapPending && Time.realtimeSinceStartup - _swapPendingSince < 3f)
            {
                return;
            }
            // The flag and timestamp are set before handing off, so a second call made while
            // FlowManager is still running its transition is rejected.
            _swapPending = true;
            _swapPendingSince = Time.realtimeSinceStartup;
            // The callback clears the pending flag before running swap, so a swap that itself
            // starts another WipeSwap is not blocked by this one.
            try { FlowManager.I.WipeSwap(() => { _swapPending = false; swap(); }); }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("MapBuilder: wipe transition unavailable (" + e.Message + "); swapping instantly.");
                // If FlowManager threw after it had already run the callback, the flag is already
                // false and swap is not run a second time; only a callback that never ran triggers
                // the instant swap.
                if (_swapPending) { swap(); }
            }
        }


        private static void OpenNow()
        {
            if (IsOpen)
            {
                return;
            }
            // If the asset cannot be loaded, nothing is created and IsOpen stays false.
            var settings = AssetCatalog.Load<PanelSettings>(PanelSettingsPath);
            if (settings == null)
            {
                Plugin.Log.LogError("MapBuilder: PanelSettings '" + PanelSettingsPath + "' not found, cannot open the map builder.");
                return;
            }
            if (_map == null)
            {
                // The map is static and created only on the first open, so edits persist across
                // close and reopen.
                _map = SandboxMap.NewFilled(DefaultRadius);
            }
            var host = new GameObject("MapBuilderScreen");
            var comp = host.AddComponent<MapBuilderScreen>();
            // Our own PanelSettings instance so we can dial its sortingOrder without touching the
            // shared asset.
            comp._panelCopy = Object.Instantiate(settings);
            comp._panelCopy.name = "MapBuilderPanel";
            // Sorting order is set on the copy; UI Toolkit draws higher-order panels above lower
            // ones.
            comp._panelCopy.sortingOrder = PanelSortingOrder;
            comp._doc = host.AddComponent<UIDocument>();
            comp._doc.panelSettings = comp._panelCopy;
            // _instance is assigned before the root check so that the CloseNow on the failure path
            // finds and destroys the half-built host.
            _instance = comp;
            if (comp._doc.rootVisualElement == null)
            {
                Plugin.Log.LogError("MapBuilder: UIDocument has no root visual element, closing.");
                CloseNow();
                return;
            }
            comp.Build(comp._doc.rootVisualElement);
            Plugin.Log.LogInfo("MapBuilder: opened.");
        }

        /// <summary>
        /// Commits the in-progress action before destroying. Object.Destroy is deferred until the
        /// end of the frame, so _instance is cleared here first; when OnDestroy later runs, its
        /// _instance == this test then fails and leaves any newer screen registered.
        /// </summary>
        private static void CloseNow()
        {
            if (_instance != null)
            {
                _instance.CommitAction();
                Object.Destroy(_instance.gameObject);
                Plugin.Log.LogInfo("MapBuilder: closed.");
            }
            _instance = null;
        }

        /// <summary>
        /// Runs whenever the host is destroyed, including by means other than CloseNow, so the
        /// commit, the PanelSettings cleanup and the static reset are repeated here.
        /// </summary>
        private void OnDestroy()
        {
            CommitAction();
            // The per-screen PanelSettings copy is destroyed here, so we don't leak a panel per
            // open/close cycle.
            if (_panelCopy != null)
            {
                Object.Destroy(_panelCopy);
                _panelCopy = null;
            }
            // Only clears the static if it still points at this screen, so a screen opened after
            // this one was queued for destruction is not unregistered.
            if (_instance == this)
            {
                _instance = null;
            }
        }

        // ------------------------------------------------------------- state

        private static MapBuilderScreen _instance;
        private static SandboxMap _map;
        /// <summary>
        /// Tool and mode settings are static like the map, so the next open restores them as they
        /// were left.
        /// </summary>
        private static int _brush;
        private static bool _fillMode;
        private static bool _mirror;
        private static bool _axisMirror;
        private static bool _lineMode;
        private static bool _circleMode;
        private static bool _selectMode;
        private static bool _pasteMode;
        private static bool _autoFillLoops;
        private static int _clipboardVersion;
        private static bool _imageLuminance;
        private static bool _imageInvert;
        /// <summary>
        /// Replayed by Build so a reopened screen shows the last message and its error styling.
        /// </summary>
        private static string _lastStatus;
        private static bool _lastStatusError;

        private UIDocument _doc;
        private PanelSettings _panelCopy;
        private HexCanvas _canvas;
        private bool _libraryOpen;
        private VisualElement _libraryOverlay;
        private VisualElement _stage;
        private VisualElement _tipStage;
        private VisualElement _paintStatusHost;
        private Label _hoverLabel;
        private VisualElement _statusHost;
        private VisualElement _historyRow;
        private VisualElement _toggleRow;
        private VisualElement _selectRow;
        private VisualElement _loopRow;
        private VisualElement _clipRow;
        private VisualElement _bandHost;
        private VisualElement _loadListHost;
        private VisualElement _loadDetailHost;
        private VisualElement _libraryTabRow;
        private Label _libraryCentreTitle;
        private VisualElement _partSaveHost;
        private VisualElement _partsListHost;
        private VisualElement _partDetailHost;
        private TextField _partNameField;
        private TextField _radiusField;
        private TextField _imagePathField;
        private TextField _imageSizeField;
        private TextField _imageAlphaField;
        private VisualElement _imageOptionsHost;
        private VisualElement _imagePreviewHost;
        private Texture2D _imagePreviewTex;
        private Label _partsSummary;
        private SliderInt _radiusSlider;
        private TextField _brushField;
        private SliderInt _brushSlider;
        private TextField _idField;
        private TextField _nameField;
        private TextField _moneyField;
        private Label _idHint;
        private Label _nameHint;
        private Label _moneyHint;
        /// <summary>
        /// Set by code that changes the map; the 100 ms tick scheduled in Build reads it and
        /// recomputes the stats only when it is set.
        /// </summary>
        private bool _statsDirty;
        /// <summary>
        /// Guards against scheduling a second stats tick on the same instance if Build runs again.
        /// </summary>
        private bool _statsTickScheduled;
        /// <summary>
        /// Guards against registering OnShortcutKey twice, which would run every shortcut twice per
        /// key press.
        /// </summary>
        private bool _shortcutsWired;
        private bool _structRenaming;
        private string _structRenameText;

        // ------------------------------------------------------------- panels

        private const string PartsDirName = "parts";
        private const int MaxPartFileNameLength = 48;
        private const int BandLayer = 0;
        private const int BandHpSealed = 2;

        private const string PanelPalette = "palette";
        private const string PanelTools = "tools";
        private const string PanelMap = "map";
        private const float LibraryMaxWidth = 1200f;
        private const float LibraryListWidth = 640f;
        private const float PanelEdge = 14f;
        private const float PanelGap = 10f;
        /// <summary>
        /// Loaded through AssetCatalog in OpenNow; if it is missing, the screen refuses to open.
        /// </summary>
        private const string PanelSettingsPath = "Assets/UI/Settings/CassettePanelSettings.asset";
        private const string FontPath = "Assets/UI/Fonts/SpaceGrotesk-Bold UITK.asset";
        private const float PanelSortingOrder = 900f;

        private const int DefaultRadius = 24;
        /// <summary>
        /// Range limits applied to map radius values; DefaultRadius must stay between MinRadius and
        /// MaxRadius.
        /// </summary>
        private const int MinRadius = 1;
        private const int MaxRadius = 300;
        private const int MaxBrush = 10;
        private const int DefaultImageSize = 140;
        private const int MaxImageSize = 400;
        private const int DefaultImageAlpha = 16;
        private const int DefaultStartingMoney = 500;
        private const string DefaultId = "builder_map";
        private const string DefaultName = "Builder Map";

        // Sentinel tile keys, never listed as special tiles.
        private const string Substrate = "substrate";
        private const string Erase = "erase";
        // Picture area of the art frame as a 0..1 rect of the frame card.
        private const float ArtFrameHoleX0 = 0.023828125f;
        private const float ArtFrameHoleY0 = 0.10972222f;
        private const float ArtFrameHoleX1 = 0.9753906f;
        private const float ArtFrameHoleY1 = 0.8715278f;
        private const float ArtFrameCornerR = 0.015625f;
        private const float CentreTitleBoxX0 = 0.43906f;
        private const float CentreTitleBoxX1 = 0.55898f;
        private const float CentreTitleBoxY0 = 0.03403f;
        private const float CentreTitleBoxY1 = 0.06458f;
        private const float DetailStatsColumnWidth = 430f;
        private const float TooltipOffset = 18f;
        private const float TooltipMaxWidth = 440f;
        private const int BrushDisplayOffset = 1;
        private const float LoadThumbSize = 34f;
        private static Texture2D _clipboardThumbTex;

        private const int MaxHistory = 50;
        private const int MaxHistoryCells = 2000000;

        // ------------------------------------------------------------- palette specials

        // The last special tile list logged, so the diagnostic fires once per distinct result.
        private static string _lastSpecialTileLog;

        // Every special tile the picker can show: the runtime alt->key pairs with the sentinels
        // left out, in alt order.
        private static List<KeyValuePair<int, string>> LiveAltToTile()
        {
            // Drops empty keys and both sentinels, then sorts by alt so every consumer sees the
            // same order.
            return SandboxMap.AltToTile
                .Where(kv => !string.IsNullOrEmpty(kv.Value)
                    && kv.Value != Substrate && kv.Value != Erase)
                .OrderBy(kv => kv.Key)
                .ToList();
        }

        private static Dictionary<string, int> LiveTileToAlt()
        {
            // When two alts share a key, the lowest alt wins because GroupBy keeps source order:
            // {3:"rock", 7:"rock"} gives rock -> 3.
            return LiveAltToTile().GroupBy(kv => kv.Value).ToDictionary(g => g.Key, g => g.First().Key);
        }

        // One palette entry: the runtime alt, the tile key it renders, its label, and whether it
        // is one of the MaterialTiles.
        private struct SpecialTileEntry
        {
            public int Alt;
            public string Key;
            public string Label;
            public bool Material;
            /// <summary>
            /// Derived rather than stored, so every non-material entry counts as hostile.
            /// </summary>
            public bool Hostile => !Material;
        }

        private static List<SpecialTileEntry> ResolveSpecialTiles()
        {
            var tileToAlt = LiveTileToAlt();
            // Labelled tiles first, then unlabelled ones (both in alt order), then the materials
            // in MaterialTiles order.
            var labelled = new List<SpecialTileEntry>();
            var unlabelled = new List<SpecialTileEntry>();
            var material = new List<SpecialTileEntry>();
            // Iterating by ascending alt keeps both the labelled and unlabelled groups in alt
            // order without a later sort.
            foreach (var kv in tileToAlt.OrderBy(kv => kv.Value))
            {
                // -1 means the key is not in MaterialTiles; any other index marks a material and
                // is reused as its sort position.
                int m = System.Array.IndexOf(MaterialTiles, kv.Key);
                var e = new SpecialTileEntry { Alt = kv.Value, Key = kv.Key, Label = TileLabel(kv.Key), Material = m >= 0 };
                if (e.Material) { material.Add(e); continue; }
                (SpecialTileLabel.ContainsKey(kv.Key) ? labelled : unlabelled).Add(e);
            }
            // Materials are reordered by their MaterialTiles position and not by alt, so the order
            // of the MaterialTiles array sets the palette order.
            var matInOrder = material.OrderBy(e => System.Array.IndexOf(MaterialTiles, e.Key)).ToList();
            return labelled.Concat(unlabelled).Concat(matInOrder).ToList();
        }

        // Diagnostic: logs the special tile list whenever it changes.
        private static void LogSpecialTiles(List<SpecialTileEntry> tiles)
        {
            // Each entry is rendered as alt=key(label), for example "3=rock(Rock)", and the whole
            // line is compared with the last one logged.
            string line = string.Join(", ", tiles.Select(t => t.Alt + "=" + t.Key + "(" + t.Label + ")"));
            if (line == _lastSpecialTileLog)
            {
                return;
            }
            _lastSpecialTileLog = line;
            Plugin.Log.LogInfo("[GraveBuilder] palette special tiles: " + line);
        }

        // Adds every live tile key the game's own key->alt table lacks.
        private static void SyncGameTileToAlt()
        {
            // Only missing keys are added; an existing game entry is left unchanged even when the
            // live alt differs.
            foreach (var kv in LiveTileToAlt())
            {
                if (!SandboxMap.TileToAlt.ContainsKey(kv.Key))
                {
                    SandboxMap.TileToAlt[kv.Key] = kv.Value;
                }
            }
        }

        // Title-cases a tile key for display.
        private static string FallbackTileLabel(string key)
        {
            // Splits on underscores, dropping empty pieces, and upper-cases the first letter of
            // each word: "iron_ore" becomes "Iron Ore". A key made only of underscores yields an
            // empty string, so the raw key is returned instead.
            string pretty = string.Join(" ",
                key.Split(new[] { '_' }, System.StringSplitOptions.RemoveEmptyEntries)
                   .Select(w => char.ToUpperInvariant(w[0]) + w.Substring(1)));
            return pretty.Length > 0 ? pretty : key;
        }

        // A stable hue per tile key (32-bit FNV-1a).
        private static Color HashedTileColour(string key)
        {
            // FNV-1a offset basis; each character is XORed in and then multiplied by the FNV
            // prime, wrapping at 32 bits.
            uint h = 2166136261u;
            foreach (char c in key)
            {
                h ^= c;
                h *= 16777619u;
            }
            // Only the hue varies: the hash modulo 360 gives a degree, which is scaled to 0..1.
            // Saturation and value are fixed, so every key gets an equally vivid colour that is
            // the same on every run.
            return Color.HSVToRGB((h % 360u) / 360f, 0.7f, 0.95f);
        }

        // ------------------------------------------------------------- library overlay

        private Label _loadSummary;
        private int _partsSkipped;

        private bool _partRenaming;
        private string _partRenameText;

        private VisualElement _tooltip;
        private Label _tooltipText;
        private VisualElement _tooltipOwner;

        private Dictionary<Vector2Int, SandboxMap.Cell?> _pending;
        private string _pendingLabel;
        private int _pendingRadius;
        private VisualElement _paintTooltip;
        private Label _paintTooltipText;

        /// <summary>
        /// Clears the root and nulls every cached element reference and lookup table first, so
        /// refresh calls made later in this build only reach elements created by this build.
        /// </summary>
        private void Build(VisualElement root)
        {
            root.Clear();
            _stage = null;
            _tipStage = null;
            _libraryOverlay = null;
            _paintTooltip = null;
            _paintTooltipText = null;
            _paintStatusHost = null;
            _tooltip = null;
            _tooltipText = null;
            _tooltipOwner = null;
            _hoverLabel = null;
            _statusHost = null;
            _panels.Clear();
            _panelKeyHosts.Clear();
            _panelDefs = new List<PanelDef>();
            _toolHolders.Clear();
            _statValues.Clear();
            _idHint = null;
            _nameHint = null;
            _moneyHint = null;
            _loadRowPaint.Clear();
            // -1 means no row is hovered.
            _loadHover = -1;
            _toggleRow = null;
            _selectRow = null;
            _loopRow = null;
            _clipRow = null;
            _historyRow = null;
            _bandHost = null;
            _loadListHost = null;
            _loadDetailHost = null;
            _loadHolders.Clear();
            _libraryTabRow = null;
            _libraryTabPages.Clear();
            _partRowPaint.Clear();
            _partHover = -1;
            _partDetailHost = null;
            _partSaveHost = null;
            _partsListHost = null;
            _partNameField = null;
            _radiusField = null;
            _imagePathField = null;
            _imageSizeField = null;
            _imageAlphaField = null;
            _imageOptionsHost = null;
            _imagePreviewHost = null;
            _imagePreviewTex = null;
            _loadSummary = null;
            _partsSummary = null;
            _radiusSlider = null;
            _brushField = null;
            _brushSlider = null;
            _idField = null;
            _nameField = null;
            _moneyField = null;
            // Stretches the root over the whole panel with a backdrop at 80% black that dims the
            // scene behind.
            root.style.position = Position.Absolute;
            root.style.left = 0f;
            root.style.top = 0f;
            root.style.right = 0f;
            root.style.bottom = 0f;
            root.style.backgroundColor = new Color(0f, 0f, 0f, 0.8f);
            TryApplyFont(root);
            VisualElement body, foot;
            TerminalUi.Frame(root, Accent, Loc.T("gravebuilder.screen.frame_title", "MAP BUILDER"), out body, out foot, "map-builder-frame");
            body.style.flexDirection = FlexDirection.Column;
            body.style.paddingLeft = 3f;
            body.style.paddingRight = 3f;
            body.style.paddingTop = 0f;
            body.style.paddingBottom = 0f;
            // The painting view is added before the library overlay, so the overlay, added later,
            // draws on top of it.
            BuildPaintingView(body, foot);
            if (_libraryOpen)
            {
                ShowLibrary(root);
            }
            // Stats are computed immediately instead of waiting for the first tick, so the readout
            // is filled in at once.
            UpdateStatsNow();
            if (_lastStatus != null)
            {
                SetStatus(_lastStatus, _lastStatusError, false);
            }
            else
            {
                SetStatus(Loc.T("gravebuilder.status.builder_ready", "Map builder ready."), false, false);
            }
            // The scheduled item belongs to this root, and the flag is per instance, so each newly
            // opened screen gets its own tick.
            if (!_statsTickScheduled)
            {
                _statsTickScheduled = true;
                root.schedule.Execute(() =>
                {
                    if (_statsDirty) { UpdateStatsNow(); }
                }).Every(100L);
            }
            UiSfx.Wire(root);
            if (!_shortcutsWired)
            {
                // Registers on the panel's visual tree so Ctrl shortcuts arrive wherever focus
                // sits in the panel; falls back to the root if it is not yet attached.
                CallbackEventHandler keyTarget = root.panel?.visualTree;
                if (keyTarget == null)
                {
                    keyTarget = root;
                }
                keyTarget.RegisterCallback<KeyDownEvent>(OnShortcutKey);
                _shortcutsWired = true;
            }
        }

        private void OnShortcutKey(KeyDownEvent e)
        {
            // Only Ctrl combinations count, and they are ignored while the library is open or when
            // this is no longer the live screen.
            if (!e.ctrlKey || _libraryOpen || _instance != this || _doc == null)
            {
                return;
            }
            // Both the event target and the focused element are checked, so Ctrl+Z and similar
            // keys keep their text-editing meaning inside any text field.
            if (IsTextInput(e.target as VisualElement)
                || IsTextInput(_doc.rootVisualElement?.panel?.focusController?.focusedElement as VisualElement))
            {
                return;
            }
            bool handled = true;
            if (IsShortcut(e.keyCode, "undo"))
            {
                // Shift together with the undo binding redoes, alongside the separate redo
                // binding.
                if (e.shiftKey) { Redo(); } else { Undo(); }
            }
            else if (IsShortcut(e.keyCode, "redo"))
            {
                Redo();
            }
            else if (IsShortcut(e.keyCode, "copy"))
            {
                Copy();
            }
            else if (IsShortcut(e.keyCode, "cut"))
            {
                Cut();
            }
            else if (IsShortcut(e.keyCode, "paste"))
            {
                // Paste only turns paste mode on; pressing it again while paste mode is active
                // does nothing.
                if (!PasteModeActive) { TogglePaste(); }
            }
            else
            {
                handled = false;
            }
            if (handled)
            {
                // Only handled keys are stopped, so other Ctrl combinations still reach the rest
                // of the UI.
                e.StopPropagation();
            }
        }

        private static bool IsShortcut(KeyCode pressed, string actionId)
        {
            KeyCode bound = ShortcutBindings.Get(actionId);
            // An unbound action (KeyCode.None) never matches, even when the pressed key is also
            // None.
            return bound != KeyCode.None && pressed == bound;
        }

        private static bool IsTextInput(VisualElement ve)
        {
            // Walks up the ancestors, so the inner elements a TextField is built from also count
            // as text input.
            for (; ve != null; ve = ve.parent)
            {
                if (ve is TextField)
                {
                    return true;
                }
            }
            return false;
        }

        private void BuildPaintingView(VisualElement body, VisualElement foot)
        {
            // Hover readout on the left of the foot.
            _hoverLabel = MetaUi.Text(Loc.T("gravebuilder.screen.hover_none", "CELL  -"), MetaUi.Face.Value, 18f, DimText, 2f, false);
            _hoverLabel.style.flexShrink = 1f;
            foot.Add(_hoverLabel);
            foot.style.paddingRight = 0f;
            // Right side: the stats readout, then the foot keys.
            VisualElement footDock = new VisualElement { pickingMode = PickingMode.Ignore };
            footDock.style.flexDirection = FlexDirection.Row;
            footDock.style.alignSelf = Align.Stretch;
            footDock.style.alignItems = Align.Center;
            // The hover label shrinks at 1 and this dock at 0.2, so when space runs short the cell
            // readout gives up width first.
            footDock.style.flexShrink = 0.2f;
            footDock.style.minWidth = 0f;
            foot.Add(footDock);
            footDock.Add(BuildStatsReadout());
            VisualElement footKeys = TerminalUi.FootKeys(footDock, 18f);
            footKeys.style.flexShrink = 0f;
            footKeys.Add(TerminalUi.FootKey("map-builder-library", Loc.T("gravebuilder.screen.foot_library", "STRUCTURES & PARTS"), Accent, OpenLibrary, false, 440f, false));
            footKeys.Add(TerminalUi.FootKey("map-builder-close", Loc.T("gravebuilder.screen.foot_close", "CLOSE"), Accent, Close, true, 280f, false));
            _stage = new VisualElement { name = "map-builder-stage" };
            _stage.style.flexGrow = 1f;
            _stage.style.flexDirection = FlexDirection.Column;
            _stage.style.overflow = Overflow.Hidden;
            body.Add(_stage);
            _tipStage = _stage;
            // The canvas is created once and kept across builds; it is reattached to the new stage
            // and redrawn.
            if (_canvas == null)
            {
                _canvas = new HexCanvas(this);
            }
            _stage.Add(_canvas);
            _canvas.Refresh();
            _statusHost = new VisualElement { pickingMode = PickingMode.Ignore };
            _statusHost.style.position = Position.Absolute;
            // The status line spans the middle 52% of the stage, anchored PanelEdge above its
            // bottom edge.
            _statusHost.style.left = Length.Percent(24f);
            _statusHost.style.right = Length.Percent(24f);
            _statusHost.style.bottom = PanelEdge;
            _stage.Add(_statusHost);
            // The panels float over the map; their keycaps sit in a row along the top.
            _panelDefs = Panels();
            VisualElement panelKeys = new VisualElement { name = "map-builder-panel-keys", pickingMode = PickingMode.Ignore };
            panelKeys.style.position = Position.Absolute;
            panelKeys.style.left = PanelEdge;
            panelKeys.style.right = PanelEdge;
            panelKeys.style.top = PanelEdge;
            panelKeys.style.flexDirection = FlexDirection.Row;
            panelKeys.style.alignItems = Align.FlexStart;
            _stage.Add(panelKeys);
            BuildTooltip();
            bool anchorGapDone = false;
            foreach (PanelDef def in _panelDefs)
            {
                // A single flexible gap placed before the first right-anchored key pushes that
                // key, and every key after it, to the right edge.
                if (def.AnchorRight && !anchorGapDone)
                {
                    VisualElement gap = new VisualElement { pickingMode = PickingMode.Ignore };
                    gap.style.flexGrow = 1f;
                    panelKeys.Add(gap);
                    anchorGapDone = true;
                }
                VisualElement host = new VisualElement { pickingMode = PickingMode.Ignore };
                host.style.flexShrink = 0f;
                host.style.marginRight = def.AnchorRight ? 0f : PanelGap;
                // Any change in a key host's geometry re-runs LayoutPanels, so panels follow their
                // keycaps when the row reflows.
                host.RegisterCallback<GeometryChangedEvent>(_ => LayoutPanels());
                panelKeys.Add(host);
                _panelKeyHosts[def.Id] = host;
            }
            // Panels are built in a second pass so that every key host already exists when
            // RefreshPanelKey runs.
            foreach (PanelDef def in _panelDefs)
            {
                VisualElement p = BuildPanel(def);
                _stage.Add(p);
                _panels[def.Id] = p;
                RefreshPanelKey(def.Id);
            }
            _stage.RegisterCallback<GeometryChangedEvent>(_ => LayoutPanels());
            // These refreshes sync button states with the static modes, which may have been
            // changed before this build.
            RefreshToolButtons();
            RefreshToggles();
            RefreshClipboardButtons();
            RefreshHistoryButtons();
        }

    }
}
