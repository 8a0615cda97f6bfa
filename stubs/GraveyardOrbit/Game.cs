// Stand-in for the game's services (namespace GraveyardOrbit): localisation, input, assets, the
// wipe transition, the structure catalogue and the title screen. Plain, but for the catalogue's
// structures, whose cells are real cells-file data built in code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using GraveyardOrbit.UI;
using UnityEngine;
using UnityEngine.TextCore.Text;
using UnityEngine.UIElements;

namespace GraveyardOrbit
{
    public static class Loc
    {
        public static CultureInfo Culture => CultureInfo.InvariantCulture;

        /// The string table has no entries here: the English fallback is the text.
        public static string T(string key, string fallback) => fallback;

        /// T with every {name} placeholder filled.
        public static string F(string key, string fallback, params (string name, object value)[] args)
        {
            string s = T(key, fallback);
            foreach (var (name, value) in args)
                s = s.Replace("{" + name + "}", Convert.ToString(value, Culture));
            return s;
        }
    }

    /// The game's input: the keys of this frame, as the host feeds them.
    public static class In
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool KeyHeld(KeyCode k) => Held.Contains(k);
        public static bool KeyDown(KeyCode k) => Down.Contains(k);
        public static void HoldMenuInput() { }

        /// Sets the keys held this frame; the newly pressed ones count as down.
        public static void SetFrame(IEnumerable<KeyCode> held)
        {
            var now = new HashSet<KeyCode>(held);
            Down.Clear();
            foreach (var k in now) if (!Held.Contains(k)) Down.Add(k);
            Held.Clear();
            Held.UnionWith(now);
        }
    }

    public static class AssetCatalog
    {
        private static readonly Dictionary<string, Func<UnityEngine.Object>> Assets = new Dictionary<string, Func<UnityEngine.Object>>
        {
            ["Assets/UI/Settings/CassettePanelSettings.asset"] = () => new PanelSettings { sortingOrder = 10 },
            ["Assets/UI/Textures/UI_BG1.png"] = () => new Texture2D(1280, 720), // blank placeholder art
            ["Assets/UI/Fonts/SpaceGrotesk-Bold UITK.asset"] = () => new FontAsset(),
        };

        public static T Load<T>(string path) where T : UnityEngine.Object =>
            Assets.TryGetValue(path, out var make) ? make() as T : null;
    }

    /// The screen wipe: the swap runs at its midpoint, at the end of the frame it was asked in.
    public class FlowManager : MonoBehaviour
    {
        public static FlowManager I { get; private set; }
        private readonly List<Action> _pending = new List<Action>();

        private void Awake() { I = this; }
        private void OnDestroy() { if (I == this) I = null; }

        public void WipeSwap(Action swap) => _pending.Add(swap);

        private void LateUpdate()
        {
            var due = _pending.ToArray();
            _pending.Clear();
            foreach (var swap in due) swap();
        }
    }

    public class BandDef
    {
        public int special1, special2, special3, meta1;
        public int explosive, lightning, voidTiles, swarm;
    }

    public class StructureDef : ScriptableObject
    {
        public string id;
        public string displayName;
        public TextAsset cells;
        public int cellCount;
        public bool sealedLayers;
        public BandDef[] bands;
    }

    /// The game's structure banks. Its own structures are small hex shapes built in code.
    public class StructureCatalog
    {
        private static StructureCatalog _i;
        public static StructureCatalog I => _i ??= new StructureCatalog();

        public StructureDef[] ladder, campaign, chapters, oneShipChapters, demoCampaign, demoTeasers, testLevels;
        /// The contracts bank, one of the banks above (the framework appends its structures here).
        public StructureDef[] Contracts { get => ladder; set => ladder = value; }
        /// The contracts the game ships with.
        public readonly StructureDef[] StockContracts;

        private StructureCatalog()
        {
            var ring = Make("ring_small", "Small Ring", 4, r => r >= 2 ? 1 + r % 3 : 0, null, new BandDef());
            var bloom = Make("bloom", "Bloom", 3, r => 1 + r, null, new BandDef(), new BandDef { explosive = 2, special1 = 1 });
            var vault = Make("vault", "Vault", 5, r => r == 5 ? 5 : r >= 3 ? 4 : 2, "special_2",
                new BandDef(), new BandDef { swarm = 3, lightning = 1 }, new BandDef { special2 = 4, meta1 = 1 });
            vault.sealedLayers = true;
            var drift = Make("drift", "Drift", 2, r => 3, "explosive", new BandDef { voidTiles = 1 });
            campaign = new[] { bloom, vault };
            chapters = null;
            oneShipChapters = new StructureDef[] { null, drift };
            demoCampaign = null;
            demoTeasers = new[] { ring };
            testLevels = null;
            StockContracts = new[] { ring, vault, drift };
            ladder = StockContracts.ToArray();
        }

        /// A hex of the given radius whose layer depends on the ring; a centre tile when given.
        private static StructureDef Make(string id, string name, int radius, Func<int, int> layerOfRing, string centreTile, params BandDef[] bands)
        {
            var map = SandboxMap.NewEmpty(radius);
            for (int q = -radius; q <= radius; q++)
                for (int r = -radius; r <= radius; r++)
                {
                    int ring = HexLayout.Distance(0, 0, q, r);
                    int layer = ring <= radius ? layerOfRing(ring) : 0;
                    if (layer > 0) map.Paint(q, r, "substrate", layer);
                }
            if (centreTile != null) map.Paint(0, 0, centreTile, -1);
            var def = new StructureDef { id = id, displayName = name, name = id, bands = bands, cellCount = map.cells.Count };
            def.cells = new TextAsset(map.ToStructureJson(id));
            return def;
        }
    }

    /// The title screen: CONTRACTS, SETTINGS and QUIT.
    public class MainMenuController : MonoBehaviour
    {
        private UIDocument _doc;
        /// Set by QUIT; the host stops when it sees it.
        public static bool QuitRequested;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuildUI()
        {
            if (_doc == null)
            {
                _doc = gameObject.AddComponent<UIDocument>();
                _doc.panelSettings = new PanelSettings { sortingOrder = 0 };
            }
            var root = _doc.rootVisualElement;
            if (root.Q("Menu") != null) return; // a rebuild keeps the menu as it stands, with what was added to it
            root.Add(MetaUi.Text("GRAVEYARD ORBIT", MetaUi.Face.Display, 48f, MetaUi.Ink, 4f));
            var menu = new VisualElement { name = "Menu" };
            menu.Add(Item("ContractsBtn", "CONTRACTS", "FLY A SORTIE", () => ModeSelectController.Open()));
            menu.Add(Item("SettingsBtn", "SETTINGS", "CONTROLS · AUDIO", () => SettingsModal.Open()));
            var quit = Item("QuitBtn", "QUIT", "TO DESKTOP", () => QuitRequested = true);
            quit.AddToClassList("menu-item--on");
            menu.Add(quit);
            root.Add(menu);
        }

        private Button Item(string name, string text, string subtitle, Action onClick)
        {
            var b = new Button(onClick) { name = name, text = text };
            b.AddToClassList("menu-item");
            b.AddToClassList("menu-item--title");
            MenuItem(b, subtitle);
            return b;
        }

        private void MenuItem(Button b, string subtitle)
        {
            b.Add(new Label(subtitle) { name = "Subtitle" });
        }
    }
}
