/*
 * Exports the builder's map as a structure and manages saved "parts", which are clipboard cell
 * selections stored as JSON files. ExportStructure checks the typed fields, then writes a cells
 * file and a manifest that names it. It then reloads GraveFramework and refreshes the load list.
 * SavePart serializes the clipboard through PartToJson into a file named by PartFileId.
 * RefreshPartsList then re-reads the folder through ReadPart into PartEntry summaries and rebuilds
 * the rows. Rows and PaintPartRows share _partRowPaint by index, and they recolour from
 * _partSelected and _partHover without a rebuild; both indices point into _partEntries, so every
 * re-read resets them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GraveyardOrbit;
using GraveyardOrbit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using static GraveyardOrbit.UI.MetaUi;

namespace GraveBuilder
{
    internal sealed partial class MapBuilderScreen : MonoBehaviour, IHexCanvasHost
    {
        // ---- Export ------------------------------------------------------------

        /// <summary>Writes the structure into the structures folder: an <c>&lt;id&gt;.json</c>
        /// manifest and its <c>&lt;id&gt;_cells.json</c> cells file, then reloads
        /// GraveFramework so it shows up in the Contracts list without a restart.</summary>
        private void ExportStructure()
        {
            // Normalizes the typed ID before it is checked: null becomes empty, then it is trimmed
            // and lowercased, so "  My_Ship " becomes "my_ship". The same string names both files
            // and is the key for the post-reload lookup.
            string id = (_idText ?? "").Trim().ToLowerInvariant();
            if (!IdPattern.IsMatch(id))
            {
                SetStatus(Loc.T("gravebuilder.export.status_id_invalid", "The ID must be lowercase letters, digits and underscores only."), true);
                return;
            }
            // The cells file is named id + "_cells.json", so an ID "foo_cells" would write a
            // manifest foo_cells.json with the same name as the cells file of a structure "foo".
            if (id.EndsWith("_cells", StringComparison.Ordinal))
            {
                SetStatus(Loc.T("gravebuilder.export.status_id_cells_suffix", "The ID can't end in _cells: that ending is kept for cells files."), true);
                return;
            }
            // A blank display name falls back to the ID rather than being rejected.
            string displayName = (_nameText ?? "").Trim();
            if (displayName.Length == 0)
                displayName = id;
            // TryParse fails on text like "12.5" or "1e3" and on values past int range; negatives
            // parse, so they are rejected separately.
            if (!int.TryParse((_moneyText ?? "").Trim(), out int money) || money < 0)
            {
                SetStatus(Loc.T("gravebuilder.export.status_money_invalid", "Starting money must be a whole number of 0 or more."), true);
                return;
            }
            // All checks run before anything touches the disk, so a rejected export writes no
            // files.
            if (_map.cells.Count == 0)
            {
                SetStatus(Loc.T("gravebuilder.export.status_map_empty", "The map is empty; paint some cells before exporting it."), true);
                return;
            }
            if (_bands.Count == 0)
            {
                SetStatus(Loc.T("gravebuilder.export.status_no_stages", "Add at least one stage before exporting."), true);
                return;
            }
            // BandsToJson signals failure by returning null, with a message in bandError that is
            // shown as the status unchanged.
            JArray bands = BandsToJson(out string bandError);
            if (bands == null) { SetStatus(bandError, true); return; }

            try
            {
                string dir = StructuresDir();
                Directory.CreateDirectory(dir);
                string cellsFile = id + "_cells.json";
                string manifestPath = Path.Combine(dir, id + ".json");
                // Checked before writing so the status can say "Overwrote" rather than "Exported".
                bool overwriting = File.Exists(manifestPath);
                var manifest = new JObject
                {
                    ["id"] = id,
                    ["display_name"] = displayName,
                    ["description"] = "Built in the in-game map builder.",
                    ["cells_file"] = cellsFile,
                    ["starting_money"] = money,
                    ["sealed_layers"] = true,
                    ["bands"] = bands,
                    ["glyph_count"] = 0,
                    ["green_count"] = -1,
                };
                // Runs before the map is serialized, so the cells file reflects whatever this sync
                // changes.
                SyncGameTileToAlt();
                // The cells file is written first, so a manifest is only written once the cells
                // file it names has been written.
                File.WriteAllText(Path.Combine(dir, cellsFile), _map.ToStructureJson("builder"));
                File.WriteAllText(manifestPath, manifest.ToString(Formatting.Indented));

                string note;
                // The reload has its own try, so a reload failure does not turn the written files
                // into an "Export failed" status; the failure goes into the note instead.
                try
                {
                    GraveFramework.Plugin.ReloadAll();
                    // After the reload, IsInjected tells whether this ID actually made it into the
                    // Contracts list. The false branch's text covers the case where another
                    // structure already holds the ID.
                    note = GraveFramework.StructuresInjectPatch.IsInjected(id)
                        ? Loc.T("gravebuilder.export.reload_live", "It's already live in the Contracts list.")
                        : Loc.T("gravebuilder.export.reload_skipped", "The framework skipped it (another structure already uses this ID), so it isn't in the Contracts list; export it under another ID.");
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"MapBuilder: reload after export failed: {ex}");
                    note = Loc.F("gravebuilder.export.reload_failed", "Reloading the Contracts list failed ({error}); click RELOAD MODS on the main menu's Mods page to try again.", ("error", ex.Message));
                }
                // Runs whether or not the reload succeeded, since the files are on disk either
                // way.
                RefreshLoadList();

                // The stage count from the JSON array picks the singular or plural text; one band
                // gives "1 stage", and two give "2 stages".
                int stages = bands.Count;
                int cellCount = _map.cells.Count;
                string status = overwriting
                    ? (stages == 1
                        ? Loc.F("gravebuilder.export.status_overwrote_one", "Overwrote structure '{id}' ({n} cells, {stages} stage) to {dir}. {note}", ("id", id), ("n", cellCount), ("stages", stages), ("dir", dir), ("note", note))
                        : Loc.F("gravebuilder.export.status_overwrote_other", "Overwrote structure '{id}' ({n} cells, {stages} stages) to {dir}. {note}", ("id", id), ("n", cellCount), ("stages", stages), ("dir", dir), ("note", note)))
                    : (stages == 1
                        ? Loc.F("gravebuilder.export.status_exported_one", "Exported structure '{id}' ({n} cells, {stages} stage) to {dir}. {note}", ("id", id), ("n", cellCount), ("stages", stages), ("dir", dir), ("note", note))
                        : Loc.F("gravebuilder.export.status_exported_other", "Exported structure '{id}' ({n} cells, {stages} stages) to {dir}. {note}", ("id", id), ("n", cellCount), ("stages", stages), ("dir", dir), ("note", note)));
                SetStatus(status, false);
            }
            catch (Exception ex)
            {
                SetStatus(Loc.F("gravebuilder.export.status_failed", "Export failed: {error}", ("error", ex.Message)), true);
            }
        }

        // ---- Parts (save a selected cell area, place it elsewhere) ----

        /// <summary>Where saved parts live — next to the plugin DLL, mirroring the structures folder.</summary>
        private static string PartsDir() =>
            Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), PartsDirName);

        /// <summary>The part FILE name a display name saves under: the same restriction as
        /// structure ids (digits, lowercase letters, underscores), or null if nothing usable
        /// is left.</summary>
        private static string PartFileId(string name)
        {
            // Characters matched by PartNameInvalid become underscores, and underscores at either
            // end are trimmed. The result is returned only if IdPattern accepts it; otherwise the
            // result is null, which SavePart reports as a bad name.
            string s = PartNameInvalid.Replace((name ?? "").Trim().ToLowerInvariant(), "_").Trim('_');
            // Cutting to the length cap can leave a trailing underscore, which is trimmed. Two
            // long names that agree up to the cap fold to the same file id.
            if (s.Length > MaxPartFileNameLength)
                s = s.Substring(0, MaxPartFileNameLength).TrimEnd('_');      // keep file names tidy
            return IdPattern.IsMatch(s) ? s : null;
        }

        /// <summary>
        /// Each clip cell becomes its q/r offset plus either an explicit null for an empty cell or
        /// a layer/tile object. A null tile is written as Substrate, matching how ReadPart fills a
        /// missing tile.
        /// </summary>
        private static JObject PartToJson(string name, IEnumerable<ClipCell> clip)
        {
            var arr = new JArray();
            foreach (var c in clip)
                arr.Add(new JObject
                {
                    ["q"] = c.Offset.x, ["r"] = c.Offset.y,
                    ["cell"] = c.Cell.HasValue
                        ? (JToken)new JObject { ["layer"] = (int)c.Cell.Value.layer, ["tile"] = c.Cell.Value.tile ?? Substrate }
                        : JValue.CreateNull(),
                });
            return new JObject { ["name"] = name, ["cells"] = arr };
        }

        /// <summary>Parses a part file; throws <see cref="InvalidDataException"/> with a
        /// specific reason on a malformed entry (missing fields, out-of-range layer, a cell
        /// offset twice, or no cells at all).</summary>
        private static List<ClipCell> ReadPart(string path, out string name)
        {
            // Malformed JSON throws from the parser itself rather than as InvalidDataException;
            // RefreshPartsList catches any Exception, so both kinds skip the file.
            var o = JObject.Parse(File.ReadAllText(path));
            var nameTok = o["name"];
            // The name falls back to the file name without extension when it is missing, not a
            // string, or only whitespace.
            name = nameTok?.Type == JTokenType.String && ((string)nameTok).Trim().Length > 0
                ? ((string)nameTok).Trim()
                : Path.GetFileNameWithoutExtension(path);

            var cells = o["cells"] as JArray;
            if (cells == null || cells.Count == 0) throw new InvalidDataException("no \"cells\" array, or it is empty");

            var clip = new List<ClipCell>(cells.Count);
            // Records each offset read so far; a second entry at the same q/r is rejected rather
            // than silently replacing the first.
            var seen = new HashSet<Vector2Int>();
            for (int i = 0; i < cells.Count; i++)
            {
                if (!(cells[i] is JObject e)) throw new InvalidDataException($"cells[{i}] is not an object");
                // Requiring Integer tokens rejects 1.0 and "1" as well as missing values.
                var qTok = e["q"]; var rTok = e["r"];
                if (qTok == null || qTok.Type != JTokenType.Integer || rTok == null || rTok.Type != JTokenType.Integer)
                    throw new InvalidDataException($"cells[{i}] needs whole-number \"q\" and \"r\"");
                var off = new Vector2Int((int)qTok, (int)rTok);
                if (!seen.Add(off)) throw new InvalidDataException($"cells[{i}] repeats offset q {off.x} r {off.y}");

                var cellTok = e["cell"];
                // A missing "cell" key is an error, while an explicit null is valid and means an
                // empty cell in the part.
                if (cellTok == null) throw new InvalidDataException($"cells[{i}] has no \"cell\" (use null for an empty cell)");
                if (cellTok.Type == JTokenType.Null) { clip.Add(new ClipCell { Offset = off, Cell = null }); continue; }
                if (!(cellTok is JObject ce)) throw new InvalidDataException($"cells[{i}].cell must be an object or null");
                var layTok = ce["layer"];
                // The range is checked on the long value before the byte cast, so an input like
                // 300 is rejected rather than wrapping to a different byte.
                if (layTok == null || layTok.Type != JTokenType.Integer || (long)layTok < 1 || (long)layTok > 5)
                    throw new InvalidDataException($"cells[{i}].cell.layer must be a whole number from 1 to 5");
                var tileTok = ce["tile"];
                // A missing, null or empty tile reads as Substrate, which is the inverse of
                // PartToJson's write. A number or object there throws.
                string tile = tileTok == null || tileTok.Type == JTokenType.Null ? Substrate
                            : tileTok.Type == JTokenType.String ? (string.IsNullOrEmpty((string)tileTok) ? Substrate : (string)tileTok)
                            : throw new InvalidDataException($"cells[{i}].cell.tile must be a string");
                clip.Add(new ClipCell
                {
                    Offset = off,
                    Cell = new SandboxMap.Cell { layer = (byte)(long)layTok, tile = tile },
                });
            }
            return clip;
        }

        /// <summary>
        /// Rebuilt from scratch on each call. The count preview and the counted button label appear
        /// only when the clipboard has cells, and the same ready flag is passed to the button.
        /// </summary>
        private void RefreshPartSaveButton()
        {
            if (_partSaveHost == null) return;
            _partSaveHost.Clear();

            bool ready = _clipboard.Count > 0;
            if (ready)
            {
                // A little preview of what is about to become a part: the clipboard's own
                // tilemap beside the count, so there is never any doubt WHICH selection is
                // about to be saved.
                var row = Row();
                row.style.alignItems = Align.Center; row.style.marginBottom = PanelGap;
                var preview = ClipboardThumb(56f);
                preview.style.marginRight = 12f;
                row.Add(preview);
                row.Add(MetaUi.Text(Loc.F("gravebuilder.parts.save_preview_count", "{n} CELLS READY TO SAVE", ("n", _clipboard.Count)), Face.Body, 15f, MetaUi.Green, 1.2f));
                _partSaveHost.Add(row);
            }
            _partSaveHost.Add(CompactActionBtn(
                ready ? Loc.F("gravebuilder.parts.save_button_count", "SAVE CLIPBOARD AS PART ({n} CELLS)", ("n", _clipboard.Count)) : Loc.T("gravebuilder.parts.save_button", "SAVE CLIPBOARD AS PART"),
                SavePart, ready, null, 15f, 28f));
        }

        private void SavePart()
        {
            CommitAction();
            if (_clipboard.Count == 0)
            {
                SetStatus(Loc.T("gravebuilder.parts.status_clipboard_empty", "The clipboard is empty. Select some cells and press COPY or CUT first."), true);
                return;
            }
            string name = (_partNameText ?? "").Trim();
            if (name.Length == 0) { SetStatus(Loc.T("gravebuilder.parts.status_no_name", "Type a name for the part first."), true); return; }
            // Different display names can fold to the same file id and so share one file; saving
            // the second replaces the first unless the check below applies.
            string id = PartFileId(name);
            if (id == null) { SetStatus(Loc.T("gravebuilder.parts.status_bad_name", "The part name needs at least one letter or digit (it also becomes the file name)."), true); return; }

            try
            {
                string dir = PartsDir();
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, id + ".json");
                bool overwriting = File.Exists(path);
                // A part renamed since it was saved keeps its old file, and its name no longer
                // folds to this id: saving here would overwrite a part of another name.
                var held = _partEntries.FirstOrDefault(e => string.Equals(e.Path, path, StringComparison.OrdinalIgnoreCase));
                // Example: hull.json was saved as "Hull" and later renamed "Wing" inside the file.
                // Saving a new "Hull" folds to "hull", finds the held entry "Wing" folding to
                // "wing", and is refused. A file whose current name still folds to this id is
                // overwritten.
                if (overwriting && held != null && PartFileId(held.Name) != id)
                {
                    SetStatus(Loc.F("gravebuilder.parts.status_file_taken", "{file}.json holds the part '{other}' (renamed); saving '{name}' would overwrite it. Pick another name.", ("file", id), ("other", held.Name), ("name", name)), true);
                    return;
                }
                File.WriteAllText(path, PartToJson(name, _clipboard).ToString(Formatting.Indented));
                // Re-reading the whole folder keeps rows in file order and resets selection,
                // instead of patching one entry in.
                RefreshPartsList();

                SetStatus(overwriting
                    ? Loc.F("gravebuilder.parts.status_overwrote", "Overwrote part '{name}' ({n} cells) as {file}.json in {dir}.", ("name", name), ("n", _clipboard.Count), ("file", id), ("dir", dir))
                    : Loc.F("gravebuilder.parts.status_saved", "Saved part '{name}' ({n} cells) as {file}.json in {dir}.", ("name", name), ("n", _clipboard.Count), ("file", id), ("dir", dir)),
                    false);
            }
            catch (Exception ex)
            {
                SetStatus(Loc.F("gravebuilder.parts.status_save_failed", "Saving the part failed: {error}", ("error", ex.Message)), true);
            }
        }

        /// <summary>Re-reads the parts folder into the list. Bad files are skipped with one
        /// log line each — never an exception out of the rebuild.</summary>
        private void RefreshPartsList()
        {
            // Cleared before listing, so a folder that cannot be read shows an empty list instead
            // of stale entries.
            _partEntries.Clear();
            _partsSkipped = 0;
            try
            {
                string dir = PartsDir();
                if (Directory.Exists(dir))
                {
                    // Sorting paths case-insensitively gives the same row order on every refresh,
                    // whatever order the file system returns.
                    foreach (string path in Directory.GetFiles(dir, "*.json").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
                    {
                        try
                        {
                            string name;
                            List<ClipCell> clip = ReadPart(path, out name);
                            // Per-part tallies for the summary. For example, three cells, two on
                            // layer 2 with tile "x" and one empty, give layers {2: 2}, tiles {"x":
                            // 2}, CellCount 3 and EmptyCount 1. Substrate and empty tile names are
                            // not counted as tiles.
                            var layers = new Dictionary<int, int>();
                            var tiles = new Dictionary<string, int>();
                            foreach (var c in clip)
                            {
                                if (!c.Cell.HasValue) continue;
                                var cell = c.Cell.Value;
                                layers[cell.layer] = layers.TryGetValue(cell.layer, out int lc) ? lc + 1 : 1;
                                if (!string.IsNullOrEmpty(cell.tile) && cell.tile != Substrate)
                                    tiles[cell.tile] = tiles.TryGetValue(cell.tile, out int tc) ? tc + 1 : 1;
                            }
                            _partEntries.Add(new PartEntry
                            {
                                Name = name, Path = path, CellCount = clip.Count,
                                EmptyCount = clip.Count(c => !c.Cell.HasValue),
                                LayerCounts = layers, TileCounts = tiles,
                            });
                        }
                        catch (Exception ex) { _partsSkipped++; Plugin.Log.LogWarning($"MapBuilder: skipping unreadable part '{path}': {ex.Message}"); }
                    }
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"MapBuilder: could not list saved parts: {ex.Message}"); }

            // The old index may now point at a different part or past the end, so selection is
            // cleared and any rename strip closed.
            _partSelected = -1;          // paths changed under the index
            _partRenaming = false;
            RebuildPartsList();
            RefreshPartDetail();
        }

        /// <summary>Repaints the row list from <see cref="_partEntries"/> (summary count,
        /// header, then an empty note or one row per part).</summary>
        private void RebuildPartsList()
        {
            // Does nothing before the list host exists. _partRowPaint is cleared with the rows so
            // paint slot i always matches row i. Hover resets because the hovered element is gone.
            if (_partsListHost == null) return;
            _partsListHost.Clear();
            _partRowPaint.Clear();
            _partHover = -1;

            if (_partsSummary != null)
                _partsSummary.text = _partEntries.Count == 1
                    ? Loc.F("gravebuilder.parts.list_summary_one", "{n} SAVED PART", ("n", _partEntries.Count))
                    : Loc.F("gravebuilder.parts.list_summary_other", "{n} SAVED PARTS", ("n", _partEntries.Count));

            _partsListHost.Add(ListHeader(Loc.T("gravebuilder.parts.list_header", "SAVED PARTS"), true));
            // The empty case returns before painting; _partRowPaint is already empty, so nothing
            // stale can be repainted.
            if (_partEntries.Count == 0)
            {
                _partsListHost.Add(Paragraph(Loc.T("gravebuilder.parts.list_empty", "No saved parts yet. Select some cells on the map, COPY them, then save them below.")));
                return;
            }
            // Each PartRow call appends its paint slot in the same order, which keeps
            // _partRowPaint indices equal to _partEntries indices.
            for (int i = 0; i < _partEntries.Count; i++)
                _partsListHost.Add(PartRow(i, _partEntries[i]));
            PaintPartRows();
        }

        /// <summary>One saved part as a slab row: bordered slab in the accent colour, the
        /// part's tilemap as its icon on the left, then the name in the slab's own tone and
        /// the cell count. Single click selects; double click selects AND loads. Hover
        /// repaints via <see cref="PaintPartRows"/>.</summary>
        private VisualElement PartRow(int index, PartEntry entry)
        {
            // The accent colour is captured once and stored with the row, so repaints use the same
            // colour the row was built with.
            var c = Accent;
            var row = new VisualElement { name = "map-builder-part-row" };
            row.style.flexDirection = FlexDirection.Row; row.style.alignItems = Align.Center;
            row.style.paddingLeft = 18f; row.style.paddingRight = 18f;
            row.style.paddingTop = 9f; row.style.paddingBottom = 9f; row.style.marginBottom = 8f;
            SlabFrame slab = row.Slab(c, false, 12f, 2f);
            var thumb = PartThumb(entry, LoadThumbSize);
            thumb.style.marginRight = 14f;
            row.Add(thumb);
            var name = MetaUi.Text(entry.Name.ToUpperInvariant(), Face.Display, 17f, MetaUi.TextTone(c), 1.5f);
            // Labels ignore picking so the row itself is the pointer target for clicks and hover.
            name.pickingMode = PickingMode.Ignore;
            name.style.flexGrow = 1f; name.style.flexShrink = 1f; name.style.minWidth = 0;
            name.style.whiteSpace = WhiteSpace.NoWrap; name.style.overflow = Overflow.Hidden; name.style.textOverflow = TextOverflow.Ellipsis;
            row.Add(name);
            var count = MetaUi.Text(Loc.F("gravebuilder.parts.row_cells", "{n} CELLS", ("n", entry.CellCount)), Face.Body, 17f, MetaUi.Green, 1.5f);
            count.pickingMode = PickingMode.Ignore;
            count.style.flexShrink = 0f; count.style.marginLeft = 16f;
            row.Add(count);

            // Raw click and pointer events on the row itself.
            row.RegisterCallback<ClickEvent>(e =>
            {
                SelectPartEntry(index);
                if (e.clickCount >= 2) LoadSelectedPart();
            });
            row.RegisterCallback<PointerEnterEvent>(_ => { _partHover = index; PaintPartRows(); });
            // Hover is cleared only if it still belongs to this row, so a leave that arrives after
            // the next row's enter does not wipe the new hover.
            row.RegisterCallback<PointerLeaveEvent>(_ => { if (_partHover == index) _partHover = -1; PaintPartRows(); });
            row.Lift(true);
            // The tuple order (slab, name, colour) is what PaintPartRows unpacks.
            _partRowPaint.Add((slab, name, c));
            return AttachTooltip(row, entry.Name);
        }

        /// <summary>Repaints every row from the current selection + hover state (no rebuild).
        /// Selected reads brightest, hover is one step dimmer; unlit borders sit dimmer still;
        /// the name takes the slab's own tone and reads white when selected.</summary>
        private void PaintPartRows()
        {
            // When a row is both selected and hovered, selected wins: full brightness and a
            // 3-pixel stroke. A hovered row gets 0.85, and any other row gets 0.45 with a 2-pixel
            // stroke.
            for (int i = 0; i < _partRowPaint.Count; i++)
            {
                var (slab, name, c) = _partRowPaint[i];
                bool selected = i == _partSelected, hovered = i == _partHover;
                slab.PaintSlab(c, false, selected ? 1f : hovered ? 0.85f : 0.45f);
                slab.Stroke = selected ? 3f : 2f;
                name.style.color = selected ? Color.white : MetaUi.TextTone(c);
            }
        }

        /// <summary>
        /// Indices come from rows built from the current _partEntries, and every refresh rebuilds
        /// those rows, so the index is in range here.
        /// </summary>
        private void SelectPartEntry(int index)
        {
            _partSelected = index;
            _partRenaming = false;               // a different part — close any open rename strip
            PaintPartRows();
            RefreshPartDetail();
            SetStatus(Loc.F("gravebuilder.parts.status_selected", "Selected part '{name}'.", ("name", _partEntries[index].Name)));
        }

        private void LoadSelectedPart()
        {
            // Guards both the -1 set after a refresh and any index past the end of the list.
            if (_partSelected < 0 || _partSelected >= _partEntries.Count)
            {
                SetStatus(Loc.T("gravebuilder.parts.status_select_first", "Select a part in the list first."), true);
                return;
            }
            LoadPart(_partEntries[_partSelected]);
        }
    }
}
