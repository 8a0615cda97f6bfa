using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace GraveBuilder.Tests
{
    public class ToggleTests : System.IDisposable
    {
        public void Dispose() => Game.Fresh(); // no shortcuts.json left for the next start

        static bool BuilderOnScreen => Panel.Topmost().Any(p => p.document && p.document.gameObject.name == "MapBuilderScreen");

        [Fact]
        public void J2_CtrlMOpensClosesReopensOnTheSameMapCloseKeyClosesAndUnboundDoesNothing()
        {
            var h = Game.OpenBuilder();
            if (h.Number(v => v is Button b && b.text == "NEW (EMPTY)") == 0) h.Run("click MAP");
            h.Run("click \"NEW (EMPTY)\"");
            int canvas = Game.N<HexCanvas>();
            Game.Run($"press {canvas} 900 500", $"move {canvas} 960 500"); // a stroke still open
            h.Run("key ctrl+m");
            Assert.False(MapBuilderScreen.IsOpen);
            Assert.False(BuilderOnScreen);

            h.Run("key ctrl+m"); // at once, well inside the old 3 s guard
            Assert.True(MapBuilderScreen.IsOpen);
            string shown = Game.Show();
            Assert.Contains("Labels \"CELLS\" \"3\"", shown); // the stroke was committed on close
            Assert.Contains("Label \"New empty map: 0 cells (radius 24).\"", shown);
            h.Run("key ctrl+z"); // the stroke is one undo step
            Assert.Contains("Labels \"CELLS\" \"0\"", Game.Show("CELLS"));

            h.Run("click CLOSE");
            Assert.False(MapBuilderScreen.IsOpen);
            Assert.False(BuilderOnScreen);

            ShortcutBindings.Set("undo", KeyCode.M); // takes M: the toggle is left unbound
            h.Run("key ctrl+m");
            Assert.False(MapBuilderScreen.IsOpen);
        }
    }
}
