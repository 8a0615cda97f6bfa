/*
 * Drives the game through the Game helpers to check how exported structures reach the Contracts
 * list and the map builder's library overlay. Export writes a manifest and a cells file straight
 * into the plugin's content/structures folder. GraveFramework.Plugin.ReloadAll lets the framework
 * take those files in, while the builder's own list reads the same folder. Ringed gives a 37-cell
 * map with 18 Blue edge cells, so cell and colour counts in the log and the detail page can be
 * checked exactly. MapPanel and OpenLibrary only click, so they rely on whichever screen the
 * preceding steps left showing.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GraveyardOrbit;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static GraveBuilder.Tests.Game;

namespace GraveBuilder.Tests
{
    /// J4, J6, J19, J20, J21: the Contracts list's CUSTOM MAPS, the sortie on the override, the
    /// override buttons, the library overlay and its STRUCTURES page.
    public class LibraryTests
    {
        /// <summary>
        /// The folder Export writes into and the library lists. The delete-refusal case builds its
        /// outside path relative to it.
        /// </summary>
        private static string Dir => Path.Combine(Game.PluginDir, "content", "structures");
        /// <summary>
        /// Whether this file exists decides which map a Vault sortie flies (see J6). The builder's
        /// override buttons read, write and delete it.
        /// </summary>
        private static string OverrideFile => Path.Combine(Game.PluginDir, "sandbox_map.json");

        /// <summary>
        /// Picks the UI document by its GameObject name among the topmost panels. First throws when
        /// no such screen is showing, so callers must have opened it beforehand.
        /// </summary>
        private static VisualElement Root(string doc) =>
            Panel.Topmost().First(p => p.document && p.document.gameObject.name == doc).document.rootVisualElement;

        /// The two files an export writes: the manifest and its cells file.
        private static void Export(string id, string name, SandboxMap map, int money = 500, string bands = "[{\"layer\":1}]")
        {
            Directory.CreateDirectory(Dir);
            // The cells file is always named id + "_cells.json". An export ID ending in _cells
            // could therefore write a manifest onto another export's cells file.
            File.WriteAllText(Path.Combine(Dir, id + "_cells.json"), map.ToStructureJson("builder"));
            // The manifest names its cells file, and bands is parsed from the caller's JSON text.
            // J21 uses this to give two stages and later see STAGE 2 in the export form.
            File.WriteAllText(Path.Combine(Dir, id + ".json"), new JObject
            {
                ["id"] = id, ["display_name"] = name, ["cells_file"] = id + "_cells.json",
                ["starting_money"] = money, ["sealed_layers"] = true, ["bands"] = JArray.Parse(bands),
            }.ToString());
        }

        /// A filled hex of radius 3 (37 cells) whose outer ring (18 cells) is Blue.
        private static SandboxMap Ringed()
        {
            // A filled radius-3 hex holds 1 + 3·3·4 = 37 cells. The ring at distance 3 holds 6·3 =
            // 18 of them.
            var map = SandboxMap.NewFilled(3);
            // The keys are copied to a list before any cell is painted. Layer 2 is the one the
            // library detail later reports as Blue, with 18 cells.
            foreach (var p in map.cells.Keys.ToList())
                if (HexLayout.Distance(0, 0, p.x, p.y) == 3) map.Paint(p.x, p.y, "substrate", 2);
            return map;
        }

        private static void MapPanel()
        {
            // The MAP keycap toggles its panel, so it is clicked only when the panel's SAVE AS
            // SANDBOX OVERRIDE button is not already on screen.
            if (!Game.Show().Contains("SAVE AS SANDBOX OVERRIDE")) Game.Run("click MAP");
        }


        /// <summary>
        /// Reads the first Label of each load row in on-screen order, so the arrays compared in J21
        /// and the shadow case check ordering as well as content.
        /// </summary>
        private static string[] Rows() => Root("MapBuilderScreen").Query<VisualElement>("map-builder-load-row").ToList()
            .Select(r => r.Q<Label>().text).ToArray();

        /// <summary>
        /// Looks a row up by its exact label, for use with the click and dclick commands.
        /// </summary>
        private static int Row(string label) => Game.N<VisualElement>(v => v.name == "map-builder-load-row" && v.Q<Label>().text == label);

        /// <summary>
        /// Opens the overlay first and then the tab, so the builder's map view must be showing when
        /// this is called.
        /// </summary>
        private static void OpenLibrary(string tab)
        {
            Game.Run("click \"STRUCTURES & PARTS\"", $"click {tab}");
        }

        [Fact]
        public void J4_ContractsListAddsCustomMapsForInjectedExportsInCatalogueOrder()
        {
            // Before any export the list has no CUSTOM MAPS heading at all.
            var h = Game.Fresh();
            h.Run("click CONTRACTS");
            Assert.DoesNotContain("CUSTOM MAPS", Game.Show());
            h.Run("click BACK");

            Export("a_zeta", "Zeta", Ringed());
            Export("b_alpha", "Alpha", SandboxMap.NewFilled(1));
            Export("vault", "Fake Vault", SandboxMap.NewFilled(1));   // a game id: the framework skips it
            // All three files are written before the reload, so the framework sees them together.
            GraveFramework.Plugin.ReloadAll();
            h.Run("click CONTRACTS");
            // Every TextElement in ContractList in tree order, so headings and buttons are
            // compared together. The game contracts come first, then the heading, then ZETA before
            // ALPHA. This follows the ids a_zeta and b_alpha rather than the display names, and
            // the vault export is absent.
            var texts = Root("ModeSelect").Q("ContractList").Query<TextElement>().ToList().Select(t => t.text);
            Assert.Equal(new[] { "CONTRACTS", "SMALL RING", "VAULT", "DRIFT", "CUSTOM MAPS", "ZETA", "ALPHA" }, texts);

            h.Run("click ZETA");
            // 37 is the Ringed map, flown as structure a_zeta.
            Assert.Contains("[Info   :Game] Sortie on a_zeta: structure a_zeta, 37 cells.", Game.Log);
        }

        [Fact]
        public void J6_SortieFliesTheOverrideOnlyWhileItsFileExists()
        {
            var h = Game.Fresh();
            // NewFilled(2) gives 1 + 3·2·3 = 19 cells, the count both log lines report.
            SandboxMap.NewFilled(2).Save(OverrideFile);
            h.Run("click CONTRACTS");
            h.Run("click VAULT");
            Assert.Contains("[Info   :GraveBuilder] LoadActive() -> override map loaded: 19 cells, radius 2.", Game.Log);
            Assert.Contains("[Info   :Game] Sortie on vault: sandbox override map, 19 cells.", Game.Log);

            // With the file gone, the same click falls back to the game's own vault structure of
            // 91 cells without a restart.
            File.Delete(OverrideFile);
            h.Run("click VAULT");
            Assert.Contains("[Info   :GraveBuilder] LoadActive() -> null (no override file present, game will use its normal structure).", Game.Log);
            Assert.Contains("[Info   :Game] Sortie on vault: structure vault, 91 cells.", Game.Log);
        }

        [Fact]
        public void J19_OverrideRefusedWhenEmptySavedLoadedUndoablyAndRemoved()
        {
            // An empty map is refused, so no file is written, and LOAD OVERRIDE right after finds
            // nothing to load.
            Game.OpenBuilder();
            MapPanel();
            Game.Run("click \"NEW (EMPTY)\"", "click \"SAVE AS SANDBOX OVERRIDE\"");
            Assert.False(File.Exists(OverrideFile));
            Assert.Contains("The map is empty; paint some cells before saving it as the override.", Game.Show());
            Game.Run("click \"LOAD OVERRIDE\"");
            Assert.Contains("No override file exists yet", Game.Show());

            Game.Run("click \"NEW (FILLED)\"");
            // n is taken from the CELLS stat rather than computed, so the check holds for whatever
            // radius the builder currently uses.
            int n = Stat("CELLS");
            Game.Run("click \"SAVE AS SANDBOX OVERRIDE\"");
            Assert.Equal(n, SandboxMap.Load(OverrideFile).cells.Count);
            Assert.Contains($"Saved {n} cells as the sandbox override", Game.Show());

            // Loading replaces the empty map, and one ctrl+z takes it back to 0 cells, so the load
            // is a single undo step.
            Game.Run("click \"NEW (EMPTY)\"", "click \"LOAD OVERRIDE\"");
            Assert.Equal(n, Stat("CELLS"));
            Assert.Contains($"Loaded the current override: {n} cells", Game.Show());
            Game.Run("key ctrl+z");
            Assert.Equal(0, Stat("CELLS"));

            Game.Run("click \"REMOVE OVERRIDE\"");
            Assert.False(File.Exists(OverrideFile));
            Assert.Contains("Removed the sandbox override.", Game.Show());
            // Removing a second time reports that nothing is there instead of failing.
            Game.Run("click \"REMOVE OVERRIDE\"");
            Assert.Contains("No override file to remove", Game.Show());
        }

        [Fact]
        public void J20_LibraryOverlayTabsSwitchPagesAndTitleAndTheStatusCarriesOver()
        {
            Game.OpenBuilder();
            MapPanel();
            Game.Run("click \"NEW (EMPTY)\"", "click \"STRUCTURES & PARTS\"");
            var overlay = Root("MapBuilderScreen").Q("map-builder-library-overlay");
            // The status of the NEW (EMPTY) click is carried into the overlay.
            Assert.Contains(overlay.Query<Label>().ToList(), l => l.text.StartsWith("New empty map: 0 cells"));

            // Each tab must show its own page marker and hide a marker of another page. The first
            // Label in the overlay is its title and must read the tab's name.
            foreach (var (tab, page, others) in new[]
            {
                ("PARTS", "SAVED PARTS", "CONTRACT DETAILS"), ("EXPORT", "CONTRACT DETAILS", "SAVED PARTS"),
                ("IMAGE", "Max grid size", "YOUR EXPORTS"), ("STRUCTURES", "YOUR EXPORTS", "CONTRACT DETAILS"),
            })
            {
                Game.Run($"click {tab}");
                Assert.Equal(tab, overlay.Q<Label>().text);
                Assert.Contains(page, Game.Show());
                Assert.DoesNotContain(others, Game.Show());
            }

            // After REFRESH LIST and BACK TO MAP the overlay element is gone, and the refresh
            // status stays on the map view. Four matches the four game structures J21 lists.
            Game.Run("click \"REFRESH LIST\"", "click \"BACK TO MAP\"");
            Assert.Null(Root("MapBuilderScreen").Q("map-builder-library-overlay"));
            Assert.Contains("Found 4 loadable structures.", Game.Show());
        }

        [Fact]
        public void J21_StructuresListDetailLoadRenameDeleteAndRefresh()
        {
            Game.OpenBuilder();
            // The second band has explosive 1, so loading this export later brings a second stage
            // back into the export form.
            Export("my_ring", "My Ring", Ringed(), 750, "[{\"layer\":1},{\"layer\":2,\"explosive\":1}]");
            GraveFramework.Plugin.ReloadAll();   // the injected copy must not list a second time
            MapPanel();
            Game.Run("click \"NEW (EMPTY)\"");
            OpenLibrary("STRUCTURES");
            // Exports come first, then the game structures. MY RING appears only once even though
            // ReloadAll has also injected it into the framework.
            Assert.Equal(new[] { "MY RING", "SMALL RING", "VAULT", "DRIFT", "BLOOM" }, Rows());

            // Selecting a row shows its details. TILES 37 and Blue 18 come from Ringed.
            Game.Run($"click {Row("MY RING")}");
            string detail = Game.Show();
            Assert.Contains("YOUR EXPORT · 37 cells", detail);
            Assert.Contains("Labels \"TILES\" \"37\"", detail);
            Assert.Contains("Labels \"Blue\" \"18\"", detail);
            Assert.Contains("COMPOSITION NOTES", detail);
            // Only images after the YOUR EXPORTS heading are counted, giving one thumbnail in the
            // row and one preview.
            Assert.Equal(2, Regex.Matches(detail.Substring(detail.IndexOf("YOUR EXPORTS")), "VisualElement image").Count);   // row thumb and preview
            Game.Run($"click {Row("VAULT")}");
            detail = Game.Show();
            Assert.Contains("GAME STRUCTURE · 91 cells", detail);
            Assert.Contains("Labels \"HOSTILES\" \"4\"", detail);
            // A game structure's detail offers no RENAME.
            Assert.DoesNotContain("RENAME", detail);

            // A double-click loads the export and closes the overlay at once. The export form then
            // shows the manifest's money and its second stage, and one ctrl+z empties the map
            // again.
            Game.Run($"dclick {Row("MY RING")}");
            Assert.Null(Root("MapBuilderScreen").Q("map-builder-library-overlay"));
            Assert.Equal(37, Stat("CELLS"));
            OpenLibrary("EXPORT");
            Assert.Contains("TextField \"750\"", Game.Show());
            Assert.Contains("STAGE 2", Game.Show());
            Game.Run("click \"BACK TO MAP\"", "key ctrl+z");
            Assert.Equal(0, Stat("CELLS"));

            OpenLibrary("STRUCTURES");
            // A game structure loads through LOAD SELECTED. The form then shows the ID builder_map
            // and a single stage instead of keeping my_ring's values.
            Game.Run($"click {Row("VAULT")}", "click \"LOAD SELECTED\"");
            Assert.Equal(91, Stat("CELLS"));
            OpenLibrary("EXPORT");
            Assert.Contains("TextField \"builder_map\"", Game.Show());
            Assert.DoesNotContain("STAGE 2", Game.Show());

            Game.Run("click STRUCTURES");
            Game.Run($"click {Row("MY RING")}", "click RENAME");
            // The rename field is found by its current value. SAVE NAME writes display_name into
            // my_ring.json, keeping that file name, and the row shows the name upper-cased.
            Game.Run($"type {Game.N<TextField>(t => t.value == "My Ring")} Big Ring", "click \"SAVE NAME\"");
            Assert.Equal("Big Ring", (string)JObject.Parse(File.ReadAllText(Path.Combine(Dir, "my_ring.json")))["display_name"]);
            Assert.Equal("BIG RING", Rows()[0]);

            // CANCEL leaves the files in place. The confirm dialog names the export by its display
            // name.
            Game.Run("click DELETE", "click CANCEL");
            Assert.True(File.Exists(Path.Combine(Dir, "my_ring.json")));
            Game.Run("click DELETE");
            Assert.Contains("Delete 'Big Ring'?", Game.Show());
            Game.Run("click map-builder-confirm-delete-ok");
            // Both the manifest and its cells file are removed, leaving the folder empty.
            Assert.Empty(Directory.GetFiles(Dir));
            Assert.Contains("Nothing exported yet.", Game.Show());
            Assert.Equal(4, Rows().Length);   // the injected copy stays out too

            // A file written after the list was built appears only after REFRESH LIST and goes
            // first as an export. Four game structures plus this one make five.
            Export("late", "Late", SandboxMap.NewFilled(1));
            Game.Run("click \"REFRESH LIST\"");
            Assert.Equal("LATE", Rows()[0]);
            Assert.Contains("Found 5 loadable structures.", Game.Show());
        }

        [Fact]
        public void RefreshLoadList_ExportsComeFirstAShadowedGameIdHidesAndDuplicateLabelsGetTheirIds_DeletingTheShadowKeepsTheGameOne()
        {
            Game.OpenBuilder();
            Export("zz_vault", "vault", SandboxMap.NewFilled(1));   // same label as the game's Vault, other case
            Export("bloom", "Bloom Copy", SandboxMap.NewFilled(1)); // a local id hides the game's bloom
            OpenLibrary("STRUCTURES");
            // Labels are compared without case, so "vault" and the game's VAULT both get their ids
            // appended. The bloom export has the same id as the game's bloom, so the game's BLOOM
            // row is hidden while the export exists.
            Assert.Equal(new[] { "BLOOM COPY", "VAULT (ZZ_VAULT)", "SMALL RING", "VAULT (VAULT)", "DRIFT" }, Rows());

            GraveFramework.Plugin.ReloadAll();   // skips the bloom export: the game's Bloom holds that id
            // Deleting the shadowing export brings the game's BLOOM back at the end of the list.
            // No "still in the Contracts list" note appears, since the framework never took this
            // export in.
            Game.Run($"click {Row("BLOOM COPY")}", "click DELETE", "click map-builder-confirm-delete-ok");
            Assert.Equal(new[] { "VAULT (ZZ_VAULT)", "SMALL RING", "VAULT (VAULT)", "DRIFT", "BLOOM" }, Rows());
            Assert.DoesNotContain("still in the game's Contracts list", Game.Show());
        }

        [Fact]
        public void DeleteLocalStructureConfirmed_RefusesAPathOutsideTheStructuresFolder()
        {
            Game.OpenBuilder();
            // GetFullPath resolves the "..", placing the file one folder above content/structures.
            string path = Path.GetFullPath(Path.Combine(Dir, "../outside.json"));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "{\"id\":\"outside\",\"cells_file\":\"outside_cells.json\"}");
            // A LoadEntry is built by reflection with only Label, Local and DefPath set, and
            // DefPath points outside the folder.
            var entry = AccessTools.CreateInstance(AccessTools.Inner(typeof(MapBuilderScreen), "LoadEntry"));
            foreach (var (f, v) in new (string, object)[] { ("Label", "Outside"), ("Local", true), ("DefPath", path) })
                Traverse.Create(entry).Field(f).SetValue(v);
            // The method runs on the live screen instance. Afterwards the file must still exist
            // and the status must name the refused path.
            var screen = Traverse.Create(typeof(MapBuilderScreen)).Field("_instance").GetValue();
            AccessTools.Method(typeof(MapBuilderScreen), "DeleteLocalStructureConfirmed").Invoke(screen, new[] { entry });
            Assert.True(File.Exists(path));
            Assert.Contains($"Refusing to delete '{path}'", Game.Show());
        }
    }
}
