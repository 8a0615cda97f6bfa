/*
 * Checks the builder's painting view by driving the hex canvas with press, drag and key commands,
 * and by calling the screen's paint methods directly. MapBuilderScreen keeps its tools, map,
 * selection and undo/redo lists in static fields that outlive a single case. Open therefore resets
 * them through reflection before opening the builder. The rule cases at the end pin down brush
 * discs, hex lines, mirror partners, flood fill and the history limits with exact cell counts on a
 * radius-6 map.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameHost;
using GraveyardOrbit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static GraveBuilder.Tests.Game;

namespace GraveBuilder.Tests
{
    /// The painting view (J7-J13) driven on the hex canvas through the host, and the rules it rests on.
    public class PaintTests
    {
        /// <summary>
        /// Reads a static field of MapBuilderScreen by name. The cast throws if the stored value is
        /// not a T.
        /// </summary>
        private static T S<T>(string field) => (T)AccessTools.Field(typeof(MapBuilderScreen), field).GetValue(null);
        private static void Set(string field, object value) => AccessTools.Field(typeof(MapBuilderScreen), field).SetValue(null, value);
        /// <summary>
        /// The screen object held in the static _instance field. Instance methods such as
        /// BrushFootprint and Fill are called on it.
        /// </summary>
        private static MapBuilderScreen Screen => S<MapBuilderScreen>("_instance");
        /// <summary>
        /// Cell count per layer of the current map. A layer with no cells has no entry, as J10's
        /// expected dictionaries show.
        /// </summary>
        private static Dictionary<int, int> Layers => Map.LayerCellCounts();
        private static int Canvas => Game.N<HexCanvas>();

        /// The builder opened on an empty map of radius 6 with the tools of a first start, the
        /// history empty and the given panels open.
        private static Host Open(params string[] panels)
        {
            // Every mode is set off, with brush 0 and its field showing "1", substrate on layer 1
            // and radius 6. Each case's cell counts start from the same point.
            foreach (var f in new[] { "_fillMode", "_mirror", "_axisMirror", "_lineMode", "_circleMode", "_selectMode", "_pasteMode" }) Set(f, false);
            Set("_brush", 0); Set("_brushText", "1"); Set("_tool", "substrate"); Set("_layer", 1); Set("_radiusText", "6");
            // An empty radius-6 map has room for 1 + 3·6·7 = 127 cells.
            Set("_map", SandboxMap.NewEmpty(6));
            // History and selection are cleared in place, since the screen keeps using these same
            // collections.
            S<IList>("_undo").Clear(); S<IList>("_redo").Clear(); S<HashSet<Vector2Int>>("_selection").Clear();
            var open = S<Dictionary<string, bool>>("_panelOpen");
            open.Clear();
            // With no panels named, palette and tools open and the map panel stays closed.
            foreach (var p in panels.Length > 0 ? panels : new[] { "palette", "tools" }) open[p] = true;
            return Game.OpenBuilder();
        }

        /// <summary>
        /// A press and a release on the same cell, so one click is one stroke and one undo step.
        /// </summary>
        private static string Click(int q, int r, string button = "left") =>
            Game.Run($"press {Canvas} {At(q, r)} {button}", $"release {Canvas} {At(q, r)} {button}");

        private static string Drag((int q, int r) a, (int q, int r) b, string button = "left") =>
            Game.Run($"drag {Canvas} {At(a.q, a.r)} {At(b.q, b.r)} {button}");

        /// <summary>
        /// The one on-screen line holding the "CELLS" label, trimmed, so asserts compare the whole
        /// line.
        /// </summary>
        private static string Cells => Game.Show("CELLS").Split('\n').Single(l => l.Contains("\"CELLS\"")).Trim();
        /// <summary>
        /// Single throws unless exactly one button text starts with start, so a prefix such as
        /// "UNDO" must pick out one button.
        /// </summary>
        private static Button Btn(string start) => Panel.Topmost().First().visualTree.Query<Button>().ToList().Single(b => b.text.StartsWith(start));
        /// <summary>
        /// The largest vertex count of any element, which rises when the canvas draws a preview.
        /// </summary>
        private static int Drawn => Panel.Topmost().First().visualTree.Query<VisualElement>().ToList().Max(v => v.lastVertexCount);
        private static string Status => S<string>("_lastStatus");

        [Fact]
        public void J7_PanelKeycapsOpenAndCloseTheirPanels()
        {
            // Only the palette is open. Each keycap toggles its panel, so TOOLS and MAP open while
            // PALETTE closes, and the second round swaps tools and palette back.
            Open("palette");
            string shown = Game.Show();
            Assert.Contains("SUBSTRATE LAYERS", shown);
            Assert.DoesNotContain("Brush size", shown);
            Assert.DoesNotContain("NEW (EMPTY)", shown);

            Game.Run("click TOOLS", "click PALETTE", "click MAP");
            shown = Game.Show();
            Assert.Contains("Brush size", shown);
            Assert.Contains("NEW (EMPTY)", shown);
            Assert.DoesNotContain("SUBSTRATE LAYERS", shown);

            Game.Run("click TOOLS", "click PALETTE");
            shown = Game.Show();
            Assert.DoesNotContain("Brush size", shown);
            Assert.Contains("SUBSTRATE LAYERS", shown);
        }

        [Fact]
        public void J8_PalettePicksLayerMarkerPickupOrEraseAndOutlinesIt()
        {
            Open();
            // Each entry must become the only outlined button, marked by a white border on its
            // parent, and must paint its layer and tile at the centre. ERASE leaves no cell, and
            // plain Blue stores a null tile.
            foreach (var (name, layer, tile) in new[] { ("Blue", 2, null), ("Swarm", 2, "swarm"), ("Laser Shard", 2, "special_1"), ("ERASE", 0, null) })
            {
                Game.Run($"click \"{name}\"");
                var outlined = Panel.Topmost().First().visualTree.Query<Button>().ToList().Where(b => b.parent.style.borderTopColor.value == Color.white);
                Assert.Equal(name, Assert.Single(outlined).text);
                Click(0, 0);
                Assert.Equal(layer > 0, Map.cells.TryGetValue(Vector2Int.zero, out var cell));
                if (layer > 0) Assert.Equal((layer, tile), ((int)cell.layer, cell.tile));
            }
        }

        [Fact]
        public void J9_BrushDragPaintsTheDiscRightDragErasesEachStrokeOneUndoStep()
        {
            Open();
            // The brush field reads one above _brush, so typing 2 gives a radius-1 brush. Dragging
            // along the five cells of r = 0 then paints rows of 7 + 6 + 6 = 19 cells.
            Game.Run("click Blue", $"type {Game.N<TextField>()} 2");
            Assert.Contains("SliderInt 2 (1-11)", Game.Show("SliderInt"));
            Drag((-2, 0), (2, 0));
            Assert.Equal("Labels \"CELLS\" \"19\"", Cells);
            Assert.Equal(19, Layers[2]);
            Assert.Equal("UNDO (1)", Btn("UNDO").text);

            // A non-number leaves the field at "2". Sliding to 1 updates the field as well.
            Game.Run($"type {Game.N<TextField>()} abc");
            Assert.Contains("TextField \"2\"", Game.Show("TextField"));
            Game.Run($"slide {Game.N<SliderInt>()} 1");
            Assert.Contains("TextField \"1\"", Game.Show("TextField"));
            // At slider 1 the brush is a single cell, so the right-drag erases just the stroke's
            // five cells: 19 − 5 = 14.
            Drag((-2, 0), (2, 0), "right");
            Assert.Equal("Labels \"CELLS\" \"14\"", Cells);
            Assert.Equal("UNDO (2)", Btn("UNDO").text);

            // The undo button shows the history depth, and undoing the erase stroke restores all
            // 19.
            Game.Run("click \"UNDO (2)\"");
            Assert.Equal("Labels \"CELLS\" \"19\"", Cells);
        }

        [Fact]
        public void J10_FillModeFloodsTheConnectedRegionRightClickFloodsErase()
        {
            Open();
            Game.Run("click Blue");
            // At brush 0 the drag paints the 13 cells of row r = 0. This cuts the 127-cell map
            // into two halves of (127 − 13) / 2 = 57.
            Drag((-6, 0), (6, 0));
            Game.Run("click \"FILL MODE: OFF\"", "click Pink");
            // In fill mode a click floods only the empty cells connected to it, so the Blue row
            // stops Pink at the upper half.
            Click(0, -3);
            Assert.Equal("Flood-filled a region of 57 cells.", Status);
            Assert.Equal(new Dictionary<int, int> { [2] = 13, [3] = 57 }, Layers);
            // A right-click fill erases the connected Blue row and leaves the 57 Pink. Stroke,
            // fill and erase fill make three undo steps.
            Click(0, 0, "right");
            Assert.Equal(new Dictionary<int, int> { [3] = 57 }, Layers);
            Assert.Equal("UNDO (3)", Btn("UNDO").text);
        }

        [Fact]
        public void J11_MirrorsRepeatEveryEditAtTheirPartners()
        {
            Open();
            Game.Run("click \"MIRROR (180°): OFF\"");
            // The 180° mirror pairs (q, r) with (−q, −r), so (2, 1) adds (−2, −1).
            Click(2, 1);
            Assert.Equal(new[] { new Vector2Int(-2, -1), new Vector2Int(2, 1) }, Map.cells.Keys.OrderBy(k => k.x));
            Game.Run("click \"MIRROR (L-R): OFF\"");
            // With both mirrors on, (1, −3) also gives (−1, 3) and the L-R partners (2, −3) and
            // (−2, 3), following (q, r) → (−q − r, r). Four new cells make six, and one ctrl+z
            // undoes all four as one stroke.
            Click(1, -3);
            Assert.Equal(6, Map.cells.Count);
            Assert.All(new[] { (1, -3), (-1, 3), (2, -3), (-2, 3) }, c => Assert.True(Map.cells.ContainsKey(new Vector2Int(c.Item1, c.Item2))));
            Game.Run("key ctrl+z");
            Assert.Equal("Undid: Brush stroke (4 cells).", Status);
        }

        [Fact]
        public void J12_LineAndCirclePaintOnReleaseAsOneUndoStep()
        {
            Open();
            // Nothing is painted between press and release; the move only enlarges the preview.
            Game.Run("click Gold", "click \"LINE: OFF\"", $"press {Canvas} {At(-3, 0)}");
            int before = Drawn;
            Game.Run($"move {Canvas} {At(3, 0)}");
            Assert.True(Drawn > before, "the line preview is drawn");
            Assert.Empty(Map.cells);
            Game.Run($"release {Canvas} {At(3, 0)}");
            // The line from (−3, 0) to (3, 0) is 7 cells, all Gold on layer 4.
            Assert.Equal(7, Layers[4]);
            Assert.Equal("UNDO (1)", Btn("UNDO").text);

            // Line and circle exclude each other, so turning the circle on turns the line off.
            Game.Run("click \"CIRCLE: OFF\"");
            Assert.Equal("LINE: OFF", Btn("LINE").text);
            // The drag sets centre (0, 3) and radius 2, giving 1 + 3·2·3 = 19 cells. None lies on
            // the line at r = 0, so the map holds 7 + 19 = 26.
            Drag((0, 3), (2, 3));
            Assert.Equal(26, Map.cells.Count);
            Assert.StartsWith("Drew a circle of radius 2 at Q 0 R 3 (19 cells", Status);
            // A right-drag of radius 1 erases the centre's 7 cells, leaving 26 − 7 = 19.
            Drag((0, 3), (1, 3), "right");
            Assert.Equal(19, Map.cells.Count);
            Assert.Equal("UNDO (3)", Btn("UNDO").text);

            // Fill mode also switches circle off.
            Game.Run("click \"FILL MODE: OFF\"");
            Assert.Equal("CIRCLE: OFF", Btn("CIRCLE").text);
        }

        [Fact]
        public void J13_UndoRedoButtonsAndDefaultShortcutsIncludingRadius()
        {
            // Two clicks make two steps. Each button shows how many steps remain, and UNDO with
            // none left shows no count and is disabled. Both ctrl+y and ctrl+shift+z redo.
            Open("palette", "tools", "map");
            Click(0, 0);
            Click(1, 0);
            Game.Run("click \"UNDO (2)\"");
            Assert.Equal(("UNDO (1)", "REDO (1)"), (Btn("UNDO").text, Btn("REDO").text));
            Game.Run("key ctrl+z");
            Assert.Equal(("UNDO", "REDO (2)"), (Btn("UNDO").text, Btn("REDO").text));
            Assert.False(Btn("UNDO").enabledSelf);
            Assert.Empty(Map.cells);
            Game.Run("key ctrl+y", "click \"REDO (1)\"");
            Assert.Equal(2, Map.cells.Count);
            Game.Run("key ctrl+z", "key ctrl+shift+z");
            Assert.Equal(("UNDO (2)", "REDO"), (Btn("UNDO").text, Btn("REDO").text));

            // The radius field is found by identity with _radiusField. Growing to 9 is one undo
            // step, and ctrl+z brings the radius back to 6.
            Game.Run($"type {Game.N<TextField>(t => t == Traverse.Create(Screen).Field("_radiusField").GetValue<TextField>())} 9", "click \"GROW TO RADIUS\"");
            Assert.Equal(9, Map.radius);
            Game.Run("key ctrl+z");
            Assert.Equal(6, Map.radius);

            // Ignored while the library covers the map, and while a text field has the focus.
            Game.Run("click \"STRUCTURES & PARTS\"", "key ctrl+z", "click \"BACK TO MAP\"");
            // The shortcut did nothing while the overlay was open, and likewise below while the
            // brush field has focus.
            Assert.Equal(2, Map.cells.Count);
            var field = (TextField)Traverse.Create(Screen).Field("_brushField").GetValue();
            field.Focus();
            Game.Run("key ctrl+z");
            field.Blur();
            Assert.Equal(2, Map.cells.Count);
        }

        // ---- rules ----------------------------------------------------------------------------

        [Theory]
        [InlineData(2, 1, -1, 19)]
        [InlineData(1, 6, 0, 4)]     // a corner of the map clips three neighbours
        [InlineData(10, 0, 0, 127)]  // never past the map
        public void BrushDiscIsEveryCellWithinTheSizeClippedToTheMap(int brush, int q, int r, int count)
        {
            // Brush 2 around (1, −1) covers 1 + 3·2·3 = 19 cells. Brush 10 from the centre reaches
            // past the radius-6 map but stops at its 127 cells.
            Open();
            Set("_brush", brush);
            var into = new HashSet<Vector2Int>();
            // BrushFootprint adds its cells into the set the caller passes.
            Screen.BrushFootprint(q, r, into);
            Assert.Equal(count, into.Count);
            Assert.All(into, c => Assert.True(HexLayout.Distance(q, r, c.x, c.y) <= brush && HexLayout.Distance(0, 0, c.x, c.y) <= 6));
        }

        [Theory]
        [InlineData(0, 0, 0, 0)]
        [InlineData(-4, 1, 3, 2)]
        public void LineRunsCellToNeighbourCellAndWidensByTheBrush(int q1, int r1, int q2, int r2)
        {
            Open();
            var line = new List<Vector2Int>();
            // HexLine fills the given list with both ends included, distance + 1 cells in all,
            // each a neighbour of the one before. From a cell to itself it yields that one cell.
            HexCanvas.HexLine(new Vector2Int(q1, r1), new Vector2Int(q2, r2), line);
            Assert.Equal(new Vector2Int(q1, r1), line[0]);
            Assert.Equal(new Vector2Int(q2, r2), line[^1]);
            Assert.Equal(HexLayout.Distance(q1, r1, q2, r2) + 1, line.Count);
            for (int i = 1; i < line.Count; i++) Assert.Equal(1, HexLayout.Distance(line[i - 1].x, line[i - 1].y, line[i].x, line[i].y));

            Set("_brush", 1);
            var wide = new HashSet<Vector2Int>();
            // With _brush 1, ShapeFootprint must equal every map cell within distance 1 of some
            // line cell. The expected set comes from scanning q and r over −6..6 and keeping cells
            // inside radius 6.
            Screen.ShapeFootprint(HexShape.Line, new Vector2Int(q1, r1), new Vector2Int(q2, r2), wide);
            var all = Enumerable.Range(-6, 13).SelectMany(q => Enumerable.Range(-6, 13).Select(r => new Vector2Int(q, r))).Where(c => HexLayout.Distance(0, 0, c.x, c.y) <= 6);
            Assert.Equal(all.Where(c => line.Any(l => HexLayout.Distance(l.x, l.y, c.x, c.y) <= 1)).ToHashSet(), wide);
        }

        [Theory]
        [InlineData(false, true, 2, 1, "2,1 -3,1")]
        [InlineData(true, true, 1, -2, "1,-2 -1,2")]   // on the L-R axis: its own partner
        [InlineData(true, true, 0, 0, "0,0")]
        public void MirrorPaintsTheCellAndEachOfItsPartners(bool turn, bool axis, int q, int r, string cells)
        {
            Open();
            Set("_mirror", turn); Set("_axisMirror", axis);
            // StrokeBegin, StrokePaint and StrokeEnd in this order make one undo step. Its Cells
            // list holds one entry per painted cell, so a cell that is its own partner, such as
            // the centre, is recorded once.
            Screen.StrokeBegin();
            Assert.True(Screen.StrokePaint(q, r, false));
            Screen.StrokeEnd();
            var want = cells.Split(' ').Select(c => c.Split(',')).Select(c => new Vector2Int(int.Parse(c[0]), int.Parse(c[1])));
            Assert.Equal(want.ToHashSet(), Map.cells.Keys.ToHashSet());
            Assert.Equal(want.Count(), ((IList)Traverse.Create(S<IList>("_undo")[0]).Field("Cells").GetValue()).Count);
        }

        [Theory]
        [InlineData(1, "explosive", false, 7)]   // a special tile on the same layer bounds the region (J10: another layer)
        [InlineData(0, null, false, 7)]          // and empty cells
        [InlineData(1, "substrate", false, 19)]  // a "substrate" tile is plain substrate
        [InlineData(2, null, true, 15)]          // round the wall's end through the (-1, +1) neighbour
        public void FillFloodsOnlyCellsMatchingTheClickedOne(int wallLayer, string wallTile, bool gap, int filled)
        {
            // NewFilled(2) is 19 cells. The wall fills row r = 0 (q −2..2, five cells), leaving 7
            // cells on each side.
            Open();
            var map = SandboxMap.NewFilled(2);
            // With gap the wall stops at q = 1, so (2, 0) stays as filled and the flood passes
            // through it: 19 − 4 = 15.
            for (int q = -2; q <= (gap ? 1 : 2); q++)
                if (wallLayer == 0) map.cells.Remove(new Vector2Int(q, 0));
                else map.cells[new Vector2Int(q, 0)] = new SandboxMap.Cell { layer = (byte)wallLayer, tile = wallTile };
            Set("_map", map);
            Traverse.Create(Screen).Field("_canvas").Method("Refresh").GetValue();
            Set("_layer", 3);
            // Filling at (0, −1) with layer 3 repaints only the cells matching the clicked one.
            // (2, −2), on the clicked side, ends up on layer 3 in every case.
            Assert.True(Screen.Fill(0, -1, false));
            Assert.Equal(filled, Layers[3]);
            Assert.Equal(3, Map.cells[new Vector2Int(2, -2)].layer);
        }

        [Fact]
        public void HistoryKeepsTheLast50StepsAndAtMostTwoMillionCellStates()
        {
            Open();
            // 52 clicks land on distinct cells of the radius-4 disc. Only the last 50 steps are
            // kept, so undoing all of them leaves the first two cells.
            foreach (var c in Enumerable.Range(-4, 9).SelectMany(q => Enumerable.Range(-4, 9).Select(r => (q, r))).Where(c => HexLayout.Distance(0, 0, c.q, c.r) <= 4).Take(52)) Click(c.q, c.r);
            Assert.Equal("UNDO (50)", Btn("UNDO").text);
            for (int i = 0; i < 50; i++) Game.Run("key ctrl+z");
            Assert.Equal(2, Map.cells.Count);

            // Redo states count toward the cell budget; the oldest step goes first, the newest stays.
            var edit = AccessTools.Inner(typeof(MapBuilderScreen), "Edit");
            var cells = AccessTools.Field(edit, "Cells");
            // Builds an Edit whose Cells list holds n references to one default item; only the
            // count matters here.
            object Step(int n)
            {
                var e = Activator.CreateInstance(edit);
                var list = (IList)Activator.CreateInstance(cells.FieldType);
                cells.SetValue(e, list);
                var item = Activator.CreateInstance(cells.FieldType.GetGenericArguments()[0]);
                for (int i = 0; i < n; i++) list.Add(item);
                return e;
            }
            var big = Step(1_000_000);
            var undo = S<IList>("_undo");
            var redo = S<IList>("_redo");
            undo.Clear(); redo.Clear();
            // big sits in both undo and redo, so it counts twice: 1 + 1,000,000 + 1,000,000 =
            // 2,000,001, one over two million. TrimHistory drops the oldest one-cell step and
            // keeps big.
            undo.Add(Step(1)); undo.Add(big); redo.Add(big);
            AccessTools.Method(typeof(MapBuilderScreen), "TrimHistory").Invoke(null, null);
            Assert.Same(big, Assert.Single(undo.Cast<object>()));
            // The lists are static, so they are emptied before the next case runs.
            undo.Clear(); redo.Clear();
        }
    }
}
