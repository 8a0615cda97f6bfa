// Stand-in for the game's Contracts (mode-select) screen and Settings modal (namespace
// GraveyardOrbit.UI). Plain, but a contract's sortie asks SandboxMap.LoadActive() for an
// override map first, as the game does, and logs which map it flies.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UIElements;

namespace GraveyardOrbit.UI
{
    /// <summary>
    /// Each screen builds its UI Toolkit elements in Awake on a fresh GameObject made by Open, and
    /// its BACK button (and Esc, for settings) destroys that object. In the contract list, clicking
    /// a row stores that contract as selected, toggles the row--selected class on every listed row,
    /// and then flies it, logging a cell count that falls back to 0 when the contract's structure
    /// yields no map. The settings tabs just set a static keyboard/controller flag.
    /// </summary>
    public class ModeSelectController : MonoBehaviour
    {
        private static readonly ManualLogSource Log = new ManualLogSource("Game");
        private UIDocument _doc;
        private VisualElement _list;
        private readonly List<(Button Row, StructureDef Def)> _rows = new List<(Button, StructureDef)>();
        private StructureDef _selected;

        public static ModeSelectController Open() => new GameObject("ModeSelect").AddComponent<ModeSelectController>();

        private void Awake()
        {
            _doc = gameObject.AddComponent<UIDocument>();
            _doc.panelSettings = new PanelSettings { sortingOrder = 5 };
            var root = _doc.rootVisualElement;
            root.Add(MetaUi.Text("CONTRACTS", MetaUi.Face.Display, 32f, MetaUi.Ink, 2f));
            _list = new ScrollView(ScrollViewMode.Vertical) { name = "ContractList" };
            root.Add(_list);
            root.Add(new Button(() => Destroy(gameObject)) { name = "BackBtn", text = "BACK" });
            FillOvertimeList();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FillOvertimeList()
        {
            _list.Clear();
            _rows.Clear();
            _list.Add(ListHeader("CONTRACTS"));
            foreach (var def in StructureCatalog.I.StockContracts) AddRow(_list, def, def == _selected);
            PaintRows();
        }

        private static VisualElement ListHeader(string text) => MetaUi.Eyebrow(text);

        private void AddRow(VisualElement list, StructureDef def, bool selected)
        {
            var row = new Button { name = "Contract-" + def.id, text = (def.displayName ?? def.id).ToUpperInvariant() };
            row.clicked += () => { _selected = def; PaintRows(); Fly(def); };
            _rows.Add((row, def));
            list.Add(row);
        }

        private void PaintRows()
        {
            foreach (var (row, def) in _rows) row.EnableInClassList("row--selected", def == _selected);
        }

        /// A sortie on the contract: the override map when one loads, else the contract's own structure.
        private void Fly(StructureDef def)
        {
            SandboxMap map = SandboxMap.LoadActive();
            string sortie;
            if (map != null)
                sortie = $"Sortie on {def.id}: sandbox override map, {map.cells.Count} cells.";
            else
                sortie = $"Sortie on {def.id}: structure {def.id}, {SandboxMap.FromMegastructure(MegastructureData.FromJson(def.cells?.text))?.cells.Count ?? 0} cells.";
            Log.LogInfo(sortie);
        }
    }

    /// The settings modal, opened on its Controls page: a keyboard/controller tab row and the
    /// stock rows; BACK or Esc closes it.
    public class SettingsModal : MonoBehaviour
    {
        private static float _k = 1f;
        private static bool _controlsPad;
        private UIDocument _doc;

        private sealed class Row
        {
            public VisualElement root;
        }

        public static SettingsModal Open() => new GameObject("SettingsModal").AddComponent<SettingsModal>();

        private void Awake()
        {
            _doc = gameObject.AddComponent<UIDocument>();
            _doc.panelSettings = new PanelSettings { sortingOrder = 20 };
            var modal = new VisualElement { name = "SettingsModal" };
            modal.Add(MetaUi.Text("SETTINGS · CONTROLS", MetaUi.Face.Display, 28f, MetaUi.Ink, 2f));
            var page = new VisualElement { name = "ControlsPage" };
            modal.Add(page);
            modal.Add(new Button(Close) { name = "SettingsBack", text = "BACK" });
            _doc.rootVisualElement.Add(modal);
            _doc.rootVisualElement.panel.visualTree.RegisterCallback<KeyDownEvent>(e => { if (e.keyCode == KeyCode.Escape) Close(); });
            BuildControls(page, modal);
        }

        private void Close() => Destroy(gameObject);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BuildControls(VisualElement page, VisualElement modal)
        {
            var tabs = new VisualElement { style = { flexDirection = FlexDirection.Row } };
            tabs.Add(new Button(() => _controlsPad = false) { text = "KEYBOARD" });
            tabs.Add(new Button(() => _controlsPad = true) { text = "CONTROLLER" });
            page.Add(tabs);
            Section(page, "MOVEMENT");
            MakeRow(page, "THRUST", 62f, true, false).root.Add(new Label("W"));
            MakeRow(page, "FIRE", 62f, true, false).root.Add(new Label("SPACE"));
        }

        private static void Section(VisualElement parent, string title) => parent.Add(MetaUi.Eyebrow(title));

        private static Row MakeRow(VisualElement parent, string label, float height, bool action, bool note)
        {
            var root = new VisualElement { style = { flexDirection = FlexDirection.Row } };
            root.style.height = height * _k;
            root.Add(MetaUi.Text(label, note ? MetaUi.Face.Body : MetaUi.Face.Label, 16f * _k, MetaUi.Ink, 0f, note));
            parent.Add(root);
            return new Row { root = root };
        }

        private static Button ActionButton(Row row, string label, bool danger, Action onClick)
        {
            var b = new Button(onClick) { text = label };
            row.root.Add(b);
            return b;
        }

        private static Button Bare(float width, float height)
        {
            var b = new Button();
            b.style.width = width * _k;
            b.style.height = height * _k;
            return b;
        }
    }
}
