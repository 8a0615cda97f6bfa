// Stand-in for the framework mod the plug-in depends on (namespace GraveFramework). Plain, but
// for loading structures: every content/structures/*.json manifest under the plug-in folders
// becomes a StructureDef injected into the catalogue's contracts bank.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using GraveyardOrbit;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace GraveFramework
{
    [BepInPlugin("com.raltara.graveframework", "GraveFramework", "2.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            ReloadAll();
        }

        /// Reads every manifest again and replaces what the last reload injected.
        public static void ReloadAll()
        {
            var cat = StructureCatalog.I;
            var fresh = new List<StructureDef>();
            var gameIds = new HashSet<string>(cat.StockContracts.Concat(new[] { cat.ladder, cat.campaign, cat.chapters, cat.oneShipChapters, cat.demoCampaign, cat.demoTeasers, cat.testLevels }
                .Where(b => b != null).SelectMany(b => b)).Where(d => d != null && !StructuresInjectPatch.Injected.Contains(d)).Select(d => d.id));
            foreach (string path in Manifests())
            {
                try
                {
                    var def = Read(path);
                    if (def == null) continue;
                    if (gameIds.Contains(def.id) || fresh.Any(d => d.id == def.id))
                    {
                        Log?.LogWarning($"Structure '{def.id}' ({Path.GetFileName(path)}) skipped: " + (gameIds.Contains(def.id) ? "a game structure already uses that id." : "an earlier manifest already took that id."));
                        continue;
                    }
                    fresh.Add(def);
                }
                catch (Exception e)
                {
                    Log?.LogWarning($"Structure manifest {path} could not be read: {e.Message}");
                }
            }
            cat.Contracts = cat.Contracts.Where(d => !StructuresInjectPatch.Injected.Contains(d)).Concat(fresh).ToArray();
            StructuresInjectPatch.Injected.Clear();
            StructuresInjectPatch.Injected.UnionWith(fresh);
            Log?.LogInfo($"Loaded {fresh.Count} custom structure(s).");
        }

        private static IEnumerable<string> Manifests()
        {
            string root = Paths.PluginPath;
            if (!Directory.Exists(root)) return Array.Empty<string>();
            return Directory.GetFiles(root, "*.json", SearchOption.AllDirectories)
                .Where(p => Path.GetFileName(Path.GetDirectoryName(p)) == "structures"
                    && Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(p))) == "content"
                    && !p.EndsWith("_cells.json", StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase);
        }

        private static StructureDef Read(string path)
        {
            var o = JObject.Parse(File.ReadAllText(path));
            string id = (string)o["id"];
            if (string.IsNullOrEmpty(id)) return null;
            string cellsText = "";
            string cellsFile = (string)o["cells_file"];
            if (!string.IsNullOrEmpty(cellsFile))
            {
                string cellsPath = Path.Combine(Path.GetDirectoryName(path), cellsFile);
                if (File.Exists(cellsPath)) cellsText = File.ReadAllText(cellsPath);
            }
            var bands = (o["bands"] as JArray)?.OfType<JObject>().Select(b => new BandDef
            {
                special1 = (int?)b["special_1"] ?? 0, special2 = (int?)b["special_2"] ?? 0, special3 = (int?)b["special_3"] ?? 0, meta1 = (int?)b["meta_1"] ?? 0,
                explosive = (int?)b["explosive"] ?? 0, lightning = (int?)b["lightning"] ?? 0, voidTiles = (int?)b["void"] ?? 0, swarm = (int?)b["swarm"] ?? 0,
            }).ToArray();
            return new StructureDef
            {
                id = id,
                name = id,
                displayName = (string)o["display_name"] ?? id,
                cells = new TextAsset(cellsText),
                cellCount = MegastructureData.FromJson(cellsText)?.count ?? 0,
                sealedLayers = (bool?)o["sealed_layers"] ?? false,
                bands = bands,
            };
        }
    }

    public static class StructuresInjectPatch
    {
        internal static readonly HashSet<StructureDef> Injected = new HashSet<StructureDef>();

        /// Whether the last reload injected a structure with this id.
        public static bool IsInjected(string id) => Injected.Any(d => d.id == id);
    }
}
