using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using GameHost;
using UnityEngine.UIElements;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GraveBuilder.Tests
{
    /// The game as the host starts it (once per process: the loader loads each plug-in once),
    /// driven through the host's own commands.
    internal static class Game
    {
        public static readonly List<string> Log = new List<string>();
        /// What was logged while the host started the game.
        public static List<string> StartLog;
        private static Host _host;

        public static Host Host
        {
            get
            {
                if (_host == null)
                {
                    ManualLogSource.LogWritten += Log.Add;
                    _host = Host.Start();
                    StartLog = new List<string>(Log);
                }
                return _host;
            }
        }

        public static string PluginDir => Path.GetDirectoryName(typeof(Plugin).Assembly.Location);

        /// Runs host command lines; returns what they printed.
        public static string Run(params string[] lines) => string.Concat(lines.Select(l => Host.Run(l)));

        /// The builder closed, the title screen alone on top, and no saved files or bindings left.
        public static Host Fresh()
        {
            var h = Host;
            foreach (var p in Panel.Topmost().Where(p => p.document && p.document.gameObject.name != "MainMenu").ToList())
                UnityEngine.Object.Destroy(p.document.gameObject);
            h.Frame();
            foreach (var f in new[] { "sandbox_map.json", "shortcuts.json" })
                File.Delete(Path.Combine(PluginDir, f));
            foreach (var d in new[] { Path.Combine(PluginDir, "content"), Path.Combine(PluginDir, "parts") })
                if (Directory.Exists(d)) Directory.Delete(d, true);
            Game.ReloadBindings();
            GraveFramework.Plugin.ReloadAll();
            Log.Clear();
            return h;
        }

        /// The builder opened as a user opens it (Ctrl + the toggle key).
        public static Host OpenBuilder()
        {
            var h = Fresh();
            h.Run("key ctrl+m");
            Assert.True(MapBuilderScreen.IsOpen);
            return h;
        }

        /// The listing number of the first input element of type T that matches.
        public static int N<T>(Func<T, bool> match = null) where T : VisualElement
        {
            int n = Host.Number(v => v is T t && (match == null || match(t)));
            Assert.True(n > 0, "no such element on screen: " + typeof(T).Name);
            return n;
        }

        /// The listing number of the button whose text is exactly this.
        public static int Button(string text) => N<Button>(b => b.text == text);

        public static string Show(string word = null) => Host.Show(word);

        /// The builder's map.
        public static GraveyardOrbit.SandboxMap Map => HarmonyLib.Traverse.Create(typeof(MapBuilderScreen)).Field("_map").GetValue<GraveyardOrbit.SandboxMap>();

        /// A stat readout's number, e.g. Stat("CELLS").
        public static int Stat(string name) =>
            int.Parse(System.Text.RegularExpressions.Regex.Match(Show(name), "Labels \"" + name + "\" \"(\\d+)\"").Groups[1].Value);

        /// The screen point of a cell, from the open builder's canvas's own layout (the host has no layout).
        public static string At(int q, int r)
        {
            var canvas = HarmonyLib.Traverse.Create(HarmonyLib.Traverse.Create(typeof(MapBuilderScreen)).Field("_instance").GetValue()).Field("_canvas");
            canvas.Method("UpdateLayout").GetValue();
            var p = canvas.Method("AxialToLocal", q, r).GetValue<UnityEngine.Vector2>();
            return FormattableString.Invariant($"{p.x} {p.y}");
        }

        /// Drops the loaded shortcut bindings, so the next use reads shortcuts.json again (as a restart does).
        public static void ReloadBindings() => HarmonyLib.Traverse.Create(typeof(ShortcutBindings)).Field("_keys").SetValue(null);
    }
}
