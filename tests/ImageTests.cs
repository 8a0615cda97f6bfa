using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using GraveyardOrbit;
using GraveyardOrbit.UI;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static GraveBuilder.Tests.Game;

namespace GraveBuilder.Tests
{
    /// J23: the library's IMAGE tab, on PNGs the tests write.
    public class ImageTests
    {
        private static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "gravebuilder-image-tests")).FullName;

        /// A minimal RGBA PNG encoder (one IDAT, filter 0 on every row).
        private static string Png(string name, int w, int h, Func<int, int, (byte r, byte g, byte b, byte a)> px)
        {
            var raw = new MemoryStream();
            for (int y = 0; y < h; y++)
            {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++) { var p = px(x, y); raw.Write(new[] { p.r, p.g, p.b, p.a }); }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) raw.WriteTo(zs);
            var file = new MemoryStream();
            file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            void Chunk(string type, byte[] data)
            {
                var td = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
                uint c = ~0u;
                foreach (byte b in td) { c ^= b; for (int k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320u & (uint)-(int)(c & 1)); }
                file.Write(BigEndian((uint)data.Length)); file.Write(td); file.Write(BigEndian(~c));
            }
            Chunk("IHDR", BigEndian((uint)w).Concat(BigEndian((uint)h)).Concat(new byte[] { 8, 6, 0, 0, 0 }).ToArray());
            Chunk("IDAT", z.ToArray());
            Chunk("IEND", new byte[0]);
            string path = Path.Combine(Dir, name);
            File.WriteAllBytes(path, file.ToArray());
            return path;
        }

        private static byte[] BigEndian(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };


        /// The IMAGE tab's text field under this label.
        private static int Field(string label) => Game.N<TextField>(t => t.parent.Children().OfType<Label>().Any(l => l.text == label));

        /// One segment of an option switch (COLOURS, DITHER, INVERT).
        private static int Segment(string caption, string text) =>
            Game.N<Label>(l => l.text == text && l.parent?.parent?.Children().OfType<Label>().FirstOrDefault()?.text == caption);

        /// The builder opened on the library's IMAGE tab, PALETTE with DITHER OFF.
        private static void OpenImageTab()
        {
            Game.OpenBuilder();
            Game.Run("click \"STRUCTURES & PARTS\"", "click IMAGE");
            Game.Run($"click {Segment("COLOURS", "PALETTE")}");
            Game.Run($"click {Segment("DITHER", "OFF")}");
        }

        [Fact]
        public void J23_ImageTabPreviewsAQuotedPathAndLoadImageReplacesTheMapUndoably()
        {
            // Left half blue, right half gold, a dark band along the bottom, the top quarter transparent.
            string path = Png("halves.png", 64, 32, (x, y) =>
                y < 8 ? ((byte)0, (byte)0, (byte)0, (byte)0)
                : y >= 28 ? ((byte)30, (byte)30, (byte)30, (byte)255)
                : x < 32 ? ((byte)60, (byte)150, (byte)250, (byte)255) : ((byte)250, (byte)200, (byte)50, (byte)255));
            OpenImageTab();
            var before = Map.cells.ToDictionary(kv => kv.Key, kv => kv.Value.layer);
            Game.Run($"type {Field("Max grid size")} 20", $"type {Field("Alpha threshold")} 16", $"type {Field("Image path")}  \"{path}\" ");

            string preview = Game.Show("cells · ");
            Assert.Matches(@"\n\s+VisualElement image \d+x\d+\n", Game.Show());
            Game.Run("click \"LOAD IMAGE\"");
            var map = Map;
            Assert.Contains($"Label \"{map.cells.Count} cells · halves.png\"", preview);
            Assert.DoesNotContain("BACK TO MAP", Game.Show());
            // 20x11 grid: the top three rows are transparent, so fewer cells than the whole grid.
            Assert.InRange(map.cells.Count, 120, 200);
            Assert.Equal(new byte[] { 1, 2, 4 }, map.cells.Values.Select(c => c.layer).Distinct().OrderBy(l => l));
            float X(Vector2Int k) => k.x + k.y / 2f;
            var rows = map.cells.Keys.Where(k => map.cells[k].layer != 1).ToList();
            Assert.All(rows.Where(k => X(k) < -1.5f), k => Assert.Equal(2, map.cells[k].layer));
            Assert.All(rows.Where(k => X(k) > 1.5f), k => Assert.Equal(4, map.cells[k].layer));
            int darkRow = map.cells.Keys.Max(k => k.y);
            Assert.All(map.cells.Keys.Where(k => k.y == darkRow), k => Assert.Equal(1, map.cells[k].layer));

            Game.Run("key ctrl+z");
            Assert.Equal(before, Map.cells.ToDictionary(kv => kv.Key, kv => kv.Value.layer));
        }

        /// The preview's caption or message for the fields typed: the grid keeps the image's aspect
        /// (longer side = the size; hex rows 1.5 apart, columns 1.71875), cells whose alpha is under
        /// the threshold drop out (0 keeps even fully transparent ones), and each wrong input is said.
        [Theory]
        [InlineData("wide", "80", "16", "4000 cells · ")]          // 550x300 -> 80x50
        [InlineData("half", "10", "241", "90 cells · ")]           // alpha 241 everywhere, 40x40 -> 9x10: at the threshold is kept
        [InlineData("half", "10", "242", "produced no cells: every pixel is below the alpha threshold (242)")]
        [InlineData("clear", "10", "0", "90 cells · ")]
        [InlineData("half", "abc", "16", "Enter a whole number for Max grid size and Alpha threshold")]
        [InlineData("missing", "10", "16", "No file at '")]
        [InlineData("text", "10", "16", "'text.png' couldn't be read as an image.")]
        public void Preview_ShowsTheCellCountOrSaysWhatIsWrong(string image, string size, string alpha, string expected)
        {
            string path = image switch
            {
                "wide" => Png("wide.png", 550, 300, (x, y) => (200, 90, 40, 255)),
                "half" => Png("half.png", 40, 40, (x, y) => (60, 150, 250, 241)),
                "clear" => Png("clear.png", 40, 40, (x, y) => (0, 0, 0, 0)),
                "missing" => Path.Combine(Dir, "missing.png"),
                _ => Path.Combine(Dir, "text.png"),
            };
            if (image == "text") File.WriteAllText(path, "not an image\n");
            OpenImageTab();
            Game.Run($"type {Field("Image path")} {path}", $"type {Field("Max grid size")} {size}", $"type {Field("Alpha threshold")} {alpha}");
            Assert.Contains(expected, Game.Show());
        }

        /// Palette recipe: dark (V < 0.18) or greyish (S < 0.15) pixels are grey (1) whatever
        /// their hue; the rest take the nearest substrate colour by redmean distance.
        [Theory]
        [InlineData(40, 30, 45, 1)]     // saturated but dark (V 0.176)
        [InlineData(200, 180, 180, 1)]  // bright but dull (S 0.10)
        [InlineData(255, 0, 0, 3)]      // red: pink is nearer than gold
        public void ClassifyImagePixel_DullOrDarkIsGreyElseNearestColour(int r, int g, int b, int layer)
        {
            Color[] palette = { Color.black, Color.black, ColourTokens.BlueColor, ColourTokens.PinkColor, ColourTokens.GoldColor, ColourTokens.PurpleColor };
            Assert.Equal(layer, AccessTools.Method(typeof(MapBuilderScreen), "ClassifyImagePixel").Invoke(null, new object[] { (float)r, (float)g, (float)b, palette }));
        }

        /// Luminance recipe: lumas are stretched between the 1% and 99% levels, then split into five
        /// steps, brightest = 1 (INVERT flips); a flat image isn't stretched; gaps stay 0.
        /// Values are "luma*count" lists; -1 is a gap.
        [Theory]
        [InlineData("100,110,120,130,140,150", false, "5,4,3,3,2,1")]
        [InlineData("100,110,120,130,140,150", true, "1,2,3,3,4,5")]
        [InlineData("200*3,-1", false, "2*3,0")]
        [InlineData("0,100*50,150*50", false, "5,5*50,1*50")]  // the 1% trim: one dark speck doesn't set the low end
        public void LuminanceLayers_StretchSplitsIntoFiveStepsAndInvertFlips(string lumas, bool invert, string expected)
        {
            static List<int> Expand(string s) => s.Split(',').SelectMany(p => { var a = p.Split('*'); return Enumerable.Repeat(int.Parse(a[0]), a.Length > 1 ? int.Parse(a[1]) : 1); }).ToList();
            var l = Expand(lumas);
            var rgb = new float[1, l.Count, 3];
            var solid = new bool[1, l.Count];
            for (int i = 0; i < l.Count; i++) { solid[0, i] = l[i] >= 0; rgb[0, i, 0] = rgb[0, i, 1] = rgb[0, i, 2] = Math.Max(0, l[i]); }
            var layers = (int[,])AccessTools.Method(typeof(MapBuilderScreen), "LuminanceLayers").Invoke(null, new object[] { rgb, solid, l.Count, 1, invert });
            Assert.Equal(Expand(expected), Enumerable.Range(0, l.Count).Select(i => layers[0, i]).ToList());
        }

        /// LUMINANCE turns a light-to-dark ramp into layers 1 to 5 (INVERT flips it); PALETTE matches
        /// a flat colour between blue and purple to one of them, and DITHER mixes the two.
        [Fact]
        public void LuminanceInvertAndDitherChangeWhatLoadImageGives()
        {
            string ramp = Png("ramp.png", 50, 10, (x, y) => ((byte)(250 - 5 * x), (byte)(250 - 5 * x), (byte)(250 - 5 * x), (byte)255));
            string between = Png("between.png", 40, 40, (x, y) => (112, 126, 255, 255));
            (int, int) Ends() { var m = Map; var l = m.cells.Keys.OrderBy(k => k.x + k.y / 2f).ToList(); return (m.cells[l[0]].layer, m.cells[l[^1]].layer); }
            int[] Layers() => Map.cells.Values.Select(c => (int)c.layer).Distinct().OrderBy(l => l).ToArray();
            void Reopen(params Func<string>[] steps)
            {
                Game.Run("click \"STRUCTURES & PARTS\"", "click IMAGE");
                foreach (var step in steps) Game.Run(step());
                Game.Run("click \"LOAD IMAGE\"");
            }

            OpenImageTab();
            Game.Run($"type {Field("Max grid size")} 20", $"type {Field("Alpha threshold")} 16", $"type {Field("Image path")} {ramp}", $"click {Segment("COLOURS", "LUMINANCE")}");
            Game.Run($"click {Segment("INVERT", "OFF")}", "click \"LOAD IMAGE\"");
            Assert.Equal((1, 5), Ends());
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, Layers());
            Reopen(() => $"click {Segment("INVERT", "ON")}");
            Assert.Equal((5, 1), Ends());

            Reopen(() => $"click {Segment("INVERT", "OFF")}", () => $"click {Segment("COLOURS", "PALETTE")}", () => $"type {Field("Image path")} {between}");
            Assert.Equal(new[] { 2 }, Layers());
            Reopen(() => $"click {Segment("DITHER", "ON")}");
            Assert.Equal(new[] { 2, 5 }, Layers());
        }

        /// BROWSE… in the real host process: the dialog stand-in prompts and reads the next input
        /// line, which fills the path field and the preview; an empty line cancels and keeps it.
        [Fact]
        public void Browse_ThroughTheHostProcess_PathLineFillsTheFieldAndEmptyLineCancels()
        {
            string path = Png("browsed.png", 30, 20, (x, y) => (250, 90, 170, 255));
            string dir = Path.GetDirectoryName(typeof(GameHost.Host).Assembly.Location);
            var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            psi.ArgumentList.Add(Path.Combine(dir, "Host.dll"));
            using var p = Process.Start(psi);
            var err = p.StandardError.ReadToEndAsync();
            p.StandardInput.Write(string.Join("\n", "key ctrl+m", "click \"STRUCTURES & PARTS\"", "click IMAGE", "click BROWSE", path,
                "show TextField", "show \"cells · \"", "click BROWSE", "", "show TextField", "quit") + "\n");
            p.StandardInput.Close();
            var outp = p.StandardOutput.ReadToEndAsync();
            Assert.True(p.WaitForExit(60000), "the host did not quit");
            string text = outp.Result;
            Assert.Equal(2, text.Split("[open-file dialog] filter: Images (*.png;*.jpg;*.jpeg)").Length - 1);
            Assert.Equal(2, text.Split($"TextField \"{path}\"").Length - 1);
            Assert.Contains("cells · browsed.png", text);
            Assert.Contains($"start folder: {Dir}", text);
            Assert.DoesNotContain("unknown command", text);
        }
    }
}
