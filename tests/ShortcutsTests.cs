/*
 * Checks the rebindable builder shortcuts: the key cells in the settings modal, the builder's use
 * of a rebound key, which keys may be bound and how they are written, and how bindings are saved
 * to and reloaded from shortcuts.json. Binding a key that another action already holds takes it
 * from that action, which is left unbound and drawn with the Marker edge. xUnit disposes each test
 * class instance after its test, so every test ends with a fresh start.
 */
using System.IO;
using System.Linq;
using GraveyardOrbit.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace GraveBuilder.Tests
{
    public class ShortcutsTests : System.IDisposable
    {
        public void Dispose() => Game.Fresh(); // no shortcuts.json left for the next start

        /// <summary>
        /// The string form of the stroke colour a key cell's frame gets once another action has
        /// taken its key.
        /// </summary>
        static readonly string Marker = new Color32(255, 196, 112, 255).ToString(); // the "key cleared" edge

        /// What a key cell shows: its visible labels ("CTRL + K", "PRESS A KEY", or "" for the dash).
        static string Shown(VisualElement cell) => string.Join(" ", cell.Query<Label>().ToList()
            .Where(l => { for (VisualElement v = l; v != cell; v = v.parent) if (v.style.display.value == DisplayStyle.None) return false; return true; })
            .Select(l => l.text));

        /// <summary>
        /// StrokeColor is cast to Color32 before ToString, so it compares with Marker in the same
        /// form.
        /// </summary>
        static string Edge(VisualElement cell) => ((Color32)cell.Q<SlabFrame>().StrokeColor).ToString();

        [Fact]
        public void J5_RebindStealsCancelsIgnoresUnbindableResetsAndHidesOnTheSecondTab()
        {
            var h = Game.Fresh();
            h.Run("click SETTINGS");
            var modal = Panel.Topmost().First().document;
            var section = modal.rootVisualElement.Q("gravebuilder-shortcuts");
            // The key cells are the section's buttons with empty text, because their content lives
            // in child labels. Their order follows the six actions whose defaults are listed next.
            var cells = section.Query<Button>().ToList().Where(b => b.text == "").ToList();
            void Click(int i) => h.Run($"click {h.Number(v => v == cells[i])}");
            var defaults = new[] { "CTRL + M", "CTRL + Z", "CTRL + Y", "CTRL + C", "CTRL + X", "CTRL + V" };
            Assert.Equal(defaults, cells.Select(Shown));

            // Clicking a cell starts listening. F13 lies past the bindable F-keys, so it is
            // ignored, and Escape stops listening without closing the modal.
            Click(1);
            Assert.Equal("PRESS A KEY", Shown(cells[1]));
            h.Run("key f13"); // can't be bound: still listening
            Assert.Equal("PRESS A KEY", Shown(cells[1]));
            h.Run("key escape"); // cancels; the modal stays
            Assert.Equal("CTRL + Z", Shown(cells[1]));
            Assert.Contains(Panel.Topmost(), p => p.document == modal);

            // Binding Y to undo takes it from redo. Redo becomes unbound, its cell shows the dash
            // as empty text, and the cell gets the Marker edge.
            Click(1);
            h.Run("key y"); // redo's key
            Assert.Equal("CTRL + Y", Shown(cells[1]));
            Assert.Equal("", Shown(cells[2]));
            Assert.Equal(Marker, Edge(cells[2]));
            Assert.Equal(KeyCode.None, ShortcutBindings.Get("redo"));

            // Listening ends on a press outside the cell, so the K that follows changes nothing.
            Click(3);
            Game.Run("press \"SettingsModal\" 5 5", "key k"); // a press elsewhere ended listening
            Assert.Equal("CTRL + C", Shown(cells[3]));

            // The shortcut section is shown only on the KEYBOARD tab.
            h.Run("click CONTROLLER");
            Assert.DoesNotContain("MAP BUILDER SHORTCUTS", Game.Show());
            h.Run("click KEYBOARD");
            Assert.Contains("MAP BUILDER SHORTCUTS", Game.Show());

            // RESET SHORTCUTS restores all six defaults and clears the Marker edge from redo's
            // cell.
            h.Run("click \"RESET SHORTCUTS\"");
            Assert.Equal(defaults, cells.Select(Shown));
            Assert.NotEqual(Marker, Edge(cells[2]));

            // When the modal is destroyed while listening, the cell shows its key again after the
            // next frame instead of PRESS A KEY.
            Click(4);
            Object.Destroy(modal.gameObject); // the modal closes while listening
            h.Frame();
            Assert.Equal("CTRL + X", Shown(cells[4]));
        }

        [Fact]
        public void BuilderUsesTheReboundUndoKey()
        {
            ToggleTests.PlainBrush();
            var h = Game.OpenBuilder();
            if (h.Number(v => v is Button b && b.text == "NEW (FILLED)") == 0) h.Run("click MAP");
            h.Run("click \"NEW (FILLED)\"");
            // Undo is moved to K in code. The right drag then erases cells, so undo has something
            // to restore.
            ShortcutBindings.Set("undo", KeyCode.K);
            int full = Game.Stat("CELLS");
            int canvas = Game.N<HexCanvas>();
            h.Run($"drag {canvas} 900 500 1000 500 right");
            int erased = Game.Stat("CELLS");
            Assert.True(erased < full);

            // Ctrl+Z now does nothing, so the count stays at its erased value, while Ctrl+K brings
            // back the full count.
            h.Run("key ctrl+z"); // Z is no longer bound
            Assert.Equal(erased, Game.Stat("CELLS"));
            h.Run("key ctrl+k");
            Assert.Equal(full, Game.Stat("CELLS"));
        }

        [Theory]
        [InlineData(KeyCode.Z, true, "Z")]          // the last letter
        [InlineData(KeyCode.Alpha9, true, "9")]     // the last digit, shown as the digit
        [InlineData(KeyCode.F12, true, "F12")]      // the last F-key (F13 is refused in J5's test)
        [InlineData(KeyCode.Colon, false, "Colon")] // just past the digits
        [InlineData(KeyCode.None, false, "—")]
        public void KeysThatCanBeBoundAndTheirText(KeyCode key, bool bindable, string text)
        {
            // The rows mark the edges of the bindable range: Z, Alpha9 and F12 pass, and Colon,
            // just after the digits, fails. A digit is written as the digit itself and None as a
            // dash.
            Assert.Equal(bindable, ShortcutBindings.IsBindable(key));
            Assert.Equal(text, ShortcutBindings.KeyText(key));
        }

        [Fact]
        public void SetStealsAndSavesAReloadKeepsThemAndABadFileGivesDefaults()
        {
            Game.Fresh();
            string file = Path.Combine(Game.PluginDir, "shortcuts.json");
            // Setting copy to V takes V from paste, which leaves paste unbound and makes ComboText
            // report null. Setting copy to V a second time changes nothing.
            ShortcutBindings.Set("copy", KeyCode.V);
            ShortcutBindings.Set("copy", KeyCode.V); // its own key again: nothing else changes
            Assert.Equal(KeyCode.None, ShortcutBindings.Get("paste"));
            Assert.Equal("copy", ShortcutBindings.BoundTo(KeyCode.V));
            Assert.Null(ShortcutBindings.ComboText("paste"));
            // Bindings survive a reload, and that includes paste staying unbound.
            Game.ReloadBindings(); // as a restart
            Assert.Equal(KeyCode.V, ShortcutBindings.Get("copy"));
            Assert.Equal(KeyCode.None, ShortcutBindings.Get("paste"));

            // A file naming only some actions applies the entries it can read. The unknown redo
            // key and the missing paste fall back to their defaults, Y and V.
            File.WriteAllText(file, "{\"undo\":\"K\",\"redo\":\"NoSuchKey\"}");
            Game.ReloadBindings();
            Assert.Equal(KeyCode.K, ShortcutBindings.Get("undo"));
            Assert.Equal(KeyCode.Y, ShortcutBindings.Get("redo"));
            Assert.Equal(KeyCode.V, ShortcutBindings.Get("paste"));

            // Unparseable JSON gives every action its default and writes a log line saying the
            // file couldn't be read.
            File.WriteAllText(file, "{ not json");
            Game.ReloadBindings();
            Assert.Equal(ShortcutBindings.Actions.Select(a => a.Default), ShortcutBindings.Actions.Select(a => ShortcutBindings.Get(a.Id)));
            Assert.Contains(Game.Log, l => l.Contains("couldn't read") && l.Contains("using the default shortcuts"));
        }
    }
}
