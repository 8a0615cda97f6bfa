// Stand-in for the game's sandbox map, its cells-file data and hex layout (namespace
// GraveyardOrbit), written from the plug-in's callers. Real: painting, counting, the JSON
// formats and the hex maths compute from their input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace GraveyardOrbit
{
    public class SandboxMap
    {
        public struct Cell
        {
            public byte layer;
            /// null or "substrate" is plain substrate; otherwise a special tile key.
            public string tile;
        }

        public Dictionary<Vector2Int, Cell> cells = new Dictionary<Vector2Int, Cell>();
        public int radius;

        /// Tile key -> alt number in the cells file; "substrate" and "erase" are sentinels.
        public static Dictionary<string, int> TileToAlt = new Dictionary<string, int>
        {
            ["substrate"] = 0, ["explosive"] = 1, ["lightning"] = 2, ["void"] = 3, ["swarm"] = 4,
            ["special_1"] = 5, ["special_2"] = 6, ["special_3"] = 7, ["meta_1"] = 8, ["erase"] = -1,
        };

        public static Dictionary<int, string> AltToTile = TileToAlt.ToDictionary(kv => kv.Value, kv => kv.Key);

        /// Whether a sandbox override map is in force (never in the shipped game).
        public static bool ActiveOverride
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return false; }
        }

        public static string ActivePath
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return null; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SandboxMap LoadActive()
        {
            return ActiveOverride && ActivePath != null ? Load(ActivePath) : null;
        }

        /// "erase" removes the cell; otherwise it becomes {layer, tile}, layer -1 keeping the
        /// cell's own layer (1 for an empty cell). True when the cell changed.
        public bool Paint(int q, int r, string tile, int layer)
        {
            var key = new Vector2Int(q, r);
            bool had = cells.TryGetValue(key, out Cell old);
            if (tile == "erase") return cells.Remove(key);
            var cell = new Cell { layer = (byte)(layer >= 0 ? layer : had ? old.layer : 1), tile = tile == "substrate" ? null : tile };
            if (had && old.layer == cell.layer && (old.tile ?? "substrate") == (cell.tile ?? "substrate")) return false;
            cells[key] = cell;
            return true;
        }

        public static SandboxMap NewFilled(int radius)
        {
            var map = NewEmpty(radius);
            for (int q = -radius; q <= radius; q++)
                for (int r = -radius; r <= radius; r++)
                    if (HexLayout.Distance(0, 0, q, r) <= radius) map.cells[new Vector2Int(q, r)] = new Cell { layer = 1 };
            return map;
        }

        public static SandboxMap NewEmpty(int radius) => new SandboxMap { radius = radius };

        public Dictionary<int, int> LayerCellCounts()
        {
            var counts = new Dictionary<int, int>();
            foreach (var c in cells.Values) counts[c.layer] = counts.TryGetValue(c.layer, out int n) ? n + 1 : 1;
            return counts;
        }

        public void Save(string path)
        {
            var list = new JArray(cells.OrderBy(kv => kv.Key.y).ThenBy(kv => kv.Key.x).Select(kv =>
                new JObject { ["q"] = kv.Key.x, ["r"] = kv.Key.y, ["layer"] = kv.Value.layer, ["tile"] = kv.Value.tile }));
            File.WriteAllText(path, new JObject { ["radius"] = radius, ["cells"] = list }.ToString(Formatting.Indented));
        }

        /// The map saved at path; null when the file holds no map.
        public static SandboxMap Load(string path)
        {
            try
            {
                var o = JObject.Parse(File.ReadAllText(path));
                if (!(o["cells"] is JArray list) || o["radius"] == null) return null;
                var map = new SandboxMap { radius = (int)o["radius"] };
                foreach (JObject c in list)
                    map.cells[new Vector2Int((int)c["q"], (int)c["r"])] = new Cell { layer = (byte)(int)c["layer"], tile = (string)c["tile"] };
                return map;
            }
            catch (Exception e) when (e is JsonException || e is InvalidCastException || e is FormatException || e is ArgumentException)
            {
                return null;
            }
        }

        /// A map of the structure's cells; its radius reaches the farthest cell.
        public static SandboxMap FromMegastructure(MegastructureData data)
        {
            if (data == null) return null;
            var map = new SandboxMap();
            for (int i = 0; i < data.count; i++)
            {
                int alt = data.alt != null && i < data.alt.Length ? data.alt[i] : 0;
                string tile = AltToTile.TryGetValue(alt, out string t) && t != "substrate" && t != "erase" ? t : null;
                map.cells[new Vector2Int(data.q[i], data.r[i])] = new Cell { layer = (byte)data.layer[i], tile = tile };
                map.radius = Math.Max(map.radius, HexLayout.Distance(0, 0, data.q[i], data.r[i]));
            }
            return map;
        }

        /// The cells-file JSON of this map (the format MegastructureData.FromJson reads).
        public string ToStructureJson(string source)
        {
            var ordered = cells.OrderBy(kv => kv.Key.y).ThenBy(kv => kv.Key.x).ToList();
            var o = new JObject
            {
                ["source"] = source,
                ["radius"] = radius,
                ["count"] = ordered.Count,
                ["q"] = new JArray(ordered.Select(kv => kv.Key.x)),
                ["r"] = new JArray(ordered.Select(kv => kv.Key.y)),
                ["layer"] = new JArray(ordered.Select(kv => (int)kv.Value.layer)),
                ["alt"] = new JArray(ordered.Select(kv => kv.Value.tile != null && TileToAlt.TryGetValue(kv.Value.tile, out int a) ? a : 0)),
            };
            return o.ToString(Formatting.None);
        }
    }

    /// A structure's cells as the cells file holds them: parallel arrays of axial q, r, layer and tile alt.
    public class MegastructureData
    {
        public int count;
        public int[] q, r, layer, alt;

        /// null for text that holds no cells data.
        public static MegastructureData FromJson(string text)
        {
            try
            {
                var o = JObject.Parse(text ?? "");
                var d = new MegastructureData
                {
                    q = o["q"]?.ToObject<int[]>(), r = o["r"]?.ToObject<int[]>(),
                    layer = o["layer"]?.ToObject<int[]>(), alt = o["alt"]?.ToObject<int[]>(),
                };
                if (d.q == null || d.r == null || d.layer == null) return null;
                d.count = Math.Min(d.q.Length, Math.Min(d.r.Length, d.layer.Length));
                return d;
            }
            catch (Exception e) when (e is JsonException || e is ArgumentException || e is InvalidCastException)
            {
                return null;
            }
        }
    }

    /// Axial hex maths: pointy-top hexes, x = 1.71875·size·(q + r/2), z = −1.5·size·r.
    public static class HexLayout
    {
        public const float Width = 1.71875f;
        public const float Row = 1.5f;

        public static int Distance(int q1, int r1, int q2, int r2)
        {
            int dq = q1 - q2, dr = r1 - r2;
            return (Math.Abs(dq) + Math.Abs(dr) + Math.Abs(dq + dr)) / 2;
        }

        public static Vector3 AxialToWorld(int q, int r, float size, float y) =>
            new Vector3(Width * size * (q + r / 2f), y, -Row * size * r);

        /// The six corners of a pointy-top hex around centre (world x/z).
        public static Vector3[] HexCorners(Vector3 centre, float size)
        {
            var corners = new Vector3[6];
            for (int i = 0; i < 6; i++)
            {
                float a = (60f * i + 30f) * Mathf.Deg2Rad;
                corners[i] = new Vector3(centre.x + size * Mathf.Cos(a) * Width / Mathf.Sqrt(3f), centre.y, centre.z + size * Mathf.Sin(a));
            }
            return corners;
        }

        /// Offset (column, row) to axial, odd rows shifted right.
        public static Vector2Int OffsetToAxial(int col, int row) => new Vector2Int(col - (row - (row & 1)) / 2, row);
    }
}
