/*
 * Edits the export form's list of stages and moves saved structures in and out of the builder.
 * Each stage in _bands is an array of strings indexed like BandFields. BandFromJson fills those
 * arrays from a structure def, the row controls edit them in place, and BandsToJson checks them
 * and turns them back into the def's "bands" array. LoadCatalogue and LoadLocal replace the map,
 * reset or refill the form and stages, then call RebuildBands so the rows and colour notes match.
 * Deleting a local structure first opens a confirm dialog; DeleteLocalStructureConfirmed then
 * removes the files inside the structures folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using GraveyardOrbit;
using GraveyardOrbit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ui = GraveyardOrbit.UI.MetaUi;
using Term = GraveyardOrbit.UI.TerminalUi;
using UnityEngine;
using UnityEngine.UIElements;

namespace GraveBuilder
{
    sealed partial class MapBuilderScreen : MonoBehaviour, IHexCanvasHost
    {
        void SetForm(string id, string name, string money)
        {
            // The backing strings are what the export reads. SetValueWithoutNotify updates the
            // visible fields without firing their change callbacks, and the null checks let this
            // run before the fields exist.
            _idText = id; _nameText = name; _moneyText = money;
            _idField?.SetValueWithoutNotify(id);
            _nameField?.SetValueWithoutNotify(name);
            _moneyField?.SetValueWithoutNotify(money);
            // Refreshed once here, after all three values are in place, rather than once per
            // field.
            RefreshExportHints();
        }

        /// <summary>A stage with every field at its default value.</summary>
        static string[] DefaultBand()
        {
            // A fresh array is built on each call, so stages never share storage and editing one
            // cannot change another.
            return BandFields.Select(f => f.Default).ToArray();
        }

        /// <summary>Reads one stage from a structure-def JSON object; keys left out
        /// keep their defaults. evoStage may come as a number or a numeric string.</summary>
        static string[] BandFromJson(JObject b)
        {
            // Starting from the defaults means a key that is missing or null keeps its default.
            // Unknown keys in the object are ignored because only BandFields keys are looked up.
            var values = DefaultBand();
            for (int i = 0; i < BandFields.Length; i++)
            {
                var t = b[BandFields[i].Key];
                if (t == null || t.Type == JTokenType.Null) continue;
                // Floats are written with the invariant culture so the text round-trips through
                // BandValueValid in any locale; for example 0.5 becomes "0.5", never "0,5".
                // Integer and string tokens keep their plain text, so a stored "3" and a stored 3
                // both become "3".
                values[i] = t.Type == JTokenType.Float
                    ? ((float)t).ToString(CultureInfo.InvariantCulture)
                    : t.ToString();
            }
            return values;
        }

        void RebuildBands()
        {
            // Called before the form is built, there is nowhere to draw, so the call does nothing.
            if (_bandHost == null) return;
            _bandHost.Clear();
            // Cell counts per colour are worked out once per rebuild and shared by every row. With
            // no map the dictionary is empty, so every stage reports zero painted cells.
            var counts = _map != null ? _map.LayerCellCounts() : new Dictionary<int, int>();
            // Rows are rebuilt from scratch each time, so stage numbers, unlock text and colour
            // notes always match the current order of _bands.
            for (int i = 0; i < _bands.Count; i++) _bandHost.Add(BandRow(i, counts));
        }

        VisualElement BandRow(int index, Dictionary<int, int> counts)
        {
            // This is the same array stored in _bands, so the swatch and field handlers below
            // write straight into the stage.
            var values = _bands[index];
            var panel = Ui.Panel(Accent, 15f, true, 12f);
            panel.style.marginBottom = PanelGap;

            var head = Row();
            head.style.justifyContent = Justify.SpaceBetween;
            head.style.alignItems = Align.Center;
            head.style.marginBottom = 4f;
            var ident = Row();
            ident.style.alignItems = Align.Center;
            ident.Add(Ui.Text(Loc.F("gravebuilder.export.stage_title", "STAGE {stage}", ("stage", index + 1)), Ui.Face.Display, 20f, AccentLt, 3f, false));
            // Stage 1 (index 0) unlocks first; stage n says it unlocks after stage n-1, which is
            // why it uses the zero-based index without adding one.
            var role = Ui.Text(index == 0
                    ? Loc.T("gravebuilder.export.stage_unlocks_first", "UNLOCKS FIRST")
                    : Loc.F("gravebuilder.export.stage_unlocks_after", "UNLOCKS AFTER STAGE {stage}", ("stage", index)),
                Ui.Face.Body, 14f, DimText, 2f, false);
            role.style.marginLeft = 16f;
            ident.Add(role);
            head.Add(ident);
            head.Add(AttachTooltip(Ui.Key("×", () =>
            {
                // The handler keeps the index captured when the row was built, so the bound check
                // stops a removal past the end of a list that has since shrunk. The rebuild then
                // renumbers every remaining row.
                if (index < _bands.Count) _bands.RemoveAt(index);
                RebuildBands();
                // An empty list is allowed here, but the status text warns that export needs at
                // least one stage.
                SetStatus(_bands.Count == 0
                    ? Loc.T("gravebuilder.export.status_removed_last_stage", "Removed the last stage; export needs at least one (ADD STAGE).")
                    : Loc.F("gravebuilder.export.status_removed_stage", "Removed stage {stage}.", ("stage", index + 1)), false);
            }, 54f, Ui.Crimson), Loc.T("gravebuilder.export.remove_stage_tooltip", "Remove this stage. The stages after it move up one place in the unlock order.")));
            panel.Add(head);

            // The stage's picker colour, drawn as a flat swatch (matching the brush
            // row below) so it can't be mistaken for a button.
            panel.Add(AttachTooltip(GroupLabel(Loc.T("gravebuilder.export.stage_colour_header", "SUBSTRATE COLOUR")), BandFields[BandLayer].Tooltip));
            // If the stored colour does not parse, claimed stays 0, so no swatch is marked
            // selected and BandColourNote reports the value as invalid.
            int claimed; int.TryParse((values[BandLayer] ?? "").Trim(), out claimed);
            var colour = Row();
            colour.style.flexWrap = Wrap.Wrap;
            for (int l = 1; l <= 5; l++)
            {
                // The for-loop variable is shared across iterations, so each button's closure
                // needs its own copy; without it every button would store 6.
                int pick = l;
                var c = StructureSilhouette.LayerColour(l);
                // Clicking stores the colour number as text and rebuilds every row, so the
                // "already uses" notes on later stages update too.
                var btn = Ui.Key(LayerColourName(l), () => { values[BandLayer] = pick.ToString(); RebuildBands(); }, 120f, c);
                colour.Add(SwatchHolder(btn, c, l == claimed));
            }
            panel.Add(colour);
            // The legend joins one "colour: caption" entry for each of the five colours.
            var legend = Paragraph(string.Join("  ·  ", Enumerable.Range(1, 5)
                    .Select(l => Loc.F("gravebuilder.export.layer_legend_item", "{colour}: {caption}", ("colour", LayerColourName(l)), ("caption", LayerCaption(l))))));
            legend.style.marginBottom = 4f;
            panel.Add(legend);

            // Which colours the finished map actually wears, so a stage can't ship
            // claiming nothing.
            BandColourNote(panel, index, claimed, values[BandLayer], counts);

            var fieldGroups = Row();
            fieldGroups.style.flexWrap = Wrap.Wrap;
            fieldGroups.style.alignItems = Align.FlexStart;
            fieldGroups.style.marginTop = 4f;
            panel.Add(fieldGroups);
            // Field groups wrap onto new lines when the panel is narrow; each group gets a
            // tooltip-bearing header followed by its compact fields.
            var health = BandGroup(fieldGroups, Loc.T("gravebuilder.export.stage_health_header", "TILE HEALTH"), BandFields[BandHpSealed].Tooltip);
            // Every field but 0 is a text field here; field 0 is set through the swatches above.
            health.Add(CompactField(values, BandHpSealed, null, 190f));
            var shards = BandGroup(fieldGroups, Loc.T("gravebuilder.export.stage_shards_header", "SHARDS"), null);
            // Fields 3 to 6 go under SHARDS and 7 to 10 under HOSTILES, each with a colour chip
            // taken from its key. Fields 1 and 11 go under COSMETIC.
            for (int f = 3; f <= 6; f++) shards.Add(CompactField(values, f, MarkerColour(BandFields[f].Key)));
            var hostiles = BandGroup(fieldGroups, Loc.T("gravebuilder.export.stage_hostiles_header", "HOSTILES"), null);
            for (int f = 7; f <= 10; f++) hostiles.Add(CompactField(values, f, MarkerColour(BandFields[f].Key)));
            var cosmetic = BandGroup(fieldGroups, Loc.T("gravebuilder.export.stage_cosmetic_header", "COSMETIC"), null);
            cosmetic.Add(CompactField(values, 1, null, 190f));
            cosmetic.Add(CompactField(values, 11, null, 190f));

            return panel;
        }

        /// <summary>Whether the text parses (InvariantCulture for decimals, so a "."
        /// works whatever the locale) and lies within the field's range.</summary>
        static bool BandValueValid(BandField spec, string raw)
        {
            // Null is treated as empty, which fails to parse, so a missing value counts as invalid
            // rather than throwing.
            raw = (raw ?? "").Trim();
            if (spec.IsFloat)
            {
                float f;
                // Both ends of the range are inclusive; with Min 0 and Max 1, both "0" and "1"
                // pass and "1.01" fails.
                return float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out f)
                    && f >= spec.Min && f <= spec.Max;
            }
            int i;
            // Integer fields parse with int.TryParse's default settings, so "2.0" or an empty
            // string is rejected.
            return int.TryParse(raw, out i) && i >= spec.Min && i <= spec.Max;
        }

        /// <summary>The stage list as the structure def's "bands" array. Values that
        /// don't parse or sit out of range return a message instead of being clamped.</summary>
        static JArray BandsToJson(out string error)
        {
            // On success error stays null; on failure the method returns null and error holds the
            // message for the status line.
            error = null;
            var bands = new JArray();
            // Stages are checked in list order and fields in BandFields order; the first bad value
            // stops the whole export, so only one error is reported at a time.
            for (int i = 0; i < _bands.Count; i++)
            {
                var band = new JObject();
                for (int f = 0; f < BandFields.Length; f++)
                {
                    var spec = BandFields[f];
                    var raw = (_bands[i][f] ?? "").Trim();
                    if (!BandValueValid(spec, raw))
                    {
                        // The message uses the one-based stage number; a bad value in _bands[1] is
                        // reported as "Stage 2".
                        error = Loc.F("gravebuilder.export.status_stage_field_invalid", "Stage {stage}: {field} must be {rule}.",
                            ("stage", i + 1), ("field", spec.Label), ("rule", BandValueRule(spec)));
                        return null;
                    }
                    // The value already passed BandValueValid with the same trimmed text and parse
                    // settings, so these Parse calls do not throw. The output holds real JSON
                    // numbers, not strings.
                    if (spec.IsFloat) band[spec.Key] = float.Parse(raw, NumberStyles.Float, CultureInfo.InvariantCulture);
                    else band[spec.Key] = int.Parse(raw);
                }
                bands.Add(band);
            }
            return bands;
        }

        VisualElement BandGroup(VisualElement host, string titleText, string tooltip)
        {
            // The group is added to the host here and then returned, so the caller only fills it
            // with fields.
            var group = new VisualElement();
            group.style.marginRight = 34f;
            group.style.marginBottom = 4f;
            group.Add(AttachTooltip(GroupLabel(titleText), tooltip));
            host.Add(group);
            return group;
        }

        /// <summary>Frames a colour button and puts a strip of its exact colour
        /// under it; the selected swatch gets the selection border.</summary>
        static VisualElement SwatchHolder(VisualElement button, Color exact, bool selected)
        {
            // The swatch layout is fixed: 4px padding, plus margins that space swatches within the
            // wrapping row.
            var holder = new VisualElement
            {
                style =
                {
                    paddingLeft = 4f, paddingRight = 4f, paddingTop = 4f, paddingBottom = 4f,
                    marginRight = 6f, marginBottom = 4f,
                },
            };
            // Unselected swatches still get a 2px border, only clear, so selecting one does not
            // change its size or shift the row.
            Term.Border(holder, 2f, selected ? SelectedEdge : Color.clear);
            holder.Add(button);
            // The stripe ignores picking so clicks on it reach the holder rather than being
            // swallowed.
            var stripe = new VisualElement { pickingMode = PickingMode.Ignore };
            stripe.style.height = 6f;
            stripe.style.marginTop = 4f;
            stripe.style.backgroundColor = exact;
            holder.Add(stripe);
            return holder;
        }

        /// <summary>Which colours the packed map gives cells: the level takes the
        /// FIRST stage claiming a colour, so a stage whose colour is taken unlocks
        /// nothing and a stage whose colour no painted cell wears is a no-op.</summary>
        static void BandColourNote(VisualElement panel, int index, int layer, string raw, Dictionary<int, int> counts)
        {
            string text; Color tone;
            int picked;
            // A colour outside 1-5, or a stored value that does not parse, gets the crimson note
            // that quotes the raw saved text.
            if (layer < 1 || layer > 5 || !int.TryParse((raw ?? "").Trim(), out picked))
            {
                text = Loc.F("gravebuilder.export.colour_note_invalid", "Pick a colour: the saved value '{value}' isn't one of the five (1-5).", ("value", raw));
                tone = Ui.Crimson;
            }
            else
            {
                var colour = LayerColourName(layer);
                // Only earlier stages are scanned, because the first stage with a colour takes its
                // tiles. If stages 1 and 3 both pick colour 2, stage 3's note names stage 1 and
                // stage 1's note shows the cell count.
                int claimed = -1;
                for (int i = 0; i < index; i++)
                {
                    int l;
                    if (int.TryParse((_bands[i][BandLayer] ?? "").Trim(), out l) && l == layer) { claimed = i; break; }
                }
                int count;
                // A colour missing from the counts dictionary means no cells wear it, so it counts
                // as zero.
                int n = counts.TryGetValue(layer, out count) ? count : 0;
                // The checks run in order: a taken colour warns first, then an unpainted colour,
                // and only a free colour with cells gets the dim count, in singular or plural
                // form.
                if (claimed >= 0)
                {
                    text = Loc.F("gravebuilder.export.colour_note_taken", "Stage {stage} already uses {colour}, so this stage gets no tiles (the first stage with a colour takes them all).",
                        ("stage", claimed + 1), ("colour", colour));
                    tone = WarnText;
                }
                else if (n == 0)
                {
                    text = Loc.F("gravebuilder.export.colour_note_unpainted", "No cells on this map are painted {colour}, so this stage has no tiles yet.", ("colour", colour));
                    tone = WarnText;
                }
                else if (n == 1)
                {
                    text = Loc.F("gravebuilder.export.colour_note_count_one", "{n} cell on this map is {colour}.", ("n", n), ("colour", colour));
                    tone = DimText;
                }
                else
                {
                    text = Loc.F("gravebuilder.export.colour_note_count_other", "{n} cells on this map are {colour}.", ("n", n), ("colour", colour));
                    tone = DimText;
                }
            }
            var note = Ui.Text(text, Ui.Face.Body, 15f, tone, 0.5f, true);
            note.style.marginTop = 2f;
            note.style.marginBottom = 6f;
            // Keep everything on the second line one column over.
            PadWrappedTracking(note, 0.5f);
            panel.Add(note);
        }

        /// <summary>One stage field: a small uppercase label above a styled text
        /// field, with a crimson error line shown while the value is invalid.</summary>
        VisualElement CompactField(string[] values, int fieldIndex, Color? chip, float width = 168f)
        {
            // A chip, when given, draws a small square of that colour before the label; when it is
            // null the label stands alone.
            var spec = BandFields[fieldIndex];
            var col = new VisualElement();
            col.style.width = width;
            col.style.marginRight = PanelGap;
            col.style.marginBottom = 4f;
            var head = Row();
            head.style.alignItems = Align.Center;
            if (chip.HasValue)
            {
                var dot = new VisualElement { pickingMode = PickingMode.Ignore };
                dot.style.width = 11f;
                dot.style.height = 11f;
                dot.style.marginRight = 6f;
                dot.style.flexShrink = 0f;
                dot.style.backgroundColor = chip.Value;
                Term.Border(dot, 1f, Ui.Fade(Ui.Ink, 0.35f));
                head.Add(dot);
            }
            var label = Ui.Text(spec.Label.ToUpperInvariant(), Ui.Face.Body, 13f, BodyText, 0f, true);
            label.style.flexShrink = 1f;
            label.style.minWidth = 0f;
            head.Add(label);
            col.Add(head);
            var tf = new TextField();
            // The field shows the stage's current text without firing the change callback
            // registered below.
            tf.SetValueWithoutNotify(values[fieldIndex]);
            StyleInput(tf, 17f);
            tf.style.marginLeft = 0f;
            tf.style.marginRight = 0f;
            tf.style.marginTop = 2f;
            col.Add(tf);
            var error = Ui.Text(Loc.F("gravebuilder.export.field_error", "Must be {rule}.", ("rule", BandValueRule(spec))), Ui.Face.Body, 13f, Ui.Crimson, 0f, true);
            error.style.marginTop = 2f;
            col.Add(error);
            // Each edit is stored as typed, even when invalid, so the user's text is never lost;
            // validity only toggles the error line and the red border.
            tf.RegisterValueChangedCallback(ev =>
            {
                values[fieldIndex] = ev.newValue;
                bool ok = BandValueValid(spec, ev.newValue);
                error.style.visibility = ok ? Visibility.Hidden : Visibility.Visible;
                tf.style.borderLeftColor = tf.style.borderRightColor = tf.style.borderTopColor = tf.style.borderBottomColor = ok ? Ui.Ink : Ui.Crimson;
                // Re-run after each keystroke so the export hints follow the values being typed.
                RefreshExportHints();
            });
            // Validity is applied once at build time as well, so a loaded out-of-range value shows
            // red before any edit.
            bool valid = BandValueValid(spec, values[fieldIndex]);
            error.style.visibility = valid ? Visibility.Hidden : Visibility.Visible;
            tf.style.borderLeftColor = tf.style.borderRightColor = tf.style.borderTopColor = tf.style.borderBottomColor = valid ? Ui.Ink : Ui.Crimson;
            return AttachTooltip(col, spec.Tooltip);
        }

        /// <summary>The plain-language form of a stage field's exact rule, used to
        /// reword a parse error so nobody has to guess at the number.</summary>
        static string BandValueRule(BandField spec)
        {
            if (spec.IsFloat) return Loc.F("gravebuilder.export.rule_decimal", "a number from {min} to {max} (use a '.' for decimals)", ("min", spec.Min), ("max", spec.Max));
            // A maximum at int.MaxValue means no real upper bound, so the message only states the
            // minimum.
            if (spec.Max >= int.MaxValue) return Loc.F("gravebuilder.export.rule_whole_min", "a whole number of {min} or more", ("min", spec.Min));
            return Loc.F("gravebuilder.export.rule_whole_range", "a whole number from {min} to {max}", ("min", spec.Min), ("max", spec.Max));
        }

        bool LoadCatalogue(LoadEntry entry)
        {
            // An entry without a cells asset is refused before the current map is touched.
            if (entry.Def.cells == null) { SetStatus(Loc.F("gravebuilder.structures.status_no_cell_data", "'{name}' has no cell data to load.", ("name", entry.Label)), true); return false; }
            var map = SandboxMap.FromMegastructure(MegastructureData.FromJson(entry.Def.cells.text));
            ReplaceMap(map, Loc.F("gravebuilder.history.loaded_structure_game", "Loaded '{name}'", ("name", entry.Label)));
            // Game catalogue entries do not fill the export form, so the id, name, money and stage
            // list go back to defaults, with exactly one default stage.
            SetForm(DefaultId, DefaultName, DefaultStartingMoney.ToString());
            _bands.Clear(); _bands.Add(DefaultBand());
            RebuildBands();
            SetStatus(Loc.F("gravebuilder.structures.status_loaded_game", "Loaded game structure '{name}': {n} cells. The export form was reset to defaults.", ("name", entry.Label), ("n", _map.cells.Count)));
            return true;
        }

        void DeleteLocalStructureConfirmed(LoadEntry entry)
        {
            try
            {
                // Both paths are made absolute before comparing, so relative or dotted paths
                // cannot pass the folder check by their spelling.
                var root = Path.GetFullPath(StructuresDir());
                var defPath = Path.GetFullPath(entry.DefPath);
                // Deletion goes ahead only when the def file sits directly in the structures
                // folder. The compare ignores case and a trailing separator, so a file in a
                // subfolder is refused too.
                if (!string.Equals(Path.GetDirectoryName(defPath), root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                {
                    SetStatus(Loc.F("gravebuilder.structures.status_delete_refused", "Refusing to delete '{path}': it isn't in {dir}.", ("path", defPath), ("dir", root)), true);
                    return;
                }
                // When the entry has no id, the id comes from the def's file name without its
                // extension.
                var id = entry.Id ?? Path.GetFileNameWithoutExtension(defPath);
                string cellsName = null;
                try
                {
                    if (File.Exists(defPath))
                    {
                        // The def is read only to find its cells file name. A read or parse
                        // failure is logged and falls back to the conventional name instead of
                        // stopping the deletion.
                        var definition = JObject.Parse(File.ReadAllText(defPath));
                        var cellsFile = (string)definition["cells_file"];
                        // Path.GetFileName removes any folder part, so the cells file is always
                        // looked up inside the structures folder.
                        if (!string.IsNullOrEmpty(cellsFile)) cellsName = Path.GetFileName(cellsFile);
                    }
                }
                catch (Exception readError)
                {
                    Plugin.Log.LogWarning("MapBuilder: could not read '" + defPath + "' for its cells_file, using " + id + "_cells.json: " + readError.Message);
                }
                if (string.IsNullOrEmpty(cellsName)) cellsName = id + "_cells.json";
                var cellsPath = Path.Combine(root, cellsName);
                var deleted = new List<string>();
                // Each file is deleted only if it exists, and only deleted files are listed, so a
                // missing cells file is not an error.
                if (File.Exists(defPath)) { File.Delete(defPath); deleted.Add(Path.GetFileName(defPath)); }
                if (File.Exists(cellsPath)) { File.Delete(cellsPath); deleted.Add(cellsName); }
                // The game's catalogue still holds an injected copy this session:
                // record it and tell the player.
                bool inGameToo = false;
                var cat = StructureCatalog.I;
                // Only ids reported as injected are searched. Every matching def in every non-null
                // pool is recorded in _deletedInjected, and one may appear in several pools.
                if (cat != null && !string.IsNullOrEmpty(id) && GraveFramework.StructuresInjectPatch.IsInjected(id))
                {
                    foreach (var pool in new[] {cat.ladder, cat.campaign, cat.chapters, cat.oneShipChapters, cat.demoCampaign, cat.demoTeasers, cat.testLevels})
                    {
                        if (pool == null) continue;
                        foreach (var def in pool)
                            if (def != null && def.id == id) { _deletedInjected.Add(def); inGameToo = true; }
                    }
                }
                // The load list is rebuilt whether or not files were removed, so the deleted entry
                // drops out of the list.
                RefreshLoadList();
                var files = deleted.Count > 0 ? string.Join(" + ", deleted) : Loc.T("gravebuilder.structures.delete_no_files", "no files were left to remove");
                SetStatus(inGameToo
                    ? Loc.F("gravebuilder.structures.status_deleted_in_game", "Deleted structure '{name}' ({files}). It's still in the game's Contracts list this session: click RELOAD MODS on the main menu's Mods page to remove it there too. The map here is unchanged.", ("name", entry.Label), ("files", files))
                    : Loc.F("gravebuilder.structures.status_deleted", "Deleted structure '{name}' ({files}). The map here is unchanged.", ("name", entry.Label), ("files", files)));
            }
            catch (Exception e)
            {
                // On any exception the list is still refreshed, so it shows what is left on disk
                // after a partial delete.
                RefreshLoadList();
                SetStatus(Loc.F("gravebuilder.structures.status_delete_failed", "Deleting '{name}' failed: {error}", ("name", entry.Label), ("error", e.Message)), true);
            }
        }

        void RenameLocalStructure(LoadEntry entry, string newName)
        {
            newName = (newName ?? "").Trim();
            // A name that is blank after trimming is refused before the file is opened.
            if (newName.Length == 0) { SetStatus(Loc.T("gravebuilder.structures.status_rename_empty", "Type a name first."), true); return; }
            try
            {
                var definition = JObject.Parse(File.ReadAllText(entry.DefPath));
                // Only display_name changes; the id, the file names and the cells file stay the
                // same.
                definition["display_name"] = newName;
                File.WriteAllText(entry.DefPath, definition.ToString(Formatting.Indented));
                _structRenaming = false;
                RefreshLoadList();
                // Stay on the renamed tile and refresh its status block in place, so
                // the rename reads as "this entry is now named that" rather than a
                // jump to the top of the list.
                var path = entry.DefPath;
                // Positions in the list can change after the refresh, so the entry is found again
                // by its local def path, ignoring case. If it is not found, the selection is left
                // alone.
                var idx = _loadEntries.FindIndex(e => e.Local && string.Equals(e.DefPath, path, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0) SelectLoadEntry(idx);
                SetStatus(Loc.F("gravebuilder.structures.status_renamed", "Renamed to '{name}'.", ("name", newName)));
            }
            catch (Exception e) { SetStatus(Loc.F("gravebuilder.structures.status_rename_failed", "Renaming failed: {error}", ("error", e.Message)), true); }
        }

        /// <summary>Loads a saved structure from its definition file into the map
        /// and the export form; a missing cells file is reported on the status line.</summary>
        bool LoadLocal(LoadEntry entry)
        {
            var header = JObject.Parse(File.ReadAllText(entry.DefPath));
            var cellsFile = (string)header["cells_file"];
            // Checks come before anything is changed: a missing cells_file key or a missing cells
            // file both return false with the map and form untouched.
            if (string.IsNullOrEmpty(cellsFile)) { SetStatus(Loc.F("gravebuilder.structures.status_no_cells_file", "'{file}' has no cells_file.", ("file", Path.GetFileName(entry.DefPath))), true); return false; }
            // cells_file is taken as relative to the def's own folder.
            var cellsPath = Path.Combine(Path.GetDirectoryName(entry.DefPath), cellsFile);
            if (!File.Exists(cellsPath)) { SetStatus(Loc.F("gravebuilder.structures.status_cells_file_missing", "Cells file '{cells_file}' is missing next to '{file}'.", ("cells_file", cellsFile), ("file", Path.GetFileName(entry.DefPath))), true); return false; }
            var map = SandboxMap.FromMegastructure(MegastructureData.FromJson(File.ReadAllText(cellsPath)));
            ReplaceMap(map, Loc.F("gravebuilder.history.loaded_structure_local", "Loaded '{name}'", ("name", entry.Label)));
            // …and carry the save back into the export form, so renaming or
            // tweaking it re-exports the same structure rather than a default.
            var id = (string)header["id"] ?? Path.GetFileNameWithoutExtension(entry.DefPath);
            // Missing keys fall back in order: the id to the file name, the display name to the
            // id, and the starting money to the default.
            SetForm(id, (string)header["display_name"] ?? id, ((int?)header["starting_money"] ?? DefaultStartingMoney).ToString());
            _bands.Clear();
            var saved = header["bands"] as JArray;
            // Array entries that are not JSON objects are skipped; each object becomes a stage,
            // with missing keys at their defaults.
            if (saved != null) foreach (var t in saved) if (t is JObject b) _bands.Add(BandFromJson(b));
            // The form always keeps at least one stage, so a save with no usable bands loads with
            // a single default stage.
            if (_bands.Count == 0) _bands.Add(DefaultBand());
            RebuildBands();
            // The stage count chooses the singular or plural message.
            SetStatus(_bands.Count == 1
                ? Loc.F("gravebuilder.structures.status_loaded_local_one", "Loaded '{name}': {n} cells; the export form now targets '{id}' ({stages} stage).",
                    ("name", entry.Label), ("n", _map.cells.Count), ("id", id), ("stages", _bands.Count))
                : Loc.F("gravebuilder.structures.status_loaded_local_other", "Loaded '{name}': {n} cells; the export form now targets '{id}' ({stages} stages).",
                    ("name", entry.Label), ("n", _map.cells.Count), ("id", id), ("stages", _bands.Count)));
            return true;
        }

        /// <summary>Opens the modal confirm before removing a mod's structure
        /// files; catalogue (game) entries are shipped assets and never offer it.</summary>
        void DeleteLocalStructure(LoadEntry entry)
        {
            var root = _doc != null ? _doc.rootVisualElement : null;
            // Catalogue entries, a null entry, or a screen with no root element return without
            // showing a dialog.
            if (root == null || entry == null || !entry.Local) return;
            CommitAction();
            // Nothing is deleted until the DELETE button calls DeleteLocalStructureConfirmed with
            // the same entry.
            Term.Confirm(root, "map-builder-confirm-delete", Accent,
                Loc.T("gravebuilder.structures.confirm_delete_title", "DELETE STRUCTURE"),
                Loc.F("gravebuilder.structures.confirm_delete_body", "Delete '{name}'?", ("name", entry.Label)),
                Loc.T("gravebuilder.structures.confirm_delete_button", "DELETE"),
                () => DeleteLocalStructureConfirmed(entry));
        }

    }
}
