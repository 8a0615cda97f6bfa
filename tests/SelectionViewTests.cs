/*
 * Drives the map builder through the test host's text commands (press, move, drag, wheel, key,
 * click, type, slide), aimed at the hex canvas and the buttons, then checks the map, the builder's
 * private selection set and the readouts printed by Game.Show. Every test begins with NewMap,
 * which puts the builder into a known state so that results don't depend on modes an earlier test
 * left switched on. Cells are addressed by axial (q, r) and turned into screen points by At. A
 * hexagonal map of radius n holds 3n(n+1)+1 cells, which gives 127 for n = 6, 271 for n = 9 and 37
 * for n = 3.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GraveyardOrbit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static GraveBuilder.Tests.Game;

namespace GraveBuilder.Tests
{
    /// J14-J18 on the hex canvas, driven through the host: selection, clipboard, view, readouts,
    /// map size; plus the rules they rest on (loop fill, clipboard turns, radius field and undo).
    public class SelectionViewTests
    {
        // ---- driving the builder ----

        private static VisualElement Root => Panel.Topmost().First(p => p.document && p.document.gameObject.name == "MapBuilderScreen").document.rootVisualElement;
        private static HexCanvas Canvas => Root.Q<HexCanvas>();
        /// <summary>
        /// The radius field is the TextField whose parent also holds the SliderInt with highValue
        /// 300. The brush slider tops out at 11, so that bound tells the two sliders apart.
        /// </summary>
        private static TextField RadiusField => Root.Query<TextField>().ToList().First(t => t.parent.Q<SliderInt>()?.highValue == 300);
        /// <summary>
        /// The host's number for the canvas, used as the target of every pointer command below.
        /// </summary>
        private static int Cv => Game.N<HexCanvas>();
        /// <summary>
        /// Reads the builder's private static selection set through Harmony's Traverse on every
        /// access, so each assertion sees the set as it is at that moment.
        /// </summary>
        private static HashSet<Vector2Int> Selection => Traverse.Create(typeof(MapBuilderScreen)).Field("_selection").GetValue<HashSet<Vector2Int>>();

        private static string Run(params string[] lines) => Game.Run(lines);
        /// <summary>
        /// A button counts as present only when its text matches exactly, so labels that carry a
        /// count, such as CLEAR SELECTION (5), must be given in full.
        /// </summary>
        private static bool Has(string text) => Game.Host.Number(v => v is Button b && b.text == text) > 0;
        private static void Click(string text) => Run($"click {Game.Button(text)}");

        /// <summary>
        /// A tap is a press and a release on the same cell. Right-button taps are used here to
        /// remove from a selection or to end a paste.
        /// </summary>
        private static void Tap(int q, int r, string button = "left") => Run($"press {Cv} {At(q, r)} {button}", $"release {Cv} {At(q, r)} {button}");
        private static void Drag(int q1, int r1, int q2, int r2, string button = "left") => Run($"drag {Cv} {At(q1, r1)} {At(q2, r2)} {button}");
        private static string Hover(int q, int r) { Run($"move {Cv} {At(q, r)}"); return Game.Show("CELL  "); }
        /// <summary>
        /// Pulls N out of a readout of the form "drawn: N vertices". If that text is absent, the
        /// match group is empty and int.Parse throws, which fails the test.
        /// </summary>
        private static int Vertices() => int.Parse(Regex.Match(Game.Show("drawn"), @"drawn: (\d+) vertices").Groups[1].Value);
        private static void TypeRadius(string text) => Run($"type {Game.N<TextField>(t => t == RadiusField)} {text}");

        /// The builder opened with every panel shown, every mode off, brush 1, and a new map.
        private static void NewMap(int radius, bool filled)
        {
            Game.OpenBuilder();
            // A panel is opened only when a button it owns is missing, because the panel headers
            // toggle and clicking an open one would hide it.
            foreach (var (key, probe) in new[] { ("MAP", "NEW (EMPTY)"), ("TOOLS", "RESET VIEW"), ("PALETTE", "Grey") })
                if (!Has(probe)) Click(key);
            // Toggles show their state in their text, so clicking a button labelled ": ON" turns
            // that mode off. CANCEL PASTE likewise ends a paste left active.
            foreach (var on in new[] { "SELECT: ON", "FILL MODE: ON", "AUTO-FILL LOOPS: ON", "MIRROR (180°): ON", "MIRROR (L-R): ON", "LINE: ON", "CIRCLE: ON", "CANCEL PASTE" })
                if (Has(on)) Click(on);
            // CLEAR SELECTION stays in the tree while disabled, so only an enabled one is counted.
            // A result of zero means there is nothing to clear.
            int clear = Game.Host.Number(v => v is Button b && b.text.StartsWith("CLEAR SELECTION (") && b.enabledInHierarchy);
            if (clear > 0) Run($"click {clear}");
            // Brush size 1 makes each tap and each drag step paint or select single cells, which
            // the cell lists in the tests rely on.
            Run($"slide {Game.N<SliderInt>(s => s.highValue == 11)} 1");
            // The radius is typed before NEW so that the new map takes it. The assertion catches a
            // radius that was refused or clamped.
            TypeRadius(radius.ToString());
            Click(filled ? "NEW (FILLED)" : "NEW (EMPTY)");
            Assert.Equal(radius, Map.radius);
        }

        /// <summary>
        /// Null when the map holds no cell at (q, r), as for an erased cell or any cell of a new
        /// empty map; otherwise it gives the cell's layer byte.
        /// </summary>
        private static byte? Layer(int q, int r) => Map.cells.TryGetValue(new Vector2Int(q, r), out var c) ? c.layer : null;

        // ---- one test per job ----

        [Fact]
        public void J14_SelectDragAddsRightDragRemovesClearEmptiesAndFillModeFloodSelects()
        {
            // Blue paints the row (-1,0)..(1,0), so fill mode later has a three-cell region to
            // flood.
            NewMap(6, filled: true);
            Click("Blue");
            Drag(-1, 0, 1, 0);
            // The button reads SELECT: OFF until it is clicked, and clicking it turns select mode
            // on.
            Click("SELECT: OFF");
            // Dragging along r = -2 from q = -2 to 2 adds five cells. The right drag over q =
            // -1..1 then removes the middle three, which leaves only the two ends.
            Drag(-2, -2, 2, -2);
            Assert.True(Has("CLEAR SELECTION (5)"));
            Drag(-1, -2, 1, -2, "right");
            Assert.Equal(new[] { new Vector2Int(-2, -2), new Vector2Int(2, -2) }, Selection.OrderBy(c => c.x));
            Assert.Equal(127, Map.cells.Count);   // selecting never paints

            Click("CLEAR SELECTION (2)");
            Assert.Empty(Selection);
            Assert.Contains("Button \"CLEAR SELECTION\" (disabled)", Game.Show("CLEAR"));

            // With fill mode on, a tap in select mode selects the whole connected region of one
            // colour: the three blue cells, and none of the grey around them.
            Click("FILL MODE: OFF");
            Tap(0, 0);
            Assert.Equal(new[] { new Vector2Int(-1, 0), new Vector2Int(0, 0), new Vector2Int(1, 0) }, Selection.OrderBy(c => c.x));
            Assert.Contains("Flood-selected a region of 3 cells", Game.Show("Flood"));
            // A right tap in fill mode removes the whole region again, not only the tapped cell.
            Tap(1, 0, "right");
            Assert.Empty(Selection);
        }

        [Fact]
        public void J15_CopyPasteStampsEachClickRightClickEndsCutIsOneUndoStepAndShortcutsWork()
        {
            NewMap(6, filled: true);
            Click("Blue");
            // The blue bar (-1,0),(0,0),(1,0) is painted first, then selected by the same drag
            // once select mode is on.
            Drag(-1, 0, 1, 0);
            Click("SELECT: OFF");
            Drag(-1, 0, 1, 0);
            Run("key ctrl+c");
            Assert.Contains("3 CELLS ON CLIPBOARD", Game.Show("CLIPBOARD"));

            // Each left tap while pasting stamps the clipboard centred on the tapped cell. Tapping
            // (0,-3) covers q -1..1 on r = -3, and tapping (2,3) covers q 1..3 on r = 3.
            Click("PASTE (3 CELLS)");
            int before = Vertices();
            Hover(0, -3);
            Assert.True(Vertices() > before, "the paste preview is drawn under the cursor");
            Tap(0, -3);
            Tap(2, 3);
            foreach (var c in new[] { (-1, -3), (0, -3), (1, -3), (1, 3), (2, 3), (3, 3) })
                Assert.Equal((byte?)2, Layer(c.Item1, c.Item2));
            // Stamping only recolours cells that already exist on the filled radius-6 map, so the
            // count stays at 127.
            Assert.Equal(127, Map.cells.Count);
            // A right tap ends paste mode without stamping, and the button goes back to its PASTE
            // label.
            Tap(0, 2, "right");
            Assert.True(Has("PASTE (3 CELLS)"));
            Tap(-3, 2);   // paste ended: the click selects (SELECT is on) instead of stamping
            Assert.Equal((byte?)1, Layer(-3, 2));
            // The tap adds (-3,2) to the three bar cells that are still selected, giving four.
            Assert.Equal(4, Selection.Count);

            // Ctrl+V enters paste mode just as the PASTE button does. CANCEL PASTE leaves that
            // mode but keeps the clipboard.
            Run("key ctrl+v");
            Assert.True(Has("CANCEL PASTE"));
            Click("CANCEL PASTE");
            Assert.True(Has("PASTE (3 CELLS)"));

            // Cutting removes the four selected cells (127 - 4 = 123) and empties the selection. A
            // single undo brings all four back, with blue layer 2 at (0,0).
            Run("key ctrl+x");
            Assert.Equal(123, Map.cells.Count);
            Assert.Empty(Selection);
            Run("key ctrl+z");
            Assert.Equal(127, Map.cells.Count);
            Assert.Equal((byte?)2, Layer(0, 0));
        }

        [Fact]
        public void J16_WheelZoomsAtTheCursorWithinLimitsMiddleDragPansResetViewReturns()
        {
            NewMap(6, filled: true);
            var view = Traverse.Create(Canvas);
            string spot = At(2, 1);
            // Three wheel steps of -1.5 at one spot zoom in to 1.3^4.5, so the steps add up as
            // powers of 1.3.
            Run($"wheel {Cv} {spot} -1.5", $"wheel {Cv} {spot} -1.5", $"wheel {Cv} {spot} -1.5");
            Assert.Equal(Mathf.Pow(1.3f, 4.5f), view.Field("_zoom").GetValue<float>(), 3);
            // Zoom is anchored at the cursor, so (2, 1) stays under the spot, while the point 960,
            // 540 is no longer over (0, 0).
            Run($"move {Cv} {spot}");
            Assert.Contains("CELL  Q 2  R 1", Game.Show("CELL  "));   // the cell under the cursor stays put
            Run($"move {Cv} 960 540");
            Assert.DoesNotContain("CELL  Q 0  R 0", Game.Show("CELL  "));
            // Ten more steps inward stop at MaxZoom, and twenty steps outward stop at MinZoom.
            for (int i = 0; i < 10; i++) Run($"wheel {Cv} {spot} -1.5");
            Assert.Equal(HexCanvas.MaxZoom, view.Field("_zoom").GetValue<float>());
            for (int i = 0; i < 20; i++) Run($"wheel {Cv} {spot} 1.5");
            Assert.Equal(HexCanvas.MinZoom, view.Field("_zoom").GetValue<float>());

            // A middle drag from (0,0) to 1500, 300 pans the view. The cell hovered before the
            // drag is the one now under 1500, 300, and panning paints nothing.
            string under = Hover(0, 0);
            Run($"drag {Cv} {At(0, 0)} 1500 300 middle");
            Run($"move {Cv} 1500 300");
            Assert.Equal(under, Game.Show("CELL  "));   // the map moved with the pointer
            Assert.Equal(127, Map.cells.Count);

            // RESET VIEW sets zoom back to 1 and pan to zero, which puts (0,0) under 960, 540
            // again.
            Click("RESET VIEW");
            Assert.Equal(1f, view.Field("_zoom").GetValue<float>());
            Assert.Equal(Vector2.zero, view.Field("_pan").GetValue<Vector2>());
            Run($"move {Cv} 960 540");
            Assert.Contains("CELL  Q 0  R 0", Game.Show("CELL  "));
        }

        [Fact]
        public void J17_FootShowsHoveredCellStatsShowCellsRadiusSpecialsAndPerColourCounts()
        {
            NewMap(6, filled: true);
            // The footer names both colour and kind. The explosive cell at (0,0) keeps its grey
            // colour, gold is painted on (1,0)..(2,0), and an erased cell reads EMPTY.
            Click("Explosive");
            Tap(0, 0);
            Click("Gold");
            Drag(1, 0, 2, 0);
            Assert.Contains("CELL  Q 0  R 0  ·  GREY · EXPLOSIVE", Hover(0, 0));
            Assert.Contains("CELL  Q 2  R 0  ·  GOLD · SUBSTRATE", Hover(2, 0));
            Click("ERASE");
            Tap(-1, 2);
            Assert.Contains("CELL  Q -1  R 2  ·  EMPTY", Hover(-1, 2));
            // Erasing (-1,2) leaves 126 of the 127 cells. The colour counts then read 124 grey and
            // 2 gold, and the special count is 1 for the explosive cell.
            string stats = Game.Show();
            Assert.Contains("Labels \"CELLS\" \"126\"", stats);
            Assert.Contains("Labels \"RADIUS\" \"6\"", stats);
            // Then one count per colour, grey to purple.
            Assert.Matches("Labels \"SPECIAL\" \"1\"\n\\s*Label \"124\"\n\\s*Label \"0\"\n\\s*Label \"0\"\n\\s*Label \"2\"\n\\s*Label \"0\"\n", stats);
        }

        [Fact]
        public void J18_RadiusSliderAndFieldNewFilledEmptyGrowShrinkAsksFirstBadRadiusRefused()
        {
            NewMap(6, filled: true);
            Assert.Equal(127, Map.cells.Count);
            // Moving the radius slider writes its value into the field, and NEW (EMPTY) uses that
            // value: radius 4 with no cells.
            Run($"slide {Game.N<SliderInt>(s => s.highValue == 300)} 4");
            Assert.Equal("4", RadiusField.value);
            Click("NEW (EMPTY)");
            Assert.Equal((4, 0), (Map.radius, Map.cells.Count));

            TypeRadius("9");
            Click("GROW TO RADIUS");
            Assert.Equal(9, Map.radius);
            // After growing to radius 9, NEW (FILLED) fills all 271 cells.
            Click("NEW (FILLED)");
            Assert.Equal(271, Map.cells.Count);

            // A shrink to 3 would delete 271 - 37 = 234 cells, so it asks first. CANCEL leaves
            // radius 9 and all 271 cells, and only SHRINK applies the cut.
            TypeRadius("3");
            Click("SHRINK TO RADIUS");
            Assert.Equal(9, Map.radius);   // not before the user agrees
            Assert.Contains("Shrinking to radius 3 will delete 234 painted cell(s)", Game.Show("Shrinking"));
            Click("CANCEL");
            Assert.Equal((9, 271), (Map.radius, Map.cells.Count));
            Click("SHRINK TO RADIUS");
            Click("SHRINK");
            Assert.Equal((3, 37), (Map.radius, Map.cells.Count));

            // Text that isn't a whole number is refused outright, and the map is left as it was. A
            // number out of range is clamped instead.
            TypeRadius("abc");
            Click("NEW (EMPTY)");
            Assert.Equal((3, 37), (Map.radius, Map.cells.Count));
            Assert.Contains("Radius must be a whole number from 1 to 300.", Game.Show("Radius must"));
        }

        // ---- the rules they rest on ----

        /// AUTO-FILL LOOPS: a SELECT drag that closes a loop also selects what it encloses; an open
        /// one doesn't; a loop on the map's rim (nothing left to flood from) still encloses.
        [Theory]
        [InlineData(6, "1,0 1,-1 0,-1 -1,0 -1,1 0,1 1,0", true)]
        [InlineData(6, "1,0 1,-1 0,-1 -1,0 -1,1", false)]
        [InlineData(1, "1,0 1,-1 0,-1 -1,0 -1,1 0,1 1,0", true)]
        public void AutoFillLoopsSelectsWhatAClosedLoopEncloses(int radius, string path, bool encloses)
        {
            // An empty map is used, so the selection holds only what the stroke and the loop fill
            // add.
            NewMap(radius, filled: false);
            Click("SELECT: OFF");
            Click("AUTO-FILL LOOPS: OFF");
            // The path string is split into (q, r) pairs. The stroke is one press at the first
            // pair, a move to each later pair and a release at the last, so the builder sees a
            // single drag.
            var cells = path.Split(' ').Select(p => p.Split(',').Select(int.Parse).ToArray()).ToList();
            Run($"press {Cv} {At(cells[0][0], cells[0][1])}");
            foreach (var c in cells.Skip(1)) Run($"move {Cv} {At(c[0], c[1])}");
            Run($"release {Cv} {At(cells.Last()[0], cells.Last()[1])}");
            // The closing cell repeats the first, so cells are counted once each. A closed ring of
            // six around the origin yields 6 + 1 with (0,0) filled in.
            var drawn = cells.Select(c => new Vector2Int(c[0], c[1])).Distinct().ToList();
            Assert.Equal(drawn.Count + (encloses ? 1 : 0), Selection.Count);
            Assert.Equal(encloses, Selection.Contains(Vector2Int.zero));
        }

        /// ROTATE 60° turns the clipboard about its centre, FLIP
        /// mirrors it left-right; PASTE stamps the turned shape.
        [Theory]
        [InlineData("R", "-1,1 0,0 1,-1 -1,0")]
        [InlineData("F", "1,0 0,0 -1,0 1,-1")]
        public void RotateAndFlipTurnTheClipboardThatPasteStamps(string turns, string expected)
        {
            NewMap(6, filled: false);
            Click("Blue");
            Drag(-1, 0, 1, 0);
            // The shape is the bar (-1,0),(0,0),(1,0) plus (0,-1).
            Tap(0, -1);   // a bar with a bump at its upper left
            Click("SELECT: OFF");
            Drag(-1, 0, 1, 0);
            Tap(0, -1);
            // CUT clears the map, so the only cells left afterwards are the pasted ones.
            Click("CUT");
            Assert.Empty(Map.cells);
            // The expected data fit rotation as (q, r) to (q + r, -q), so (0,-1) goes to (-1,0).
            // They fit flip as (q, r) to (-q - r, r), so (0,-1) goes to (1,-1).
            foreach (char t in turns) Click(t == 'R' ? "ROTATE 60°" : "FLIP");
            Click("PASTE (4 CELLS)");
            Tap(0, 0);
            var want = expected.Split(' ').Select(p => p.Split(',').Select(int.Parse).ToArray()).Select(a => new Vector2Int(a[0], a[1]));
            // Both sides are sorted by q and then by r, so only the sets of cells are compared.
            Assert.Equal(want.OrderBy(v => v.x).ThenBy(v => v.y), Map.cells.Keys.OrderBy(v => v.x).ThenBy(v => v.y));
            Assert.All(Map.cells.Values, c => Assert.Equal(2, c.layer));
        }

        /// A shrink is an undo step that carries the radius and the cells it cut (J13 undoes a grow).
        [Fact]
        public void ShrinkUndoesAndRedoesWithItsCells()
        {
            NewMap(6, filled: true);
            TypeRadius("3");
            Click("SHRINK TO RADIUS");
            Click("SHRINK");
            Assert.Equal((3, 37), (Map.radius, Map.cells.Count));
            // Ctrl+Z restores radius 6 together with the 127 - 37 = 90 cut cells, and Ctrl+Y cuts
            // them again.
            Run("key ctrl+z");
            Assert.Equal((6, 127), (Map.radius, Map.cells.Count));
            Run("key ctrl+y");
            Assert.Equal((3, 37), (Map.radius, Map.cells.Count));
        }

        /// A radius out of 1-300 is clamped, and the field rewritten to what is used.
        [Fact]
        public void RadiusOutOfRangeIsClampedAndTheFieldRewritten()
        {
            NewMap(6, filled: true);
            // 0 is below the lowest radius, so the map is made at radius 1 and the field is
            // rewritten from 0 to 1.
            TypeRadius("0");
            Click("NEW (EMPTY)");
            Assert.Equal(1, Map.radius);
            Assert.Equal("1", RadiusField.value);
        }
    }
}
