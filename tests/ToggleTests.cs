using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static GraveBuilder.Tests.Game;

namespace GraveBuilder.Tests
{
    public class ToggleTests : System.IDisposable
    {
        public void Dispose() => Game.Fresh(); // no shortcuts.json left for the next start

        /// Plain brush painting: the static modes other tests may have left on are switched off.
        internal static void PlainBrush()
        {
            foreach (var f in new[] { "_fillMode", "_lineMode", "_circleMode", "_selectMode", "_pasteMode" })
                HarmonyLib.Traverse.Create(typeof(MapBuilderScreen)).Field(f).SetValue(false);
        }


        static bool BuilderOnScreen => Panel.Topmost().Any(p => p.document && p.document.gameObject.name == "MapBuilderScreen");

        [Fact]
        public void J2_CtrlMOpensClosesReopensOnTheSameMapCloseKeyClosesAndUnboundDoesNothing()
        {
            PlainBrush();
            var h = Game.OpenBuilder();
            if (h.Number(v => v is Button b && b.text == "Grey") == 0) h.Run("click PALETTE");
            if (h.Number(v => v is Button b && b.text == "NEW (EMPTY)") == 0) h.Run("click MAP");
            h.Run("click Grey");
            h.Run("click \"NEW (EMPTY)\"");
            int canvas = Game.N<HexCanvas>();
            Game.Run($"press {canvas} 900 500", $"move {canvas} 960 500"); // a stroke still open
            int painted = Stat("CELLS");
            Assert.True(painted > 0);
            h.Run("key ctrl+m");
            Assert.False(MapBuilderScreen.IsOpen);
            Assert.False(BuilderOnScreen);

            h.Run("key ctrl+m"); // at once, well inside the old 3 s guard
            Assert.True(MapBuilderScreen.IsOpen);
            Assert.Equal(painted, Stat("CELLS"));
            Assert.Contains("Label \"New empty map: 0 cells", Game.Show()); // the last status
            h.Run("key ctrl+z"); // the stroke was committed on close as one undo step
            Assert.Equal(0, Stat("CELLS"));

            h.Run("click CLOSE");
            Assert.False(MapBuilderScreen.IsOpen);
            Assert.False(BuilderOnScreen);

            ShortcutBindings.Set("undo", KeyCode.M); // takes M: the toggle is left unbound
            h.Run("key ctrl+m");
            Assert.False(MapBuilderScreen.IsOpen);
        }
    }
}
