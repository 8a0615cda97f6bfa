/*
 * This is a BepInEx plugin with a hard dependency on the graveframework plugin. Awake publishes
 * the logger statically and sets the path of sandbox_map.json beside the plugin assembly. It then
 * applies every Harmony patch in this assembly. Update polls each frame for Ctrl plus the bound
 * toggle key.
 */
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using GraveyardOrbit;
using HarmonyLib;
using UnityEngine;

namespace GraveBuilder
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.raltara.graveframework", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.raltara.gravebuilder";
        public const string PluginName = "GraveBuilder";
        public const string PluginVersion = "1.3.0";

        internal static ManualLogSource Log;
        internal static string OverrideFilePath;

        private void Awake()
        {
            // Log is set before PatchAll, so patches that log never see it null.
            Log = Logger;

            string pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            OverrideFilePath = Path.Combine(pluginDir, "sandbox_map.json");

            Log.LogInfo($"Watching for sandbox map override at: {OverrideFilePath}");

            var harmony = new Harmony(PluginGuid);
            harmony.PatchAll();

            Log.LogInfo("Harmony patches applied — SandboxMap.ActiveOverride/ActivePath unlocked.");
            Log.LogInfo($"Hold Ctrl and press {ShortcutBindings.Get("toggle_builder")} to open/close the map builder.");
        }

        private void Update()
        {
            // Ctrl (either side) + the bound key toggles the map builder.
            KeyCode toggle = ShortcutBindings.Get("toggle_builder");
            // None means the action has no key bound, so there is nothing to check.
            if (toggle == KeyCode.None) return;
            // KeyDown is true only on the frame the key goes down, so holding the combination
            // toggles once.
            if ((In.KeyHeld(KeyCode.LeftControl) || In.KeyHeld(KeyCode.RightControl)) && In.KeyDown(toggle))
                MapBuilderScreen.Toggle();
        }
    }
}
