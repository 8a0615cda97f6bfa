// The stand-in game executable (the start): does the plug-in loader's part (loads the plug-ins
// in dependency order, each on its own GameObject) and the game's (the title screen, frames),
// and plays the player's keyboard, mouse and screen through typed command lines.
// The screen is 1920x1080 with no layout engine: every element covers the whole screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using GraveyardOrbit;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameHost
{
    public static class Program
    {
        public static int Main()
        {
            var host = Host.Start();
            Console.Out.Flush();
            var stdin = Console.OpenStandardInput();
            string line;
            while ((line = ReadLine(stdin)) != null)
            {
                if (line.Trim() == "quit") break;
                string output = host.Run(line);
                if (output.Length > 0) Console.Write(output);
                Console.Out.Flush();
                if (MainMenuController.QuitRequested) break;
            }
            return 0;
        }

        /// One line, read a byte at a time so a dialog can read the line after it; null at the end.
        private static string ReadLine(Stream s)
        {
            var bytes = new List<byte>();
            int b;
            while ((b = s.ReadByte()) >= 0 && b != '\n') bytes.Add((byte)b);
            if (b < 0 && bytes.Count == 0) return null;
            return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
        }
    }

    public sealed class Host
    {
        private static Host _started;
        /// The game's title screen.
        public MainMenuController MainMenu { get; private set; }
        private readonly List<VisualElement> _numbered = new List<VisualElement>();
        private readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
        private VisualElement _hovered;
        private int _pressedButtons;

        /// Starts the game once per process: the loader's plug-ins, then the title screen.
        public static Host Start()
        {
            if (_started != null) return _started;
            _started = new Host();
            string pluginDir = Path.GetDirectoryName(typeof(GraveBuilder.Plugin).Assembly.Location);
            Paths.PluginPath = pluginDir;
            new GameObject("FlowManager").AddComponent<FlowManager>();
            LoadPlugins(pluginDir);
            _started.MainMenu = new GameObject("MainMenu").AddComponent<MainMenuController>();
            _started.MainMenu.BuildUI();
            _started.Frame();
            return _started;
        }

        /// The loader: every plug-in class in the folder's assemblies, dependencies first; one
        /// whose hard dependency is missing is not loaded.
        private static void LoadPlugins(string dir)
        {
            var log = new ManualLogSource("BepInEx");
            var found = new Dictionary<string, Type>();
            // Only the top level of the folder is scanned here, whereas BepInEx also searches the
            // subfolders of its plugins folder.
            foreach (string dll in Directory.GetFiles(dir, "*.dll").OrderBy(p => p, StringComparer.Ordinal))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(dll).GetTypes(); }
                catch (Exception) { continue; }
                // A plug-in in a later assembly with the same GUID replaces the earlier one here.
                // BepInEx instead keeps only the highest version and logs that it skips the
                // others.
                foreach (var t in types)
                    if (typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() is BepInPlugin meta)
                        found[meta.GUID] = t;
            }
            var loaded = new HashSet<string>();
            var visiting = new HashSet<string>();
            void Load(string guid)
            {
                if (loaded.Contains(guid) || !visiting.Add(guid)) return;
                var type = found[guid];
                foreach (var dep in type.GetCustomAttributes<BepInDependency>())
                {
                    bool hard = (dep.Flags & BepInDependency.DependencyFlags.HardDependency) != 0;
                    if (found.ContainsKey(dep.DependencyGUID)) Load(dep.DependencyGUID);
                    // Only whether the dependency loaded is checked here, so its MinimumVersion is
                    // ignored. BepInEx also refuses a plug-in whose dependency is older than that
                    // version, and it honours BepInIncompatibility, which this loader does not
                    // read.
                    if (hard && !loaded.Contains(dep.DependencyGUID))
                    {
                        log.LogError($"Could not load [{type.GetCustomAttribute<BepInPlugin>().Name}] because it has a missing dependency: {dep.DependencyGUID}");
                        return;
                    }
                }
                var meta = type.GetCustomAttribute<BepInPlugin>();
                log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                // Each plug-in gets its own GameObject here, while BepInEx adds every plug-in
                // component to one shared manager object.
                new GameObject(meta.Name).AddComponent(type);
                loaded.Add(guid);
            }
            foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal).ToList()) Load(guid);
        }

        /// One game frame: Update and LateUpdate, due UI items, drawing, deferred Destroy calls.
        /// A frame after a typed command stands for the user's pause (a quarter second of UI
        /// time); `frames K` runs frames of 1/60 s.
        public void Frame(float seconds = 0.25f)
        {
            In.SetFrame(_held);
            MonoBehaviour.UpdateAll();
            Panel.RunFrame(seconds);
            UnityEngine.Object.EndOfFrame();
            // Keys are held for this frame only: released before the next command.
            _held.Clear();
            In.SetFrame(_held);
        }

        /// Runs one command line and a frame; returns what the command printed.
        public string Run(string line)
        {
            var outp = new StringBuilder();
            var args = Split(line);
            if (args.Count == 0) return "";
            try
            {
                switch (args[0])
                {
                    case "show": outp.Append(Show(args.Count > 1 ? string.Join(" ", args.Skip(1)) : null)); break;
                    case "click": Click(Element(args, 1), 1); break;
                    case "dclick": var d = Element(args, 1); Click(d, 1); Click(d, 2); break;
                    case "type": Type(Element(args, 1), System.Text.RegularExpressions.Regex.Match(line, @"^\s*type\s+(""[^""]*""|\S+)\s?(.*)$").Groups[2].Value); break;
                    case "slide": Slide(Element(args, 1), args[2]); break;
                    case "key": Key(args[1]); break;
                    case "press": Pointer<PointerDownEvent>(Element(args, 1), Pos(args, 2), ButtonArg(args, 4)); break;
                    case "move": Pointer<PointerMoveEvent>(Element(args, 1), Pos(args, 2), -1); break;
                    case "release": Pointer<PointerUpEvent>(Element(args, 1), Pos(args, 2), ButtonArg(args, 4)); break;
                    case "drag": Drag(Element(args, 1), Pos(args, 2), Pos(args, 4), ButtonArg(args, 6)); break;
                    case "wheel": Wheel(Element(args, 1), Pos(args, 2), float.Parse(args[4], CultureInfo.InvariantCulture)); break;
                    case "frames": for (int i = 1; i < int.Parse(args[1]); i++) Frame(1f / 60f); break;
                    default: return $"unknown command '{args[0]}' (show, click, dclick, type, slide, key, press, move, release, drag, wheel, frames, quit)\n";
                }
            }
            catch (HostError e) { outp.Append(e.Message).Append('\n'); }
            catch (Exception e) when (e is FormatException || e is ArgumentOutOfRangeException || e is IndexOutOfRangeException) { outp.Append($"bad arguments for '{args[0]}': {line}\n"); }
            Frame();
            return outp.ToString();
        }

        private sealed class HostError : Exception { public HostError(string m) : base(m) { } }

        private static List<string> Split(string line)
        {
            var list = new List<string>();
            var cur = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line)
            {
                if (c == '"') { quoted = !quoted; any = true; }
                else if (char.IsWhiteSpace(c) && !quoted) { if (any) list.Add(cur.ToString()); cur.Clear(); any = false; }
                else { cur.Append(c); any = true; }
            }
            if (any) list.Add(cur.ToString());
            return list;
        }

        // ---- the screen ---------------------------------------------------------------------

        /// The visible UI of every open document, topmost first; input-taking elements numbered.
        public string Show(string word = null)
        {
            var sb = new StringBuilder();
            _numbered.Clear();
            foreach (var panel in Panel.Topmost())
            {
                var doc = panel.document;
                sb.Append($"== {(doc ? doc.gameObject.name : "panel")} (order {panel.sortingOrder})\n");
                foreach (var ve in panel.visualTree.Children()) List(ve, 1, word, sb);
            }
            return sb.ToString();
        }

        private void List(VisualElement ve, int depth, string word, StringBuilder sb)
        {
            if (Hidden(ve) || ve is Scroller) return;
            string desc = Describe(ve);
            bool input = TakesInput(ve);
            // A row of plain labels (a stat and its value) reads as one line.
            var kids = ve.HierarchyChildrenForHost().Where(c => !Hidden(c)).ToList();
            if (desc == null && !input && kids.Count >= 2 && kids.All(c => c.GetType() == typeof(Label) && c.childCount == 0 && !TakesInput(c)))
            {
                string row = new string(' ', depth * 2) + "Labels " + string.Join(" ", kids.Select(c => "\"" + ((Label)c).text + "\""));
                if (word == null || row.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) sb.Append(row).Append('\n');
                return;
            }
            if (input) _numbered.Add(ve);
            if (desc != null || input)
            {
                string line = new string(' ', depth * 2) + (input ? $"[{_numbered.Count}] " : "") + (desc ?? Kind(ve)) + (ve.enabledInHierarchy ? "" : " (disabled)");
                if (word == null || line.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) sb.Append(line).Append('\n');
                depth++;
            }
            if (ve is TextField || ve is BaseSlider<int> || ve is BaseSlider<float>) return;
            foreach (var c in ve.HierarchyChildrenForHost()) List(c, depth, word, sb);
        }

        /// display: none, or visibility: hidden (space kept, nothing seen).
        private static bool Hidden(VisualElement ve) =>
            ve.style.display.value == DisplayStyle.None || ve.style.visibility.value == Visibility.Hidden;

        private static string Kind(VisualElement ve) => ve.GetType().Name + (string.IsNullOrEmpty(ve.name) ? "" : " #" + ve.name);

        private static string Describe(VisualElement ve)
        {
            switch (ve)
            {
                case TextField tf: return $"{Kind(ve)} \"{tf.value}\"";
                case SliderInt s: return $"{Kind(ve)} {s.value} ({s.lowValue}-{s.highValue})";
                case Slider s: return $"{Kind(ve)} {s.value.ToString(CultureInfo.InvariantCulture)}";
                case TextElement t when t.text.Length > 0: return $"{(ve is Button ? "Button" : "Label")} \"{t.text}\"";
            }
            if (ve.generateVisualContent != null && ve.lastVertexCount > 0)
                return $"{Kind(ve)} drawn: {ve.lastVertexCount} vertices, {ve.lastIndexCount} indices";
            if (ve.style.backgroundImage.value.texture is Texture2D tex)
                return $"{Kind(ve)} image {tex.width}x{tex.height}";
            return null;
        }

        private static bool TakesInput(VisualElement ve) =>
            ve is Button || ve is TextField || ve is BaseSlider<int> || ve is BaseSlider<float>
            || (ve.pickingMode == PickingMode.Position && (ve.HasCallback(typeof(PointerDownEvent)) || ve.HasCallback(typeof(ClickEvent)) || ve.HasCallback(typeof(WheelEvent))));

        /// The listing number of the first input element that matches (0 when none does).
        public int Number(Func<VisualElement, bool> match)
        {
            Show();
            return _numbered.FindIndex(v => match(v)) + 1;
        }

        private VisualElement Element(List<string> args, int i)
        {
            if (args.Count <= i) throw new HostError($"'{args[0]}' needs an element number or name");
            string a = args[i];
            if (int.TryParse(a, out int n))
            {
                if (n < 1 || n > _numbered.Count || _numbered[n - 1].panel == null) throw new HostError($"no element [{a}] on the last listing (run show)");
                return _numbered[n - 1];
            }
            Show();
            var hit = _numbered.FirstOrDefault(v => v.name == a || (v is TextElement t && t.text == a))
                ?? _numbered.FirstOrDefault(v => v is TextElement t && t.text.StartsWith(a, StringComparison.OrdinalIgnoreCase));
            return hit ?? throw new HostError($"no input element named or showing \"{a}\"");
        }

        // ---- keyboard -----------------------------------------------------------------------

        private void Key(string spec)
        {
            var mods = EventModifiers.None;
            var parts = spec.Split('+');
            foreach (var p in parts.Take(parts.Length - 1))
            {
                if (p.Equals("ctrl", StringComparison.OrdinalIgnoreCase)) { mods |= EventModifiers.Control; _held.Add(KeyCode.LeftControl); }
                else if (p.Equals("shift", StringComparison.OrdinalIgnoreCase)) { mods |= EventModifiers.Shift; _held.Add(KeyCode.LeftShift); }
                else throw new HostError($"unknown modifier '{p}'");
            }
            string name = parts[parts.Length - 1];
            if (name.Length == 1 && char.IsDigit(name[0])) name = "Alpha" + name;
            if (!Enum.TryParse(name, true, out KeyCode key) || int.TryParse(name, out _)) { _held.Clear(); throw new HostError($"unknown key '{name}'"); }
            _held.Add(key);
            var top = Panel.Topmost().FirstOrDefault();
            if (top == null) return;
            var target = top.focusController.focusedElement as CallbackEventHandler ?? top.visualTree;
            // Only a KeyDownEvent is sent, with no character and no KeyUpEvent after it. A real
            // key press in UI Toolkit arrives as both key-down and key-up events.
            target.SendEvent(new KeyDownEvent { keyCode = key, modifiers = mods });
        }

        // ---- mouse --------------------------------------------------------------------------

        private static Vector2 Pos(List<string> args, int i) =>
            new Vector2(float.Parse(args[i], CultureInfo.InvariantCulture), float.Parse(args[i + 1], CultureInfo.InvariantCulture));

        private static int ButtonArg(List<string> args, int i)
        {
            if (args.Count <= i) return 0;
            switch (args[i].ToLowerInvariant())
            {
                case "left": return 0;
                case "right": return 1;
                case "middle": return 2;
                default: throw new HostError($"unknown button '{args[i]}' (left, right, middle)");
            }
        }

        private void Hover(VisualElement target, Vector2 pos)
        {
            if (target == _hovered) return;
            var oldChain = Chain(_hovered);
            var newChain = Chain(target);
            foreach (var ve in oldChain.Where(v => !newChain.Contains(v)))
                ve.SendEvent(new PointerLeaveEvent { position = pos, localPosition = pos });
            foreach (var ve in Enumerable.Reverse(newChain).Where(v => !oldChain.Contains(v)))
                ve.SendEvent(new PointerEnterEvent { position = pos, localPosition = pos });
            _hovered = target;
        }

        private static List<VisualElement> Chain(VisualElement ve)
        {
            var list = new List<VisualElement>();
            for (; ve != null && ve.panel != null; ve = ve.parent) list.Add(ve);
            return list;
        }

        /// Sends a pointer event to the element (or to whichever holds the pointer's capture).
        private void Pointer<T>(VisualElement ve, Vector2 pos, int button) where T : PointerEventBase<T>, new()
        {
            var captured = PointerCaptureHelper.GetCapturingElement(0) as VisualElement;
            var target = captured ?? ve;
            if (captured == null && !ve.enabledInHierarchy) throw new HostError("that element is disabled");
            Uncovered(ve);
            Hover(ve, pos);
            if (typeof(T) == typeof(PointerDownEvent)) _pressedButtons |= 1 << button;
            if (typeof(T) == typeof(PointerDownEvent) && captured == null) Focus(ve); // a press focuses what it hits, so keys go there
            if (typeof(T) == typeof(PointerUpEvent)) _pressedButtons &= ~(1 << button);
            var evt = new T { pointerId = 0, button = button, pressedButtons = _pressedButtons, position = pos, localPosition = pos };
            // A captured pointer's events go to the capturing element alone (no trickle-down or bubble).
            if (captured != null) { evt.target = captured; captured.HandleEvent(evt); }
            else target.SendEvent(evt);
        }

        /// A press focuses the element it hits, or its nearest focusable ancestor; elsewhere it takes focus away.
        private static void Focus(VisualElement ve)
        {
            for (var f = ve; f != null; f = f.parent)
                if (f.focusable) { f.Focus(); return; }
            ve.panel?.focusController.focusedElement?.Blur();
        }

        /// Every document covers the whole screen, so only the topmost one takes the pointer.
        private static void Uncovered(VisualElement ve)
        {
            var top = Panel.Topmost().FirstOrDefault();
            if (top != null && ve.panel != top)
                throw new HostError($"that element is covered by the {(top.document ? top.document.gameObject.name : "top")} document");
        }

        private void Click(VisualElement ve, int count)
        {
            var c = ve.worldBound.center;
            Pointer<PointerDownEvent>(ve, c, 0);
            Pointer<PointerUpEvent>(ve, c, 0);
            if (ve.enabledInHierarchy) ve.SendEvent(new ClickEvent { pointerId = 0, button = 0, position = c, localPosition = c, clickCount = count });
        }

        private void Drag(VisualElement ve, Vector2 from, Vector2 to, int button)
        {
            Pointer<PointerDownEvent>(ve, from, button);
            int steps = Math.Max(1, Mathf.CeilToInt(Vector2.Distance(from, to) / 6f));
            for (int i = 1; i <= steps; i++) Pointer<PointerMoveEvent>(ve, Vector2.Lerp(from, to, i / (float)steps), -1);
            Pointer<PointerUpEvent>(ve, to, button);
        }

        private void Wheel(VisualElement ve, Vector2 pos, float delta)
        {
            Uncovered(ve);
            Hover(ve, pos);
            ve.SendEvent(new WheelEvent { delta = new Vector3(0f, delta, 0f), mousePosition = pos });
        }

        // ---- fields -------------------------------------------------------------------------

        private static void Type(VisualElement ve, string text)
        {
            if (!(ve is TextField tf)) throw new HostError("that element is not a text field");
            tf.Focus();
            // The value is set in one step, so no per-character key events reach the field, as
            // they would during real typing in UI Toolkit.
            tf.value = text;
            tf.Blur();
        }

        private static void Slide(VisualElement ve, string value)
        {
            if (ve is SliderInt si) si.value = int.Parse(value, CultureInfo.InvariantCulture);
            else if (ve is Slider sf) sf.value = float.Parse(value, CultureInfo.InvariantCulture);
            else throw new HostError("that element is not a slider");
        }
    }
}
