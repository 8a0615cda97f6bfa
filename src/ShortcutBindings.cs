using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using UnityEngine;

namespace GraveBuilder
{
    /// The rebindable Ctrl shortcuts: the action table, the current key of each, and their save
    /// file (shortcuts.json beside the plugin's DLL, as sandbox_map.json is), read on first use.
    internal static class ShortcutBindings
    {
        public static readonly ShortcutAction[] Actions =
        {
            new ShortcutAction("toggle_builder", "gravebuilder.shortcuts.action_toggle_builder", "Open / close the map builder", KeyCode.M),
            new ShortcutAction("undo", "gravebuilder.shortcuts.action_undo", "Undo", KeyCode.Z),
            new ShortcutAction("redo", "gravebuilder.shortcuts.action_redo", "Redo", KeyCode.Y),
            new ShortcutAction("copy", "gravebuilder.shortcuts.action_copy", "Copy", KeyCode.C),
            new ShortcutAction("cut", "gravebuilder.shortcuts.action_cut", "Cut", KeyCode.X),
            new ShortcutAction("paste", "gravebuilder.shortcuts.action_paste", "Paste", KeyCode.V),
        };

        private static Dictionary<string, KeyCode> _keys;

        private static string FilePath =>
            Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "shortcuts.json");

        /// The key bound to the action; KeyCode.None when unbound or unknown.
        public static KeyCode Get(string id)
        {
            return Keys.TryGetValue(id, out KeyCode key) ? key : KeyCode.None;
        }

        /// Binds the key to the action; any other action holding that key becomes unbound.
        public static void Set(string id, KeyCode key)
        {
            if (key != KeyCode.None)
                foreach (ShortcutAction a in Actions)
                    if (a.Id != id && Get(a.Id) == key) Keys[a.Id] = KeyCode.None;
            Keys[id] = key;
            Save();
        }

        /// The id of the action holding the key, or null.
        public static string BoundTo(KeyCode key)
        {
            if (key == KeyCode.None) return null;
            foreach (ShortcutAction a in Actions)
                if (Get(a.Id) == key) return a.Id;
            return null;
        }

        /// Letters, digits and F1-F12 can be bound; modifiers, Escape, mouse buttons and None can't.
        public static bool IsBindable(KeyCode key)
        {
            return (key >= KeyCode.A && key <= KeyCode.Z)
                || (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9)
                || (key >= KeyCode.F1 && key <= KeyCode.F12);
        }

        public static void ResetAll()
        {
            foreach (ShortcutAction a in Actions) Keys[a.Id] = a.Default;
            Save();
        }

        /// "Z", "1" for Alpha1, "F5"; a dash for None.
        public static string KeyText(KeyCode key)
        {
            if (key == KeyCode.None) return "—";
            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9) return (key - KeyCode.Alpha0).ToString();
            return key.ToString();
        }

        /// "Ctrl+Z"; null when the action is unbound.
        public static string ComboText(string id)
        {
            KeyCode key = Get(id);
            return key == KeyCode.None ? null : "Ctrl+" + KeyText(key);
        }

        private static Dictionary<string, KeyCode> Keys => _keys ??= Load();

        private static Dictionary<string, KeyCode> Load()
        {
            var keys = new Dictionary<string, KeyCode>();
            foreach (ShortcutAction a in Actions) keys[a.Id] = a.Default;
            if (!File.Exists(FilePath)) return keys;
            try
            {
                var saved = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FilePath));
                foreach (ShortcutAction a in Actions)
                    if (saved != null && saved.TryGetValue(a.Id, out string name) && Enum.TryParse(name, out KeyCode key))
                        keys[a.Id] = key;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"MapBuilder: couldn't read {FilePath} ({e.Message}); using the default shortcuts.");
                foreach (ShortcutAction a in Actions) keys[a.Id] = a.Default;
            }
            return keys;
        }

        private static void Save()
        {
            var saved = new Dictionary<string, string>();
            foreach (ShortcutAction a in Actions) saved[a.Id] = Get(a.Id).ToString();
            try { File.WriteAllText(FilePath, JsonConvert.SerializeObject(saved, Formatting.Indented)); }
            catch (Exception e) { Plugin.Log.LogWarning($"MapBuilder: couldn't save {FilePath}: {e.Message}"); }
        }
    }
}
