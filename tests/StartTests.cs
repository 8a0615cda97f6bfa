/*
 * Checks start-up and the title screen. The loader must bring in the framework before the builder
 * plugin, which logs where it watches for the sandbox map override and how to open the builder,
 * and Harmony must patch the menu build and the override getter. The MAP BUILDER button must be
 * added once to the main menu and must open the builder.
 */
using System.Linq;
using GraveyardOrbit;
using UnityEngine.UIElements;
using Xunit;

namespace GraveBuilder.Tests
{
    public class StartTests
    {
        [Fact]
        public void J1_LoaderLoadsFrameworkFirstThenPluginWhichPatchesAndLogs()
        {
            Game.Fresh();
            var log = Game.StartLog;
            int framework = log.FindIndex(l => l.Contains("Loading [GraveFramework"));
            int builder = log.FindIndex(l => l.Contains("Loading [GraveBuilder"));
            // Both lines must be found and the framework's must come first. A missing line gives
            // -1, which falls outside the range.
            Assert.InRange(framework, 0, builder - 1);
            Assert.Contains(log, l => l.StartsWith("[Info   :GraveBuilder] Watching for sandbox map override at: ") && l.EndsWith("sandbox_map.json"));
            Assert.Contains(log, l => l.Contains("Hold Ctrl and press M to open/close the map builder."));
            var patched = HarmonyLib.Harmony.GetAllPatchedMethods().ToList();
            Assert.Contains(patched, m => m.DeclaringType == typeof(MainMenuController) && m.Name == "BuildUI");
            Assert.Contains(patched, m => m.DeclaringType == typeof(SandboxMap) && m.Name == "get_ActiveOverride");
        }

        [Fact]
        public void J3_TitleButtonSitsAboveQuitOnceAndOpensTheBuilder()
        {
            var host = Game.Fresh();
            var menu = host.MainMenu;
            // BuildUI runs twice, so the single-button check shows that a second MAP BUILDER
            // button is never added.
            menu.BuildUI();
            menu.BuildUI();
            var root = Panel.Topmost().Single(p => p.document && p.document.gameObject.name == "MainMenu").document.rootVisualElement;
            var buttons = root.Query<Button>().ToList();
            var mb = Assert.Single(buttons, b => b.name == "MapBuilderBtn");
            var quit = root.Q<Button>("QuitBtn");
            // The builder button sits directly before Quit in the same parent.
            Assert.Equal(mb.parent.IndexOf(quit) - 1, mb.parent.IndexOf(mb));
            Assert.Equal("MAP BUILDER", mb.text);
            Assert.Equal("PAINT · SAVE · EXPORT", mb.Q<Label>().text);
            Assert.Contains("menu-item", mb.GetClasses());
            Assert.DoesNotContain("menu-item--on", mb.GetClasses());

            // Clicking the button opens the builder with its three panel headers shown.
            host.Run("click \"MAP BUILDER\"");
            Assert.True(MapBuilderScreen.IsOpen);
            string shown = host.Show();
            Assert.Contains("Button \"PALETTE\"", shown);
            Assert.Contains("Button \"TOOLS\"", shown);
            Assert.Contains("Button \"MAP\"", shown);
        }
    }
}
