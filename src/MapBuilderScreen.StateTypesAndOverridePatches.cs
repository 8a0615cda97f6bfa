/*
 * Holds the map builder screen's shared editor state and lookup tables, plus Harmony patches that
 * tie the game's sandbox override to the plugin's override file. Every field here is static, so
 * the current tool, selection, clipboard, undo and redo history, form text and stage bands are
 * shared by all screen instances and stay in place while the type remains loaded. BandFields
 * describes each per-stage setting with its default and bounds, and the label tables turn tile
 * keys into localized text. LibraryArtFrame draws a textured frame with a rounded window. The
 * patches make SandboxMap treat the existence of Plugin.OverrideFilePath as the sole sign of an
 * active override, and they log what LoadActive returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;
using GraveyardOrbit;
using GraveyardOrbit.UI;
using Path = System.IO.Path;
using File = System.IO.File;


namespace GraveBuilder
{
    internal sealed partial class MapBuilderScreen : MonoBehaviour, IHexCanvasHost
    {
        /// <summary>
        /// These are the four shard keys. Each of them also has a label in SpecialTileLabel and a
        /// count field in BandFields.
        /// </summary>
        private static readonly string[] MaterialTiles = { "special_1", "special_2", "special_3", "meta_1" };
        /// <summary>
        /// The Loc.T lookups run once, when the class is initialized. A language change made after
        /// that is not reflected in these labels.
        /// </summary>
        private static readonly Dictionary<string, string> SpecialTileLabel = new Dictionary<string, string>
        {
            ["explosive"] = Loc.T("gravebuilder.tiles.explosive", "Explosive"),
            ["lightning"] = Loc.T("gravebuilder.tiles.lightning", "Lightning"),
            ["void"]      = Loc.T("gravebuilder.tiles.void", "Void"),
            ["swarm"]     = Loc.T("gravebuilder.tiles.swarm", "Swarm"),
            ["special_1"] = Loc.T("gravebuilder.tiles.laser_shard", "Laser Shard"),
            ["special_2"] = Loc.T("gravebuilder.tiles.breacher_shard", "Breacher Shard"),
            ["special_3"] = Loc.T("gravebuilder.tiles.dynamo_shard", "Dynamo Shard"),
            ["meta_1"]    = Loc.T("gravebuilder.tiles.pulse_shard", "Pulse Shard"),
        };

        /// <summary>
        /// This is anchored at both ends and needs at least one character. The empty string and any
        /// uppercase letter or space fail it; "rock_01" passes.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex IdPattern = new System.Text.RegularExpressions.Regex("^[a-z0-9_]+$");
        /// <summary>
        /// This matches each run of characters outside a-z, 0-9 and underscore. The match is
        /// case-sensitive, so in "Big wall!" the runs "B", " " and "!" all match.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex PartNameInvalid = new System.Text.RegularExpressions.Regex(@"[^a-z0-9_]+");

        private static readonly Color Accent = MetaUi.Orange;
        private static readonly Color AccentLt = MetaUi.OrangeLt;
        private static readonly Color BodyText = MetaUi.Fade(MetaUi.Ink, 0.82f);
        private static readonly Color DimText = MetaUi.Fade(MetaUi.Ink, 0.6f);
        private static readonly Color Neutral = new Color(0.55f, 0.58f, 0.62f);
        private static readonly Color SelectedEdge = Color.white;

        private static readonly Color SwitchControl = new Color32(18, 18, 26, 255);
        private static readonly Color SwitchInk = new Color32(18, 10, 0, 255);


        /// <summary>
        /// This describes one numeric setting of a stage. Values are kept as text, with Default
        /// already in string form.
        /// </summary>
        private sealed class BandField
        {
            public string Key;
            public string Label;
            public string Default;
            /// <summary>
            /// When this is false, the value is treated as a whole number. When it is true,
            /// fractions are allowed, as with outer_frac, which runs from 0 to 1.
            /// </summary>
            public bool IsFloat;
            public float Min;
            public float Max;
            public string Tooltip;  // hover text
        }

        // Built-in fields, in display order.
        private static readonly BandField[] BandFields =
        {
            new BandField { Key = "layer", Label = Loc.T("gravebuilder.bands.layer_label", "Substrate colour"), Default = "1", Min = 1, Max = 5, Tooltip = Loc.T("gravebuilder.bands.layer_tooltip", "Which painted colour this stage is made of: every cell painted this colour belongs to this stage. If two stages pick the same colour, the first one gets all of its tiles.") },
            new BandField { Key = "outer_frac", Label = Loc.T("gravebuilder.bands.outer_frac_label", "Preview icon ring size"), Default = "1", IsFloat = true, Min = 0f, Max = 1f, Tooltip = Loc.T("gravebuilder.bands.outer_frac_tooltip", "Cosmetic only. How far out this stage's ring is drawn on the little hex icon in the Contracts list, as a fraction of the icon's radius (0 to 1). It doesn't change which tiles are in the stage.") },
            new BandField { Key = "hp_sealed", Label = Loc.T("gravebuilder.bands.hp_sealed_label", "While sealed"), Default = "75", Min = 0, Max = int.MaxValue - 1, Tooltip = Loc.T("gravebuilder.bands.hp_sealed_tooltip", "Hit points each of this stage's tiles has while the stage is still sealed (locked). Higher = slower to mine through. Default 75.") },
            new BandField { Key = "special_1", Label = Loc.T("gravebuilder.bands.special_1_label", "Laser shards"), Default = "0", Min = 0, Max = int.MaxValue - 1, Tooltip = Loc.T("gravebuilder.bands.special_1_tooltip", "How many Laser Shard pickups (the shard currency used to research Mods) are seeded into this stage's tiles.") },
            new BandField { Key = "special_2", Label = Loc.T("gravebuilder.bands.special_2_label", "Breacher shards"), Default = "0", Min = 0, Max = int.MaxValue - 1, Tooltip = Loc.T("gravebuilder.bands.special_2_tooltip", "How many Breacher Shard pickups (the shard currency used to research Mods) are seeded into this stage's tiles.") },
            new BandField { Key = "special_3", Label = Loc.T("gravebuilder.bands.special_3_label", "Dynamo shards"), Default = "0", Min = 0, Max = int.MaxValue - 1, Tooltip = Loc.T("gravebuilder.bands.special_3_tooltip", "How many Dynamo Shard pickups (the shard currency used to research Mods) are seeded into this stage's tiles.") },
            new BandField { Key = "meta_1", Label = Loc.T("gravebuilder.bands.meta_1_label", "Pulse shards"), Default = "0", Min = 0, Max = int.MaxValue - 1, Tooltip = Loc.T("gravebuilder.bands.meta_1_tooltip", "How many Pulse Shard pickups (the shard currency used to research Mods) are seeded into this stage's tiles.") },
            new BandField { Key = "explosive", Label = Loc.T("gravebuilder.bands.explosive_label", "Explosive"), Default = "0", Min = 0, Max = int.MaxValue - 1, Tooltip = Loc.T("gravebuilder.bands.explosive_tooltip", "How many hidden Explosive enemy encounters are seeded into this stage's tiles. Destroying such a tile (or mining close to it) wakes the enemy.") },
            new BandField { Key = "lightning", Label = Loc.T("gravebuilder.bands.lightning_label", "Lightning"), Default = "0", Min = 0, Max = int.MaxValue - 1, Tooltip = Loc.T("gravebuilder.bands.lightning_tooltip", "How many hidden Lightning enemy encounters are seeded into this stage's tiles. Destroying such a tile (or mining close to it) wakes the enemy.") },
            new BandField { Key = "void", Label = Loc.T("gravebuilder.bands.void_label", "Void"), Default = "0", Min = 0, Max = int.MaxValue - 1, Tooltip = Loc.T("gravebuilder.bands.void_tooltip", "How many hidden Void enemy encounters are seeded into this stage's tiles. Destroying such a tile (or mining close to it) wakes the enemy.") },
            new BandField { Key = "swarm", Label = Loc.T("gravebuilder.bands.swarm_label", "Swarm"), Default = "0", Min = 0, Max = int.MaxValue - 1, Tooltip = Loc.T("gravebuilder.bands.swarm_tooltip", "How many hidden Swarm enemy encounters are seeded into this stage's tiles. Destroying such a tile (or mining close to it) wakes the enemy.") },
            new BandField { Key = "unsealed_look", Label = Loc.T("gravebuilder.bands.unsealed_look_label", "Core look after unlocking"), Default = "0", Min = 0, Max = 5, Tooltip = Loc.T("gravebuilder.bands.unsealed_look_tooltip", "Cosmetic only, no gameplay effect. Once this stage unlocks, its tiles are drawn with the look of another colour: 1 Grey, 2 Blue, 3 Pink, 4 Gold, 5 Purple. 0 keeps the colour you painted.") },
        };

        private static readonly Color WarnText = TerminalUi.Red;

        /// <summary>
        /// The current tool and paint layer start as substrate on colour 1.
        /// </summary>
        private static string _tool = Substrate;
        private static int _layer = 1;

        /// <summary>
        /// This holds the selected hex coordinates. The set form keeps duplicates out.
        /// </summary>
        private static readonly HashSet<Vector2Int> _selection = new HashSet<Vector2Int>();

        private static readonly List<ClipCell> _clipboard = new List<ClipCell>();

        /// <summary>
        /// Only the palette panel is listed as open at first. Any other panel id has no entry until
        /// it is set.
        /// </summary>
        private static readonly Dictionary<string, bool> _panelOpen = new Dictionary<string, bool>
        {
            [PanelPalette] = true,
        };

        /// <summary>
        /// The order of the tabs here matches the order in LibraryTabKeys.
        /// </summary>
        private enum LibraryTab { Structures, Parts, Image, Export }
        private static LibraryTab _libraryTab = LibraryTab.Structures;

        // One undo step: the changed cells before/after, plus the radius change.
        private sealed class Edit
        {
            public string Label;
            /// <summary>
            /// For each touched position, this stores the cell before and after the edit. The
            /// nullable type allows a side with no cell value.
            /// </summary>
            public List<(Vector2Int pos, SandboxMap.Cell? before, SandboxMap.Cell? after)> Cells;
            public int RadiusBefore, RadiusAfter;
        }
        /// <summary>
        /// Edits are kept in two lists, one for undo and one for redo.
        /// </summary>
        private static readonly List<Edit> _undo = new List<Edit>();
        private static readonly List<Edit> _redo = new List<Edit>();

        /// <summary>
        /// Form inputs are kept as raw text, starting from the default constants, so a partly typed
        /// value survives between frames without being parsed.
        /// </summary>
        private static string _radiusText = DefaultRadius.ToString();
        private static string _brushText = "1";
        private static string _idText = DefaultId;
        private static string _nameText = DefaultName;
        private static string _moneyText = DefaultStartingMoney.ToString();

        // PARTS tab
        private static string _partNameText = "";

        // IMAGE tab
        private static string _imagePathText = "";
        private static string _imageSizeText = DefaultImageSize.ToString();
        private static string _imageAlphaText = DefaultImageAlpha.ToString();
        private static bool _imageDither = true;

        /// <summary>
        /// The band list starts with exactly one stage, built by DefaultBand().
        /// </summary>
        private static readonly List<string[]> _bands = new List<string[]> { DefaultBand() };

        private static readonly HashSet<StructureDef> _deletedInjected = new HashSet<StructureDef>();

        private static readonly Color ArtFrameRingColor = new Color(87f / 255f, 91f / 255f, 107f / 255f);

        private static readonly (LibraryTab tab, string label)[] LibraryTabKeys =
        {
            (LibraryTab.Structures, Loc.T("gravebuilder.library.tab_structures", "STRUCTURES")),
            (LibraryTab.Parts, Loc.T("gravebuilder.library.tab_parts", "PARTS")),
            (LibraryTab.Image, Loc.T("gravebuilder.library.tab_image", "IMAGE")),
            (LibraryTab.Export, Loc.T("gravebuilder.library.tab_export", "EXPORT")),
        };

        /// <summary>
        /// Keys compare case-insensitively, so paths that differ only in case share one entry. Each
        /// entry keeps the file time it was built from, its texture and its cell count.
        /// </summary>
        private static readonly Dictionary<string, (DateTime modified, Texture2D tex, int cellCount)> _localThumbs
            = new Dictionary<string, (DateTime, Texture2D, int)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// This uses the same layout and case-insensitive keys as _localThumbs, but it caches part
        /// files.
        /// </summary>
        private static readonly Dictionary<string, (DateTime modified, Texture2D tex, int cellCount)> _partThumbs
            = new Dictionary<string, (DateTime, Texture2D, int)>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// This starts at -1.
        /// </summary>
        private static int _clipboardThumbVersion = -1;

        private sealed class LoadEntry
        {
            public string Label;
            public bool Local;          // user file; else game map
            public string Id;           // structure id
            public string DefPath;      // user file's def path
            public StructureDef Def;
        }

        /// <summary>
        /// This is a summary of one part file. It holds total and empty cell counts, plus per-layer
        /// and per-tile tallies.
        /// </summary>
        private sealed class PartEntry
        {
            public string Name;
            public string Path;
            public int CellCount;
            public int EmptyCount;
            public Dictionary<int, int> LayerCounts;
            public Dictionary<string, int> TileCounts;
        }

        /// <summary>
        /// This describes one floating panel. Build receives the container element and fills it
        /// with the panel's contents.
        /// </summary>
        private sealed class PanelDef
        {
            public string Id;
            public string Label;
            public float Width;
            public bool AnchorRight;
            public Action<VisualElement> Build;
        }

        /// <summary>
        /// This draws the texture only outside an inner window whose bounds are fractions of the
        /// element's size, then rounds the window's corners in the ring colour.
        /// </summary>
        private sealed class LibraryArtFrame : VisualElement
        {
            private readonly Texture2D _tex;

            public LibraryArtFrame(Texture2D tex)
            {
                _tex = tex;
                // This keeps the frame from taking pointer events, so clicks reach whatever sits
                // under it.
                pickingMode = PickingMode.Ignore;
                generateVisualContent += Gen;
            }

            private void Gen(MeshGenerationContext mgc)
            {
                if (_tex == null)
                    return;

                Rect r = contentRect;
                // Drawing stops for an element narrower or shorter than one pixel. This also keeps
                // Vert from dividing by a zero width or height.
                if (r.width < 1f || r.height < 1f)
                    return;

                // The window edges and the corner radius scale with the content rect. The radius
                // follows the width only.
                float hl = r.width * ArtFrameHoleX0;
                float ht = r.height * ArtFrameHoleY0;
                float hr = r.width * ArtFrameHoleX1;
                float hb = r.height * ArtFrameHoleY1;
                float cr = r.width * ArtFrameCornerR;

                // Four quads of 4 vertices and 6 indices each give exactly the 16 vertices and 24
                // indices allocated here.
                MeshWriteData mwd = mgc.Allocate(16, 24, _tex);
                Rect uvR = mwd.uvRegion;
                int vi = 0;
                ushort[] idx = new ushort[24];
                int ii = 0;

                // Four outer bars around the visible bounded region.
                Quad(0f, 0f, r.width, ht);
                // The top bar spans the full width down to ht. This bottom bar spans from hb to
                // the foot. The side bars fill only between ht and hb, so the window from hl to hr
                // by ht to hb stays undrawn.
                Quad(0f, hb, r.width, r.height);
                Quad(0f, ht, hl, hb);
                Quad(hr, ht, r.width, hb);
                // Indices are buffered in idx while the quads write their vertices. They are
                // written out here, after all 16 vertices.
                for (int j = 0; j < idx.Length; j++)
                    mwd.SetNextIndex(idx[j]);

                mgc.painter2D.fillColor = ArtFrameRingColor;
                // Each call fills the small wedge between one square corner of the window and a
                // quarter arc of radius cr, so the window looks rounded. Top-left starts at (hl,
                // ht), runs to (hl+cr, ht), then arcs around (hl+cr, ht+cr).
                Corner(hl + cr, ht + cr, hl, ht, hl + cr, ht, 270f, 180f);
                Corner(hr - cr, ht + cr, hr, ht, hr, ht + cr, 0f, -90f);
                Corner(hr - cr, hb - cr, hr, hb, hr - cr, hb, 90f, 0f);
                Corner(hl + cr, hb - cr, hl, hb, hl, hb - cr, 180f, 90f);

                void Corner(float cx, float cy, float ax, float ay, float bx, float by, float a0, float a1)
                {
                    Painter2D p = mgc.painter2D;
                    p.BeginPath();
                    p.MoveTo(new Vector2(ax, ay));
                    p.LineTo(new Vector2(bx, by));
                    p.Arc(new Vector2(cx, cy), cr, a0, a1, ArcDirection.CounterClockwise);
                    p.ClosePath();
                    p.Fill(FillRule.NonZero);
                }

                void Quad(float ax, float ay, float bx, float by)
                {
                    Vert(ax, ay);
                    Vert(bx, ay);
                    Vert(bx, by);
                    Vert(ax, by);
                    // Each quad becomes two triangles over its four vertices: (0,1,2) and (2,3,0),
                    // offset by vi.
                    idx[ii++] = (ushort)vi;
                    idx[ii++] = (ushort)(vi + 1);
                    idx[ii++] = (ushort)(vi + 2);
                    idx[ii++] = (ushort)(vi + 2);
                    idx[ii++] = (ushort)(vi + 3);
                    idx[ii++] = (ushort)vi;
                    vi += 4;
                }

                void Vert(float px, float py)
                {
                    float u = px / r.width;
                    // UI y grows downward but texture v grows upward, so v is flipped. For
                    // example, the point (width/2, 0) gets u 0.5 and v 1, the top middle of the
                    // texture.
                    float v = 1f - py / r.height;
                    mwd.SetNextVertex(new Vertex
                    {
                        position = new Vector3(px, py, Vertex.nearZ),
                        tint = Color.white,
                        uv = new Vector2(uvR.xMin + u * uvR.width, uvR.yMin + v * uvR.height),
                    });
                }
            }
        }
    }

    /// <summary>
    /// The string names the compiler-made getter of the ActiveOverride property.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(SandboxMap), "get_ActiveOverride")]
    internal static class ActiveOverridePatch
    {
        /// <summary>
        /// Returning false skips the original getter. The override then counts as active exactly
        /// when the file exists, and this is checked on disk at every read.
        /// </summary>
        private static bool Prefix(ref bool __result)
        {
            __result = File.Exists(Plugin.OverrideFilePath);
            return false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(SandboxMap), "get_ActivePath")]
    internal static class ActivePathPatch
    {
        private static bool Prefix(ref string __result)
        {
            // This gives null when no override file exists, so callers see no active path.
            __result = File.Exists(Plugin.OverrideFilePath) ? Plugin.OverrideFilePath : null;
            return false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(SandboxMap), nameof(SandboxMap.LoadActive))]
    internal static class LoadActivePatch
    {
        /// <summary>
        /// As a postfix, this runs after the original LoadActive and only logs its result. __result
        /// is the map that was returned, or null.
        /// </summary>
        private static void Postfix(SandboxMap __result)
        {
            if (__result != null)
                Plugin.Log.LogInfo($"LoadActive() -> override map loaded: {__result.cells.Count} cells, radius {__result.radius}.");
            else
                Plugin.Log.LogInfo("LoadActive() -> null (no override file present, game will use its normal structure).");
        }
    }
}
