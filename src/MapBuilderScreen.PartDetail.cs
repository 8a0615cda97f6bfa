/*
 * Builds the detail card for the saved part picked from the parts list, and handles loading,
 * deleting and renaming that part's file. RefreshPartDetail clears _partDetailHost and rebuilds it
 * from _partEntries[_partSelected]: a hero column with thumbnail, name and buttons, and a stats
 * column filled by AddPartStatsPanel. _partRenaming decides whether the hero shows a rename field
 * with SAVE/CANCEL or the plain name with LOAD/RENAME/DELETE, and every toggle rebuilds the card.
 * LoadPart, DeletePart and RenamePart read or change the part file on disk, report through
 * SetStatus, and refresh the list where the file set or its names may have changed.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GraveyardOrbit;
using GraveyardOrbit.UI;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace GraveBuilder
{
    internal sealed partial class MapBuilderScreen : MonoBehaviour, IHexCanvasHost
    {
        readonly Dictionary<string, VisualElement> _panels = new();
        readonly Dictionary<string, VisualElement> _panelKeyHosts = new();
        readonly Dictionary<LibraryTab, VisualElement> _libraryTabPages = new();
        readonly Dictionary<string, VisualElement> _toolHolders = new();
        readonly Dictionary<string, Label> _statValues = new();
        readonly List<LoadEntry> _loadEntries = new();
        readonly List<VisualElement> _loadHolders = new();
        readonly List<(SlabFrame Frame, Label Name, Color Base)> _loadRowPaint = new();
        readonly List<PartEntry> _partEntries = new();
        readonly List<(SlabFrame Frame, Label Name, Color Base)> _partRowPaint = new();
        readonly List<Vector2Int> _lineCells = new();
        /// <summary>
        /// -1 means no row is selected or hovered.
        /// </summary>
        int _loadSelected = -1, _loadHover = -1;
        /// <summary>
        /// RefreshPartDetail reads _partSelected as an index into _partEntries, so it must stay -1
        /// or point at an existing entry to show a part.
        /// </summary>
        int _partSelected = -1, _partHover = -1;
        List<PanelDef> _panelDefs = new();

        // ---- Saved parts ----------------------------------------------------
        // A part is a saved clipboard file. Loading one copies its cells into
        // the clipboard and enters paste mode, so left-clicking the map then
        // stamps it.
        void RefreshPartDetail()
        {
            // With no host built yet there is nothing to draw into, so this returns quietly.
            if (_partDetailHost == null) return;
            _partDetailHost.Clear();
            // Catches both -1 and a stale index, e.g. _partSelected 5 after the list shrank to 3
            // entries, and shows a centred placeholder instead.
            if (_partSelected < 0 || _partSelected >= _partEntries.Count)
            {
                var empty = MetaUi.Panel(Neutral, 15f, true, 12f);
                empty.style.flexGrow = 1f;
                empty.style.justifyContent = Justify.Center;
                empty.style.alignItems = Align.Center;
                empty.Add(Paragraph(Loc.T("gravebuilder.parts.detail_empty",
                    "Select a part from the list to see it here.")));
                _partDetailHost.Add(empty);
                return;
            }

            // The button lambdas below capture this entry, so each button acts on the part shown
            // when the card was built.
            var entry = _partEntries[_partSelected];
            // Accent slab, one row: a hero column to the left of a stretching
            // stats column.
            var card = MetaUi.Panel(Accent, 15f, true, PanelEdge);
            card.style.flexGrow = 1f;
            _partDetailHost.Add(card);

            var row = Row();
            row.style.flexGrow = 1f;
            row.style.alignItems = Align.Stretch;
            card.Add(row);

            var hero = DetailHero(row);
            hero.Add(PartThumb(entry, 320f));

            // Rename mode replaces the title and the action row with an editable name and
            // SAVE/CANCEL buttons.
            if (_partRenaming)
            {
                var nameSlot = new VisualElement();
                nameSlot.style.width = 320f;
                nameSlot.style.marginTop = 24f;
                // The field opens with the pending text, or the current name when none is pending,
                // and every edit writes back to _partRenameText, so SAVE always sends the latest
                // text.
                nameSlot.Add(Field(Loc.T("gravebuilder.parts.rename_label", "NEW NAME"),
                    _partRenameText ?? entry.Name, v => _partRenameText = v, out _));
                hero.Add(nameSlot);
                var renameActions = Row();
                renameActions.style.justifyContent = Justify.Center;
                renameActions.style.marginTop = 4f;
                renameActions.style.marginBottom = 16f;
                var save = CompactActionBtn(Loc.T("gravebuilder.parts.rename_save", "SAVE NAME"),
                    () => RenamePart(entry, _partRenameText), true, Accent, 17f, 30f);
                save.style.marginRight = PanelGap;
                renameActions.Add(save);
                renameActions.Add(CompactActionBtn(Loc.T("gravebuilder.parts.rename_cancel", "CANCEL"),
                    () => { _partRenaming = false; RefreshPartDetail(); }, true, default, 17f, 30f));
                hero.Add(renameActions);
            }
            else
            {
                var name = MetaUi.Text(entry.Name.ToUpperInvariant(), MetaUi.Face.Display, 32f,
                    MetaUi.TextTone(Accent), 2f, false);
                name.style.marginTop = 24f;
                MetaUi.Center(name);
                hero.Add(name);
            }

            // Example: 12 cells with 2 empty gives "SAVED PART · 12 cells (2 empty, which erase
            // when pasted) · name.json". With no empty cells the note collapses to "".
            // Path.GetFileName drops the folder.
            string sub = Loc.F("gravebuilder.parts.detail_sub",
                "SAVED PART · {n} cells{empty_note} · {file}",
                ("n", entry.CellCount),
                ("empty_note", entry.EmptyCount > 0
                    ? Loc.F("gravebuilder.parts.detail_empty_note",
                        " ({empty} empty, which erase when pasted)", ("empty", entry.EmptyCount))
                    : ""),
                ("file", Path.GetFileName(entry.Path)));
            var subLabel = MetaUi.Text(sub, MetaUi.Face.Body, 16f, DimText, 1.5f, true);
            subLabel.style.maxWidth = 480f;
            subLabel.style.marginTop = 6f;
            subLabel.style.marginBottom = 20f;
            MetaUi.Center(subLabel);
            hero.Add(subLabel);

            var tagline = MetaUi.Text(Loc.T("gravebuilder.parts.detail_desc",
                "A saved clipboard. Loading it replaces the clipboard and takes you back to the map "
                + "in paste mode: left-click stamps it. Deleting it removes its file; the clipboard "
                + "is unchanged either way."),
                MetaUi.Face.Body, 17f, BodyText, 0.5f, true);
            tagline.style.maxWidth = 480f;
            tagline.style.marginBottom = 24f;
            MetaUi.Center(tagline);
            hero.Add(tagline);

            // The load, rename and delete buttons are left out while renaming, so only SAVE and
            // CANCEL can act.
            if (!_partRenaming)
            {
                var actions = Row();
                actions.style.flexWrap = Wrap.Wrap;
                actions.style.justifyContent = Justify.Center;
                var load = CompactActionBtn(Loc.T("gravebuilder.parts.load_button", "LOAD INTO CLIPBOARD"),
                    () => LoadPart(entry), true, Accent, 17f, 36f);
                load.style.marginRight = PanelGap;
                actions.Add(AttachTooltip(load, Loc.T("gravebuilder.parts.load_tooltip",
                    "Replaces the clipboard with this part and takes you back to the map in paste "
                    + "mode: left-click stamps it.")));
                var rename = CompactActionBtn(Loc.T("gravebuilder.parts.rename_button", "RENAME"),
                    () => { _partRenaming = true; _partRenameText = entry.Name; RefreshPartDetail(); },
                    true, default, 17f, 36f);
                rename.style.marginRight = PanelGap;
                actions.Add(rename);
                actions.Add(AttachTooltip(CompactActionBtn(Loc.T("gravebuilder.parts.delete_button", "DELETE"),
                    () => DeletePart(entry), true, MetaUi.Crimson, 17f, 36f),
                    Loc.T("gravebuilder.parts.delete_tooltip",
                        "Delete this part's file. The clipboard is unchanged.")));
                hero.Add(actions);
            }

            // Stats go in the stretching column on the right of the hero.
            AddPartStatsPanel(DetailStatsColumn(row), entry);
        }

        // STRUCTURE DATA section for a saved part, plus teal COMPOSITION NOTES.
        static void AddPartStatsPanel(VisualElement host, PartEntry entry)
        {
            var data = StatCard(Accent);
            data.Add(Head(Loc.T("gravebuilder.parts.data_head", "STRUCTURE DATA"), true, null));
            MetaUi.TableRow(data, Loc.T("gravebuilder.structures.stat_tiles", "TILES"),
                entry.CellCount.ToString("n0", Loc.Culture));
            if (entry.EmptyCount > 0)
            {
                MetaUi.TableRow(data, Loc.T("gravebuilder.parts.stat_empty", "EMPTY CELLS"),
                    entry.EmptyCount.ToString("n0", Loc.Culture), DimText);
            }

            var notes = new List<string>();
            if (entry.LayerCounts != null)
            {
                // Layers appear in ascending numeric order. Each one adds a coloured row and a
                // matching note.
                foreach (int layer in entry.LayerCounts.Keys.OrderBy(k => k))
                {
                    MetaUi.TableRow(data, LayerColourName(layer),
                        entry.LayerCounts[layer].ToString("n0", Loc.Culture), StructureSilhouette.LayerColour(layer));
                    notes.Add(LayerColourName(layer) + " — " + LayerCaption(layer));
                }
            }
            if (entry.TileCounts != null)
            {
                // Resolved special tiles come first in their own order, then any other keys from
                // the counts in ordinal order, flagged non-hostile. Example: special [A, B] with
                // counts {B:3, Z:1, A:0} lists B, then Z; A is skipped below.
                var specialTiles = ResolveSpecialTiles();
                var resolvedKeys = new HashSet<string>(specialTiles.Select(t => t.Key));
                foreach (var (key, hostile) in specialTiles.Select(t => (t.Key, t.Hostile))
                    .Concat(entry.TileCounts.Keys.Where(k => !resolvedKeys.Contains(k))
                        .OrderBy(k => k, System.StringComparer.Ordinal).Select(k => (k, false))))
                {
                    // Absent keys and zero or negative counts get no row and no note.
                    if (!entry.TileCounts.TryGetValue(key, out int n) || n <= 0) continue;
                    string label = TileLabel(key);
                    // When _instance is set its MarkerColour picks the tone. Otherwise hostile
                    // tiles are crimson and others teal.
                    Color tone = _instance != null ? _instance.MarkerColour(key)
                        : (hostile ? MetaUi.Crimson : MetaUi.TealLt);
                    MetaUi.TableRow(data, label, n.ToString("n0", Loc.Culture), tone);
                    notes.Add(hostile
                        ? Loc.F("gravebuilder.parts.note_hostile_tile",
                            "Carries {label} tiles — hostiles nest here.", ("label", label))
                        : Loc.F("gravebuilder.parts.note_rich_tile",
                            "Carries {label} tiles — a rich deposit.", ("label", label)));
                }
            }
            host.Add(data);

            // Skipped entirely when no layers or tiles produced a note.
            if (notes.Count > 0)
            {
                var card = StatCard(MetaUi.TealLt);
                card.Add(Head(Loc.T("gravebuilder.structures.notes_head", "COMPOSITION NOTES"),
                    true, MetaUi.TealLt));
                foreach (var n in notes) MetaUi.Bullet(card, n);
                host.Add(card);
            }
        }

        void LoadPart(PartEntry entry)
        {
            // Runs before the file is read, so it happens even when loading fails.
            CommitAction();
            List<ClipCell> cells;
            string name;
            // A read failure leaves the clipboard as it was, reports the error and refreshes the
            // list, in case the file has gone.
            try { cells = ReadPart(entry.Path, out name); }
            catch (System.Exception ex)
            {
                SetStatus(Loc.F("gravebuilder.parts.status_load_failed",
                    "Loading part '{name}' failed: {error}",
                    ("name", entry.Name), ("error", ex.Message)), true, true);
                RefreshPartsList();
                return;
            }

            // The clipboard list is refilled in place, and _clipboardVersion is bumped to mark
            // that its contents changed.
            _clipboard.Clear();
            _clipboard.AddRange(cells);
            _clipboardVersion++;
            // Uses the name ReadPart returned rather than entry.Name. SetValueWithoutNotify
            // updates the field without firing its change callback.
            _partNameText = name;
            _partNameField?.SetValueWithoutNotify(name);
            _pasteMode = true;
            _canvas?.Repaint();
            RefreshClipboardButtons();
            // Cells with no value are the empty holes that erase when pasted.
            int holes = cells.Count(c => !c.Cell.HasValue);
            SetStatus(Loc.F("gravebuilder.parts.status_loaded",
                "Loaded part '{name}' ({n} cells{empty_note}) and entered paste mode. Left-click to "
                + "stamp it; right-click or CANCEL PASTE stops.",
                ("name", name), ("n", cells.Count),
                ("empty_note", holes > 0
                    ? Loc.F("gravebuilder.parts.status_loaded_empty_note", ", {empty} empty",
                        ("empty", holes)) : "")),
                false, true);
            // Off to the map, where it can be stamped.
            CloseLibrary();
        }

        /// <summary>
        /// The clipboard is never touched here, only the file on disk.
        /// </summary>
        void DeletePart(PartEntry entry)
        {
            try
            {
                // A file that is already gone counts as deleted rather than as an error.
                if (File.Exists(entry.Path)) File.Delete(entry.Path);
                // The list is rebuilt before the status is set, so the deleted part drops out of
                // it.
                RefreshPartsList();
                SetStatus(Loc.F("gravebuilder.parts.status_deleted",
                    "Deleted part '{name}' ({file}). The clipboard is unchanged.",
                    ("name", entry.Name), ("file", Path.GetFileName(entry.Path))), false, true);
            }
            catch (System.Exception ex)
            {
                SetStatus(Loc.F("gravebuilder.parts.status_delete_failed",
                    "Deleting part '{name}' failed: {error}",
                    ("name", entry.Name), ("error", ex.Message)), true, true);
            }
        }

        void RenamePart(PartEntry entry, string newName)
        {
            // Null counts as empty and surrounding spaces are trimmed, so "   " is rejected.
            newName = (newName ?? "").Trim();
            if (newName.Length == 0)
            {
                SetStatus(Loc.T("gravebuilder.parts.status_rename_empty", "Type a name first."),
                    true, true);
                return;
            }

            try
            {
                // Only the JSON "name" property is rewritten and everything else in the file is
                // kept. The file name and path stay the same, so the path still identifies the
                // part.
                var root = JObject.Parse(File.ReadAllText(entry.Path));
                root["name"] = newName;
                File.WriteAllText(entry.Path, root.ToString(Formatting.Indented));
                // The path is copied before the list is rebuilt, because the refresh replaces the
                // entries. The part is then found again by path, ignoring case, and reselected.
                string path = entry.Path;
                // Cleared before the refresh, so the rebuilt card shows the normal name and
                // buttons.
                _partRenaming = false;
                RefreshPartsList();
                int i = _partEntries.FindIndex(e =>
                    string.Equals(e.Path, path, System.StringComparison.OrdinalIgnoreCase));
                // If the file no longer appears in the list, the selection is left unchanged.
                if (i >= 0) SelectPartEntry(i);
                SetStatus(Loc.F("gravebuilder.parts.status_renamed",
                    "Renamed part to '{name}'.", ("name", newName)), false, true);
            }
            catch (System.Exception ex)
            {
                // A parse or write failure throws before _partRenaming is cleared, so the rename
                // editor stays open with the typed text.
                SetStatus(Loc.F("gravebuilder.parts.status_rename_failed",
                    "Renaming part failed: {error}", ("error", ex.Message)), true, true);
            }
        }
    }
}
