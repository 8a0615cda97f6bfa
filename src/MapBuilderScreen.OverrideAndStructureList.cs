/*
 * Manages the sandbox override file and the structure library list of the Map Builder screen. Save
 * writes the painted map to the override path, load reads it back through ReplaceMap, and remove
 * deletes only the file. RefreshLoadList merges struct defs read from disk with the game catalogue
 * banks into _loadEntries, local entries first. RebuildLoadList then builds one row per entry, in
 * the same order, into _loadHolders and _loadRowPaint, so an entry index doubles as a row index
 * for selection, hover and painting. Thumbnails are small pixel silhouettes rendered from hex
 * cells and cached per file on its last-write time, or on a version stamp for the clipboard.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using GraveyardOrbit;
using GraveyardOrbit.UI;

namespace GraveBuilder
{
    /// <summary>
    /// The Map Builder screen. Paints a hex region into a SandboxMap, saves it as the sandbox
    /// override, and lists saved structures (plus the game's own catalogue) to load back.
    /// </summary>
    internal sealed partial class MapBuilderScreen : MonoBehaviour, IHexCanvasHost
    {
        /// <summary>
        /// Writes the current map to the override path and reports the result in the status line;
        /// any write exception becomes an error status instead of propagating.
        /// </summary>
        private void SaveOverride()
        {
            // An empty map is refused, so the override file is never replaced by one with no
            // cells.
            if (_map.cells.Count == 0)
            {
                SetStatus(Loc.T("gravebuilder.map.status_override_empty", "The map is empty; paint some cells before saving it as the override."), error: true);
                return;
            }
            try
            {
                _map.Save(Plugin.OverrideFilePath);
                SetStatus(Loc.F("gravebuilder.map.status_override_saved", "Saved {n} cells as the sandbox override ({path}). The next time you fly out and mine, it'll be used.",
                    ("n", _map.cells.Count), ("path", Plugin.OverrideFilePath)));
            }
            catch (Exception e)
            {
                SetStatus(Loc.F("gravebuilder.map.status_override_save_failed", "Saving the override failed: {error}", ("error", e.Message)), error: true);
            }
        }

        /// <summary>
        /// Reads the override file back into the builder. A null result from SandboxMap.Load is
        /// reported as unreadable, the same as a thrown exception.
        /// </summary>
        private void LoadOverride()
        {
            if (!File.Exists(Plugin.OverrideFilePath))
            {
                SetStatus(Loc.F("gravebuilder.map.status_override_missing", "No override file exists yet ({path}).", ("path", Plugin.OverrideFilePath)), error: true);
                return;
            }
            try
            {
                var m = SandboxMap.Load(Plugin.OverrideFilePath);
                if (m == null)
                {
                    SetStatus(Loc.T("gravebuilder.map.status_override_unreadable", "The override file could not be read."), error: true);
                    return;
                }
                // The text passed to ReplaceMap is the label this change carries in the builder's
                // history.
                ReplaceMap(m, Loc.T("gravebuilder.history.loaded_override", "Loaded the current override"));
            }
            catch (Exception e)
            {
                SetStatus(Loc.F("gravebuilder.map.status_override_load_failed", "Loading the override failed: {error}", ("error", e.Message)), error: true);
            }
        }

        /// <summary>
        /// Deletes only the override file; the painted map stays as it is. A missing file is
        /// reported as a plain status rather than an error.
        /// </summary>
        private void RemoveOverride()
        {
            if (!File.Exists(Plugin.OverrideFilePath))
            {
                SetStatus(Loc.T("gravebuilder.map.status_override_remove_none", "No override file to remove; mining already uses the normal structures."));
                return;
            }
            try
            {
                File.Delete(Plugin.OverrideFilePath);
                SetStatus(Loc.T("gravebuilder.map.status_override_removed", "Removed the sandbox override. Mining uses the normal structures again (the map here is unchanged)."));
            }
            catch (Exception e)
            {
                SetStatus(Loc.F("gravebuilder.map.status_override_remove_failed", "Removing the override failed: {error}", ("error", e.Message)), error: true);
            }
        }

        /// <summary>
        /// Local structure defs live under content/structures next to the running plugin assembly,
        /// not in the game's working directory.
        /// </summary>
        private static string StructuresDir()
        {
            return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "content", "structures");
        }

        /// <summary>
        /// Rebuilds _loadEntries from scratch: exported defs on disk first, sorted by path without
        /// regard to case, then catalogue defs. It finishes by clearing the selection and
        /// rebuilding the rows, detail and export hints, because any old index may now point at a
        /// different entry.
        /// </summary>
        private void RefreshLoadList()
        {
            _loadEntries.Clear();
            // ids already present locally, so injected defs for the SAME file don't list twice
            var localIds = new HashSet<string>();
            try
            {
                var dir = StructuresDir();
                if (Directory.Exists(dir))
                {
                    // Ordinal, case-insensitive ordering keeps the YOURS group in a stable order
                    // from one refresh to the next.
                    foreach (var defPath in Directory.GetFiles(dir, "*.json").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
                    {
                        // Files ending in _cells.json hold cell data that a def points at through
                        // cells_file; they are not defs themselves, so they get no entry.
                        if (defPath.EndsWith("_cells.json", StringComparison.OrdinalIgnoreCase)) continue;
                        // Each def file is parsed on its own, so one broken file is logged and
                        // skipped while the rest still list.
                        try
                        {
                            var o = JObject.Parse(File.ReadAllText(defPath));
                            // A def with no "id" falls back to its file name without extension,
                            // and "display_name" falls back to that id for the label.
                            var id = (string)o["id"] ?? Path.GetFileNameWithoutExtension(defPath);
                            localIds.Add(id);
                            _loadEntries.Add(new LoadEntry { Label = (string)o["display_name"] ?? id, Local = true, Id = id, DefPath = defPath });
                        }
                        catch (Exception e) { Plugin.Log.LogWarning("MapBuilder: skipping unreadable struct-def '" + defPath + "': " + e.Message); }
                    }
                }
            }
            catch (Exception e)
            {
                // Failure to list the folder at all is only logged, so the catalogue entries below
                // are still added.
                Plugin.Log.LogWarning("MapBuilder: could not list local structures: " + e.Message);
            }

            var cat = StructureCatalog.I;
            if (cat != null)
            {
                // One def can sit in several banks; the set keeps the first occurrence, in the
                // bank order of the array below.
                var seen = new HashSet<StructureDef>();
                var banks = new[] { cat.ladder, cat.campaign, cat.chapters, cat.oneShipChapters, cat.demoCampaign, cat.demoTeasers, cat.testLevels };
                foreach (var bank in banks)
                {
                    if (bank == null) continue;
                    foreach (var d in bank)
                    {
                        if (d == null || !seen.Add(d)) continue;
                        if (d.id != null && localIds.Contains(d.id)) continue;   // already listed from disk
                        if (_deletedInjected.Contains(d)) continue;               // the builder deleted it
                        // A catalogue label prefers displayName, then id, then the def's name.
                        _loadEntries.Add(new LoadEntry { Label = !string.IsNullOrEmpty(d.displayName) ? d.displayName : (d.id ?? d.name), Local = false, Id = d.id, Def = d });
                    }
                }
            }

            // disambiguate any label that appears twice in the merged list: suffix it with its
            // def id.
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Label counts ignore case. For example, two entries both labelled "Ring" with ids
            // ring_a and ring_b become "Ring (ring_a)" and "Ring (ring_b)". An entry with an empty
            // id keeps its duplicate label unchanged.
            foreach (var e in _loadEntries) counts[e.Label] = counts.TryGetValue(e.Label, out var c) ? c + 1 : 1;
            foreach (var e in _loadEntries)
                if (counts[e.Label] > 1 && !string.IsNullOrEmpty(e.Id)) e.Label = e.Label + " (" + e.Id + ")";

            _loadSelected = -1;
            _structRenaming = false;
            RebuildLoadList();
            RefreshLoadDetail();
            RefreshExportHints();
        }

        /// <summary>The structure list, grouped under two headers: YOURS (exports) first, then
        /// GAME (the shipped catalogue). Each group always shows a header.</summary>
        private void RebuildLoadList()
        {
            // Clearing the holder, paint and hover lists together keeps their indexes aligned with
            // _loadEntries, since each entry appends exactly one row below.
            if (_loadListHost == null) return;
            _loadListHost.Clear();
            _loadHolders.Clear();
            _loadRowPaint.Clear();
            _loadHover = -1;

            if (_loadSummary != null)
            {
                // The summary splits the merged list into local entries and everything else.
                var mine = _loadEntries.Count(e => e.Local);
                _loadSummary.text = Loc.F("gravebuilder.structures.list_summary", "{mine} YOURS · {game} GAME", ("mine", mine), ("game", _loadEntries.Count - mine));
            }

            // The YOURS header always appears first; when no local entry exists, a hint paragraph
            // stands in for the rows.
            var anyLocal = _loadEntries.Any(e => e.Local);
            _loadListHost.Add(ListHeader(Loc.T("gravebuilder.structures.list_header_yours", "YOUR EXPORTS"), first: true));
            if (!anyLocal)
                _loadListHost.Add(Paragraph(Loc.T("gravebuilder.structures.list_yours_empty", "Nothing exported yet. Use the EXPORT tab.")));

            var wroteGameHeader = false;
            for (int i = 0; i < _loadEntries.Count; i++)
            {
                var e = _loadEntries[i];
                // This relies on RefreshLoadList putting every local entry before any catalogue
                // entry. The GAME header is inserted just before the first non-local row.
                if (!e.Local && !wroteGameHeader)
                {
                    _loadListHost.Add(ListHeader(Loc.T("gravebuilder.structures.list_header_game", "GAME STRUCTURES"), first: false));
                    wroteGameHeader = true;
                }
                var row = LoadRow(i, e);
                _loadListHost.Add(row);
                _loadHolders.Add(row);
            }
            // With no catalogue entries the loop never wrote the GAME header, so it is added here
            // along with an empty-list note.
            if (!wroteGameHeader)
            {
                _loadListHost.Add(ListHeader(Loc.T("gravebuilder.structures.list_header_game", "GAME STRUCTURES"), first: false));
                _loadListHost.Add(Paragraph(Loc.T("gravebuilder.structures.list_game_empty", "No game structures found.")));
            }

            PaintLoadRows();
        }

        // --------- thumbnails for the structure rows (and structure-typed parts pages) ---------

        private static VisualElement LoadThumb(LoadEntry entry)
        {
            // The cell count that EntryPreview also returns is not needed for a list row.
            var box = EntryPreview(entry, LoadThumbSize, out _);
            box.style.marginRight = PanelEdge;
            return box;
        }

        /// <summary>Square thumbnail for a structure entry — a disk export or a game catalogue
        /// pick.</summary>
        private static VisualElement EntryPreview(LoadEntry entry, float size, out int cellCount)
        {
            // For a catalogue def the count comes from the def. For a local entry it starts at 0
            // and is filled in by LocalThumbTexture below.
            cellCount = !entry.Local && entry.Def != null ? entry.Def.cellCount : 0;
            var box = new VisualElement { pickingMode = PickingMode.Ignore };
            box.style.width = size;
            box.style.height = size;
            box.style.flexShrink = 0;
            VisualElement thumb = null;
            // Local exports render from their cells file; catalogue defs use
            // StructureSilhouette.ThumbLazy. Any failure is logged and the empty sized box is
            // returned, so the row layout does not shift.
            try
            {
                if (entry.Local)
                {
                    Texture2D tex = LocalThumbTexture(entry.DefPath, out cellCount);
                    if (tex != null) thumb = ThumbImage(tex);
                }
                else if (entry.Def != null)
                {
                    thumb = StructureSilhouette.ThumbLazy(entry.Def, size);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("MapBuilder: no thumbnail for '" + entry.Label + "': " + e.Message);
            }
            if (thumb != null) box.Add(thumb);
            return box;
        }

        /// <summary>Per-layer cell counts of a local (exported) structure, read through its
        /// struct def's cells file; null when the file is missing or unreadable.</summary>
        private static Dictionary<int, int> LocalLayerCounts(string defPath)
        {
            // Unlike LocalThumbTexture, every failure here ends in null rather than an exception,
            // so callers only test for null.
            try
            {
                string cellsFile = (string)JObject.Parse(File.ReadAllText(defPath))["cells_file"];
                if (string.IsNullOrEmpty(cellsFile)) return null;
                string path = Path.Combine(Path.GetDirectoryName(defPath), cellsFile);
                if (!File.Exists(path)) return null;
                var parsed = MegastructureData.FromJson(File.ReadAllText(path));
                if (parsed?.layer == null) return null;
                var byLayer = new Dictionary<int, int>();
                // Tallies cells by layer value. For example, layers [0, 0, 2] give {0: 2, 2: 1}.
                for (int i = 0; i < parsed.count; i++)
                {
                    int layer = parsed.layer[i];
                    byLayer[layer] = byLayer.TryGetValue(layer, out var n) ? n + 1 : 1;
                }
                return byLayer;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("MapBuilder: no layer breakdown for '" + defPath + "': " + e.Message);
                return null;
            }
        }

        /// <summary>A thumb for a local (exported) structure, straight off disk: struct def →
        /// its cells file. cellCount comes back from the same walk, so the caller never has to
        /// load the megastructure a second time. Cached on the cells file's last-write time.</summary>
        private static Texture2D LocalThumbTexture(string defPath, out int cellCount)
        {
            // A def with no "cells_file", or whose cells file is missing, yields no texture and a
            // count of 0. A def that fails to parse throws to the caller.
            cellCount = 0;
            string cellsFile = (string)JObject.Parse(File.ReadAllText(defPath))["cells_file"];
            if (string.IsNullOrEmpty(cellsFile)) return null;
            string path = Path.Combine(Path.GetDirectoryName(defPath), cellsFile);
            if (!File.Exists(path)) return null;
            // The cache is keyed on the cells file path and checked against its UTC last-write
            // time, so re-exporting a structure invalidates its thumb.
            var stamp = File.GetLastWriteTimeUtc(path);
            if (_localThumbs.TryGetValue(path, out var hit))
            {
                if (hit.modified == stamp && hit.tex != null)
                {
                    cellCount = hit.cellCount;
                    return hit.tex;
                }
                // A stale texture is destroyed before its entry is removed. These textures are
                // created with HideAndDontSave, so Unity will not unload them by itself.
                if (hit.tex != null) UnityEngine.Object.Destroy(hit.tex);
                _localThumbs.Remove(path);
            }
            var data = MegastructureData.FromJson(File.ReadAllText(path));
            var tex = RenderSilhouette(data);
            cellCount = data?.count ?? 0;
            // Only non-null textures are cached; an empty cells file is parsed again on every
            // call.
            if (tex != null) _localThumbs[path] = (stamp, tex, cellCount);
            return tex;
        }

        private static Texture2D RenderSilhouette(MegastructureData d)
        {
            // Returning null for zero cells keeps RenderSilhouetteCore from ever seeing count 0,
            // where its bounds would stay at their infinities.
            if (d == null || d.count == 0) return null;
            return RenderSilhouetteCore(d.count,
                i => d.q[i], i => d.r[i], i => d.layer[i]);
        }

        /// <summary>The clipboard / part-file variant: only the entries that carry a cell are
        /// drawn.</summary>
        private static Texture2D RenderSilhouette(IReadOnlyList<ClipCell> clip)
        {
            if (clip == null) return null;
            // only actual cells — gap rows shouldn't enlarge the thumbnail
            var cells = clip.Where(c => c.Cell.HasValue).ToList();
            if (cells.Count == 0) return null;
            return RenderSilhouetteCore(cells.Count,
                i => cells[i].Offset.x, i => cells[i].Offset.y, i => cells[i].Cell.Value.layer);
        }

        /// <summary>Shared body: every cell becomes a 2×2 pixel dot in its layer colour on a
        /// transparent texture sized to the shape's bounding box.</summary>
        private static Texture2D RenderSilhouetteCore(int count, Func<int, int> qAt, Func<int, int> rAt, Func<int, int> layerAt)
        {
            // The first pass finds the bounding box in world units by converting each axial (q, r)
            // cell to x = √3·(q + r/2) and z = 1.5·r.
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            for (int i = 0; i < count; i++)
            {
                float x = Mathf.Sqrt(3f) * (qAt(i) + rAt(i) / 2f), z = 1.5f * rAt(i);
                minX = Mathf.Min(minX, x); maxX = Mathf.Max(maxX, x);
                minZ = Mathf.Min(minZ, z); maxZ = Mathf.Max(maxZ, z);
            }
            // pixels per world unit: neighbouring hexes land two pixels apart
            float ppu = 2f / Mathf.Sqrt(3f);
            // The 4-pixel pad leaves room for the +1 offset and the 2-pixel dot width. A single
            // cell, for example, gives a 4×4 texture with its dot on pixels x 1–2 of rows 1–2.
            int width = Mathf.CeilToInt((maxX - minX) * ppu) + 4;
            int height = Mathf.CeilToInt((maxZ - minZ) * ppu) + 4;
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            var fill = new Color32[width * height];          // default = fully transparent
            for (int i = 0; i < count; i++)
            {
                var c = (Color32)StructureSilhouette.LayerColour(layerAt(i));
                // cx shifts the dot one pixel in from the left edge. cz is measured down from
                // height − 2, so a larger z gives a smaller row index in the pixel array.
                int cx = Mathf.RoundToInt((Mathf.Sqrt(3f) * (qAt(i) + rAt(i) / 2f) - minX) * ppu) + 1;
                int cz = height - 2 - Mathf.RoundToInt((1.5f * rAt(i) - minZ) * ppu);
                for (int dy = 0; dy < 2; dy++)
                    for (int dx = 0; dx < 2; dx++)
                    {
                        int px = cx + dx, pz = cz - dy;
                        // Rounding can push a dot past the edge; those pixels are dropped rather
                        // than written out of range.
                        if (px < 0 || px >= width || pz < 0 || pz >= height) continue;
                        fill[pz * width + px] = c;
                    }
            }
            tex.SetPixels32(fill);
            // No mipmaps are generated, and the texture is left readable.
            tex.Apply(false, false);
            return tex;
        }

        /// <summary>Silhouette of ONE part file, with its cell count folded out through
        /// <paramref name="cellCount"/>. Cached keyed on the file's last-write time.</summary>
        private static Texture2D PartThumbTexture(string path, out int cellCount)
        {
            cellCount = 0;
            // Same caching scheme as LocalThumbTexture, but keyed on the part file itself. The
            // count only includes entries that carry a cell.
            if (!File.Exists(path)) return null;
            var stamp = File.GetLastWriteTimeUtc(path);
            if (_partThumbs.TryGetValue(path, out var hit))
            {
                if (hit.modified == stamp && hit.tex != null)
                {
                    cellCount = hit.cellCount;
                    return hit.tex;
                }
                if (hit.tex != null) UnityEngine.Object.Destroy(hit.tex);
                _partThumbs.Remove(path);
            }
            // ReadPart's second output is not used here; a null result gives a null texture and a
            // count of 0.
            var clip = ReadPart(path, out _);
            var tex = RenderSilhouette(clip);
            cellCount = clip?.Count(c => c.Cell.HasValue) ?? 0;
            if (tex != null) _partThumbs[path] = (stamp, tex, cellCount);
            return tex;
        }

        /// <summary>A square silhouette thumbnail for a structure-typed parts page; an empty
        /// square when the file can't be read.</summary>
        private static VisualElement PartThumb(PartEntry entry, float size)
        {
            var box = new VisualElement { pickingMode = PickingMode.Ignore };
            box.style.width = size;
            box.style.height = size;
            box.style.flexShrink = 0;
            try
            {
                // The cell count is not shown on part thumbs, so it is discarded.
                var tex = PartThumbTexture(entry.Path, out _);
                if (tex != null) box.Add(ThumbImage(tex));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("MapBuilder: no thumbnail for part '" + entry.Name + "': " + e.Message);
            }
            return box;
        }

        /// <summary>Thumbnail for the clipboard field (blank when empty). Owns its texture
        /// build cache on the static clipboard version stamp.</summary>
        private static VisualElement ClipboardThumb(float size)
        {
            var box = new VisualElement { pickingMode = PickingMode.Ignore };
            box.style.width = size;
            box.style.height = size;
            box.style.flexShrink = 0;
            // An empty clipboard gives a blank box and leaves the cached texture untouched.
            if (_clipboard.Count == 0) return box;
            // The texture is rebuilt only when the clipboard version has moved past the one last
            // rendered.
            if (_clipboardThumbVersion != _clipboardVersion)
            {
                if (_clipboardThumbTex != null) UnityEngine.Object.Destroy(_clipboardThumbTex);
                try { _clipboardThumbTex = RenderSilhouette(_clipboard); }
                catch (Exception e) { _clipboardThumbTex = null; Plugin.Log.LogWarning("MapBuilder: no clipboard thumbnail: " + e.Message); }
                // The stamp is updated even after a failed render, so a broken clipboard is not
                // retried on every call until it changes again.
                _clipboardThumbVersion = _clipboardVersion;
            }
            if (_clipboardThumbTex != null) box.Add(ThumbImage(_clipboardThumbTex));
            return box;
        }

        /// <summary>The common image holder: the texture scaled to fit, centred.</summary>
        private static VisualElement ThumbImage(Texture2D tex)
        {
            // Contain scaling keeps the silhouette's aspect ratio inside the square box, whatever
            // the texture's width and height.
            return new VisualElement
            {
                pickingMode = PickingMode.Ignore,
                style =
                {
                    flexGrow = 1,
                    backgroundImage = new StyleBackground(tex),
                    backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain)),
                    backgroundRepeat = new StyleBackgroundRepeat(new BackgroundRepeat(Repeat.NoRepeat, Repeat.NoRepeat)),
                    // set both axes so the image sits centred
                    backgroundPositionX = new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Center)),
                    backgroundPositionY = new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Center)),
                }
            };
        }

        /// <summary>
        /// Builds one row for entry index. The closures below capture index, so the rows must be
        /// rebuilt whenever _loadEntries changes order.
        /// </summary>
        private VisualElement LoadRow(int index, LoadEntry entry)
        {
            var color = entry.Local ? Accent : Neutral;
            var row = new VisualElement { name = "map-builder-load-row" };
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.paddingLeft = 18f;
            row.style.paddingRight = 18f;
            row.style.paddingTop = 9f;
            row.style.paddingBottom = 9f;
            row.style.marginBottom = 8f;
            var slab = MetaUi.Slab(row, color);
            row.Add(LoadThumb(entry));
            var nameLabel = MetaUi.Text(entry.Label.ToUpperInvariant(), MetaUi.Face.Display, 17f, MetaUi.TextTone(color));
            nameLabel.pickingMode = PickingMode.Ignore;     // hover/clicks belong to the row, not the name
            nameLabel.style.flexGrow = 1;                 // push the tag to the right edge
            nameLabel.style.flexShrink = 1;               // ...but SHRINK when the column is short
            nameLabel.style.minWidth = 0;
            nameLabel.style.whiteSpace = WhiteSpace.NoWrap;    // long names stay on one line and ellipsize
            nameLabel.style.overflow = Overflow.Hidden;
            nameLabel.style.textOverflow = TextOverflow.Ellipsis;
            row.Add(nameLabel);
            // Only catalogue defs with a positive cellCount show a count tag, in green mono type.
            // Other catalogue defs read GAME, and local ones read YOUR EXPORT.
            var hasCells = !entry.Local && entry.Def != null && entry.Def.cellCount > 0;
            var tagText = entry.Local ? Loc.T("gravebuilder.structures.row_tag_yours", "YOUR EXPORT")
                : hasCells ? Loc.F("gravebuilder.structures.row_tag_cells", "{n} CELLS", ("n", entry.Def.cellCount))
                : Loc.T("gravebuilder.structures.row_tag_game", "GAME");
            var tag = hasCells ? MetaUi.Text(tagText, MetaUi.Face.Mono, 17f, MetaUi.Green)
                : MetaUi.Text(tagText, MetaUi.Face.Body, 13f, DimText);
            tag.pickingMode = PickingMode.Ignore;
            tag.style.flexShrink = 0;  // the tag keeps its width — the name shrinks instead
            tag.style.marginLeft = 16f;
            row.Add(tag);
            // A single click selects the entry; a second click of a double click also loads it.
            row.RegisterCallback<ClickEvent>(e =>
            {
                SelectLoadEntry(index);
                if (e.clickCount >= 2) LoadSelected();
            });
            row.RegisterCallback<PointerEnterEvent>(_ => { _loadHover = index; PaintLoadRows(); });
            // Leaving clears hover only if it still points at this row. The pointer may already
            // have entered a neighbour, and that hover must be kept.
            row.RegisterCallback<PointerLeaveEvent>(_ => { if (_loadHover == index) _loadHover = -1; PaintLoadRows(); });
            MetaUi.Lift(row);
            // Appended in the same order as the rows, so position i here is row i in
            // PaintLoadRows.
            _loadRowPaint.Add((slab, nameLabel, color));
            return AttachTooltip(row, entry.Label);
        }

        /// <summary>Repaints every load row: the selected one fills with its colour and its
        /// name goes white; otherwise the slab inks on when the cursor is over it.</summary>
        private void PaintLoadRows()
        {
            for (int i = 0; i < _loadRowPaint.Count; i++)
            {
                var (slab, label, color) = _loadRowPaint[i];
                bool selected = i == _loadSelected, hovered = i == _loadHover;
                // Slab alpha is 1 when selected, 0.85 when hovered and 0.45 otherwise. A selected
                // row also gets a 3-pixel stroke instead of 2.
                MetaUi.PaintSlab(slab, color, alpha: selected ? 1f : hovered ? 0.85f : 0.45f);
                slab.Stroke = selected ? 3f : 2f;
                label.style.color = new StyleColor(selected ? Color.white : MetaUi.TextTone(color));
            }
        }

        private void SelectLoadEntry(int index)
        {
            _loadSelected = index;
            // Any rename in progress belonged to the previous selection, so it is dropped before
            // the detail panel refreshes.
            _structRenaming = false;
            PaintLoadRows();
            RefreshLoadDetail();
            SetStatus(Loc.F("gravebuilder.structures.status_selected", "Selected '{name}'.", ("name", _loadEntries[index].Label)));
        }

        private void LoadSelected()
        {
            // Guards against the −1 left by RefreshLoadList and against an index past the end of
            // the list.
            if (_loadSelected < 0 || _loadSelected >= _loadEntries.Count)
            {
                SetStatus(Loc.T("gravebuilder.structures.status_select_first", "Select a structure in the list first."), error: true);
                return;
            }
            var entry = _loadEntries[_loadSelected];
            try
            {
                // Disk exports and catalogue defs load through different paths. The library closes
                // only when the load reports success, so a failed load leaves the list open.
                bool ok = entry.Local ? LoadLocal(entry) : LoadCatalogue(entry);
                if (ok) CloseLibrary();
            }
            catch (Exception e)
            {
                SetStatus(Loc.F("gravebuilder.structures.status_load_failed", "Loading '{name}' failed: {error}", ("name", entry.Label), ("error", e.Message)), error: true);
            }
        }

    }
}
