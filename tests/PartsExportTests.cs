/*
 * Covers saved parts and structure export in the map builder. J22 saves a copied selection as a
 * part file and brings it back in paste mode. J24 fills the export form and checks the written
 * manifest, cells file and both lists. Builder state is static and panels stay as earlier steps
 * left them, so Ensure opens a panel only when its probe text is missing, and FreshMap resets
 * radius, brush and modes. The rule cases reach private static methods of MapBuilderScreen through
 * Call, which also returns out arguments in the args array.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using GraveyardOrbit;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine.UIElements;
using Xunit;
using static GraveBuilder.Tests.Game;

namespace GraveBuilder.Tests
{
    public class PartsExportTests
    {
        // ---- driving helpers ----

        /// Opens a floating panel unless its probe text is already on screen (panels keep their state).
        private static void Ensure(string panel, string probe)
        {
            // Keycaps toggle, so clicking a panel that is already open would close it.
            if (!Game.Show().Contains(probe)) Game.Run($"click \"{panel}\"");
        }

        /// The nth text field (1-based) whose label reads exactly this.
        private static int Field(string label, int nth = 1)
        {
            int k = 0;
            // The && short-circuits, so k rises only for fields with a matching label, and nth
            // counts those in tree order. For example, EXPLOSIVE with nth 2 is stage 2's field.
            return Game.N<TextField>(t => t.parent?.Q<Label>()?.text == label && ++k == nth);
        }

        /// A new filled map of radius 24, brush 1 and the paint modes other tests may leave on, off.
        private static void FreshMap()
        {
            Ensure("MAP", "\"NEW (FILLED)\"");
            Ensure("TOOLS", "\"COPY");
            // The sliders are told apart by highValue: 300 for the map radius and 11 for the
            // brush.
            Game.Run($"slide {Game.N<SliderInt>(r => r.highValue == 300)} 24", $"slide {Game.N<SliderInt>(b => b.highValue == 11)} 1", "click \"NEW (FILLED)\"");
            // A mode is clicked only while its button shows the ON label, or CANCEL PASTE, since
            // clicking an OFF button would turn it on.
            foreach (var on in new[] { "FILL MODE: ON", "LINE: ON", "CIRCLE: ON", "MIRROR (180°): ON", "MIRROR (L-R): ON", "CANCEL PASTE", "SELECT: ON" })
                if (Game.Show().Contains($"\"{on}\"")) Game.Run($"click \"{on}\"");
        }

        private static object Call(string method, params object[] args)
        {
            // The target is null, so only static methods can be called. Rethrowing the inner
            // exception lets Assert.Throws see the method's own exception type.
            try { return AccessTools.Method(typeof(MapBuilderScreen), method).Invoke(null, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        /// <summary>
        /// Element i of the static BandFields array, as passed to BandValueValid and read for the
        /// form labels.
        /// </summary>
        private static object BandField(int i) => ((Array)AccessTools.Field(typeof(MapBuilderScreen), "BandFields").GetValue(null)).GetValue(i);

        // ---- the jobs ----

        [Fact]
        public void J22_ClipboardSavedAsPartIsListedRenamedLoadedIntoPasteModeAndDeleted()
        {
            Game.OpenBuilder();
            FreshMap();
            int canvas = Game.N<HexCanvas>();
            // The drag selects cells by screen pixels and COPY puts them on the clipboard. The
            // PARTS tab's save button then states the clipboard size n.
            Game.Run("click \"SELECT: OFF\"", $"drag {canvas} 930 520 1000 560", "click \"COPY\"", "click \"STRUCTURES & PARTS\"", "click \"PARTS\"");
            int n = int.Parse(Regex.Match(Game.Show(), @"SAVE CLIPBOARD AS PART \((\d+) CELLS\)").Groups[1].Value);

            // The file id is derived from the name, so "Little Ring" saves as little_ring.json in
            // the parts folder.
            Game.Run($"type {Field("Part name")} Little Ring", "click \"SAVE CLIPBOARD AS PART\"");
            string file = Path.Combine(Game.PluginDir, "parts", "little_ring.json");
            Assert.Equal(n, ((JArray)JObject.Parse(File.ReadAllText(file))["cells"]).Count);
            string shown = Game.Show();
            Assert.Contains($"Saved part 'Little Ring' ({n} cells) as little_ring.json", shown);
            Assert.Contains("Label \"1 SAVED PART\"", shown);
            Assert.Contains("Label \"LITTLE RING\"", shown);
            Assert.Contains($"Label \"{n} CELLS\"", shown);
            // Saving under the same name again overwrites that file.
            Game.Run("click \"SAVE CLIPBOARD AS PART\"");
            Assert.Contains("Overwrote part 'Little Ring'", Game.Show());

            // An unreadable JSON file is skipped and counted in the status instead of listed.
            File.WriteAllText(Path.Combine(Game.PluginDir, "parts", "broken.json"), "{ not json");
            Game.Run("click \"REFRESH LIST\"");
            Assert.Contains("Found 1 saved part (1 unreadable file skipped, see the log).", Game.Show());

            Game.Run("click map-builder-part-row");
            Assert.Contains($"SAVED PART · {n} cells · little_ring.json", Game.Show());
            Game.Run("click \"RENAME\"");
            Game.Run($"type {Field("NEW NAME")} Big Ring", "click \"SAVE NAME\"");
            Assert.Equal("Big Ring", (string)JObject.Parse(File.ReadAllText(file))["name"]);
            Assert.Contains("Label \"BIG RING\"", Game.Show());
            // A renamed part keeps its file. Saving "Little Ring" again finds little_ring.json
            // holding 'Big Ring' and leaves its name unchanged.
            Game.Run($"type {Field("Part name")} Little Ring", "click \"SAVE CLIPBOARD AS PART\"");   // the renamed part keeps its file
            Assert.Equal("Big Ring", (string)JObject.Parse(File.ReadAllText(file))["name"]);
            Assert.Contains("little_ring.json holds the part 'Big Ring' (renamed)", Game.Show());

            // An empty map, so a stamp in paste mode is seen as new cells.
            Game.Run("click \"BACK TO MAP\"");
            Ensure("MAP", "\"NEW (EMPTY)\"");
            // Loading a part closes the overlay and enters paste mode without painting. One click
            // on the canvas then stamps all n cells onto the empty map.
            Game.Run("click \"NEW (EMPTY)\"", "click \"STRUCTURES & PARTS\"", "click map-builder-part-row", "click \"LOAD INTO CLIPBOARD\"");
            shown = Game.Show();
            Assert.Contains($"Loaded part 'Big Ring' ({n} cells) and entered paste mode", shown);
            Assert.DoesNotContain("BACK TO MAP", shown);
            Assert.Equal(0, Stat("CELLS"));
            canvas = Game.N<HexCanvas>();
            Game.Run($"press {canvas} 960 540", $"release {canvas} 960 540");
            Assert.Equal(n, Stat("CELLS"));

            Game.Run("click \"STRUCTURES & PARTS\"", "click map-builder-part-row", "click \"DELETE\"");
            Assert.False(File.Exists(file));
            Assert.Contains("Label \"0 SAVED PARTS\"", Game.Show());
        }

        [Fact]
        public void J24_ExportFormHintsStagesAndExportLiveInContractsAndYourExports()
        {
            Game.OpenBuilder();
            FreshMap();
            Ensure("PALETTE", "\"Purple\"");
            int canvas = Game.N<HexCanvas>();
            Game.Run("click \"Blue\"", $"drag {canvas} 900 500 1000 500", "click \"STRUCTURES & PARTS\"", "click \"EXPORT\"");
            while (Game.Show().Contains("Button \"×\"")) Game.Run("click \"×\"");
            Assert.Contains("Removed the last stage; export needs at least one (ADD STAGE).", Game.Show());
            Game.Run("click \"ADD STAGE\"", "click \"ADD STAGE\"");

            // Every stage field but the colour (set by the swatches) has its own text field.
            for (int f = 1; f < 12; f++)
                Assert.Contains($"Label \"{((string)Traverse.Create(BandField(f)).Field("Label").GetValue()).ToUpperInvariant()}\"", Game.Show());

            int id = Field("Contract ID");
            // The ID is checked as typed: only a-z, 0-9 and _ are allowed, and no game structure's
            // ID. Mixed case is accepted and saved in lowercase.
            Game.Run($"type {id} Bad Id!");
            Assert.Contains("Only letters a-z, digits 0-9 and _ are allowed", Game.Show());
            Game.Run($"type {id} Bloom");
            Assert.Contains("The game structure 'Bloom' already uses this ID", Game.Show());
            Game.Run($"type {id} My_Ring", $"type {Field("Display name")} My Ring", $"type {Field("Starting money")} 750");
            Assert.Contains("Saved in lowercase as 'my_ring'. Writes my_ring.json and my_ring_cells.json.", Game.Show());

            int k = 0;
            // The third Blue button is stage 2's swatch, after the palette and stage 1, giving
            // stage 2 layer 2. The hint then reports the map's Blue cells.
            Game.Run($"click {Game.N<Button>(b => b.text == "Blue" && ++k == 3)}");   // palette, stage 1, stage 2
            Assert.Contains("cells on this map are Blue.", Game.Show());
            int explosive = Field("EXPLOSIVE", 2);
            // A bad stage value shows an inline error, and export refuses, naming the stage and
            // field, until the value is valid.
            Game.Run($"type {explosive} x");
            Assert.Contains("Label \"Must be a whole number of 0 or more.\"", Game.Show());
            Game.Run("click \"EXPORT AS STRUCTURE\"");
            Assert.Contains("Stage 2: Explosive must be a whole number of 0 or more.", Game.Show());
            Game.Run($"type {explosive} 2", "click \"EXPORT AS STRUCTURE\"");

            string dir = Path.Combine(Game.PluginDir, "content", "structures");
            Assert.Matches(@"Exported structure 'my_ring' \(\d+ cells, 2 stages\)", Game.Show());
            var def = JObject.Parse(File.ReadAllText(Path.Combine(dir, "my_ring.json")));
            Assert.Equal("My Ring", (string)def["display_name"]);
            Assert.Equal(750, (int)def["starting_money"]);
            // bands[1] is stage 2, with the layer from the swatch and explosive 2.
            Assert.Equal(2, (int)def["bands"][1]["layer"]);
            Assert.Equal(2, (int)def["bands"][1]["explosive"]);
            var cells = MegastructureData.FromJson(File.ReadAllText(Path.Combine(dir, "my_ring_cells.json")));
            // The cells file holds every map cell, including the Blue cells painted earlier.
            Assert.Equal(Stat("CELLS"), cells.count);
            Assert.Contains(cells.layer, l => l == 2);
            // Once exported, the form warns that the next export overwrites it.
            Assert.Contains("Exporting overwrites your existing export 'my_ring'.", Game.Show());
            Game.Run("click \"EXPORT AS STRUCTURE\"");
            Assert.Contains("Overwrote structure 'my_ring'", Game.Show());

            Game.Run("click \"STRUCTURES\"");
            string list = Game.Show();
            // MY RING must fall between the YOUR EXPORTS and GAME STRUCTURES headings.
            Assert.InRange(list.IndexOf("Label \"MY RING\""), list.IndexOf("YOUR EXPORTS"), list.IndexOf("GAME STRUCTURES"));
            Game.Run("click CLOSE", "click \"CONTRACTS\"");
            Assert.Contains("Button \"MY RING\"", Game.Show());
        }

        // ---- the rules they rest on ----

        [Fact]
        public void ExportStructure_RefusesAnIdEndingInCellsAndSaysWhenTheFrameworkSkipsTheExport()
        {
            Game.OpenBuilder();
            FreshMap();
            // _bands is reset to one default band, so stages left by other cases cannot block the
            // export.
            var bands = (List<string[]>)AccessTools.Field(typeof(MapBuilderScreen), "_bands").GetValue(null);
            bands.Clear();
            bands.Add((string[])Call("DefaultBand"));
            Game.Run("click \"STRUCTURES & PARTS\"", "click \"EXPORT\"");
            Game.Run($"type {Field("Starting money")} 500");
            int id = Field("Contract ID");
            Game.Run($"type {id} ring", "click \"EXPORT AS STRUCTURE\"");
            Assert.Contains("It's already live in the Contracts list.", Game.Show());
            // The cells file of "ring" is kept aside. The refused "ring_cells" export, whose
            // manifest would be named ring_cells.json, must leave it untouched.
            string cells = Path.Combine(Game.PluginDir, "content", "structures", "ring_cells.json"), before = File.ReadAllText(cells);

            Game.Run($"type {id} ring_cells");
            Assert.Contains("Label \"Can't end in _cells", Game.Show());
            Game.Run("click \"EXPORT AS STRUCTURE\"");
            Assert.Equal(before, File.ReadAllText(cells));
            Assert.Contains("The ID can't end in _cells", Game.Show());

            // A game ID still exports to disk, but without the "already live" note, since the
            // framework skips exports whose ID the game holds.
            Game.Run($"type {id} bloom", "click \"EXPORT AS STRUCTURE\"");
            Assert.Contains("Exported structure 'bloom'", Game.Show());
            Assert.DoesNotContain("It's already live", Game.Show());
        }

        [Theory]
        [InlineData("{\"cells\": []}", "no \"cells\" array")]
        [InlineData("{\"cells\": [3]}", "cells[0] is not an object")]
        [InlineData("{\"cells\": [{\"q\": 1.0, \"r\": 0, \"cell\": null}]}", "whole-number \"q\" and \"r\"")]
        [InlineData("{\"cells\": [{\"q\": 0, \"r\": 0, \"cell\": null}, {\"q\": 0, \"r\": 0, \"cell\": null}]}", "cells[1] repeats offset q 0 r 0")]
        [InlineData("{\"cells\": [{\"q\": 0, \"r\": 0}]}", "has no \"cell\"")]
        [InlineData("{\"cells\": [{\"q\": 0, \"r\": 0, \"cell\": 1}]}", "must be an object or null")]
        [InlineData("{\"cells\": [{\"q\": 0, \"r\": 0, \"cell\": {\"layer\": 256}}]}", "layer must be a whole number from 1 to 5")]
        [InlineData("{\"cells\": [{\"q\": 0, \"r\": 0, \"cell\": {\"layer\": 2, \"tile\": 7}}]}", "tile must be a string")]
        public void ReadPart_RefusesMalformedEntriesWithTheReason(string json, string reason)
        {
            // A bad part file makes ReadPart throw InvalidDataException whose message gives the
            // reason. An empty cells array counts as none, and q and r must be whole numbers, so
            // 1.0 fails. Offsets may not repeat, cell must be present and be an object or null,
            // layer runs 1 to 5, and tile must be a string.
            string path = Path.Combine(Path.GetTempPath(), "gb_part_bad.json");
            File.WriteAllText(path, json);
            // The second argument is the out name, not read here.
            var e = Assert.Throws<InvalidDataException>(() => Call("ReadPart", path, null));
            Assert.Contains(reason, e.Message);
        }

        [Fact]
        public void ReadPart_BlankNameFallsBackToFileNameAndEmptyOrTilelessCellsRead()
        {
            string path = Path.Combine(Path.GetTempPath(), "gb_part_ok.json");
            // A blank name, a null cell and an empty tile are all accepted.
            File.WriteAllText(path, "{\"name\": \"  \", \"cells\": [{\"q\": 0, \"r\": 0, \"cell\": null}, {\"q\": -1, \"r\": 2, \"cell\": {\"layer\": 5, \"tile\": \"\"}}]}");
            var args = new object[] { path, null };
            var clip = ((IList)Call("ReadPart", args)).Cast<object>().Select(c => (SandboxMap.Cell?)Traverse.Create(c).Field("Cell").GetValue()).ToList();
            // The whitespace-only name falls back to the file name without its extension.
            Assert.Equal("gb_part_ok", args[1]);
            Assert.Null(clip[0]);
            Assert.Equal(5, clip[1].Value.layer);
            // An empty tile reads as plain "substrate".
            Assert.Equal("substrate", clip[1].Value.tile);
        }

        [Theory]
        [InlineData("Little Ring", "little_ring")]
        [InlineData("  --Crypt, No. 7!--  ", "crypt_no_7")]
        [InlineData("!!! ???", null)]
        [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa bbbb", "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa")]
        public void PartFileId_FoldsTheNameToAFileId(string name, string id)
        {
            // PartFileId lowercases the name, turns each run of other characters into one
            // underscore and trims underscores from the ends, so "  --Crypt, No. 7!--  " becomes
            // crypt_no_7. A name with no letters or digits gives null. The long name is cut so the
            // space and "bbbb" are lost, with no trailing underscore left.
            Assert.Equal(id, Call("PartFileId", name));
        }

        [Theory]
        [InlineData(0, " 5 ", true)]
        [InlineData(0, "6", false)]
        [InlineData(1, "0.5", true)]
        [InlineData(1, "1.01", false)]
        [InlineData(1, "0,5", false)]
        [InlineData(1, "NaN", false)]
        [InlineData(2, "2147483648", false)]
        [InlineData(3, "-1", false)]
        [InlineData(11, null, false)]
        [InlineData(11, "6", false)]
        public void BandValueValid_KeepsEachFieldInItsRange(int field, string raw, bool valid)
        {
            // Field 0 accepts " 5 " after trimming but rejects 6. Field 1 takes 0.5 but not 1.01,
            // a comma decimal or NaN. Field 2 rejects one past int.MaxValue, field 3 rejects −1,
            // and field 11 rejects both null and 6.
            Assert.Equal(valid, Call("BandValueValid", BandField(field), raw));
        }

        [Fact]
        public void BandsToJson_TypesEachFieldAndAnEmptyListGivesAnEmptyArray()
        {
            var bands = (List<string[]>)AccessTools.Field(typeof(MapBuilderScreen), "_bands").GetValue(null);
            var defaults = (string[])Call("DefaultBand");
            var good = (string[])defaults.Clone();
            // The values keep their spaces, so BandsToJson must trim " 3 ".
            good[0] = " 3 "; good[1] = "0.25"; good[7] = "4";
            bands.Clear();
            bands.Add(good);

            var args = new object[] { null };
            // args[0] receives the out error, which stays null when every value is valid.
            var json = (JArray)Call("BandsToJson", args);
            Assert.Null(args[0]);
            Assert.Equal(JTokenType.Integer, json[0]["layer"].Type);
            Assert.Equal(3, (int)json[0]["layer"]);
            // Each field is written with its own JSON type, layer as Integer and outer_frac as
            // Float, and all 12 fields appear.
            Assert.Equal(JTokenType.Float, json[0]["outer_frac"].Type);
            Assert.Equal(0.25f, (float)json[0]["outer_frac"]);
            Assert.Equal(4, (int)json[0]["explosive"]);
            Assert.Equal(12, ((JObject)json[0]).Count);

            bands.Clear();
            // An empty band list gives an empty array and still no error.
            Assert.Empty((JArray)Call("BandsToJson", args));
            Assert.Null(args[0]);
            // A default band is put back because _bands is static and other cases read it.
            bands.Add(defaults);
        }
    }
}
