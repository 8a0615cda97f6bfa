/*
 * Builds the contents of the map builder's side panels: the palette of paint tools, the tools
 * section, the map section, and the numeric controls they share. Each brush or radius control
 * pairs a slider with a text field. Both write the same static fields, and each updates the other
 * with SetValueWithoutNotify, so neither change handler re-triggers the other. The tools section
 * only creates empty row containers and stores them in fields. A set of static properties exposes
 * the editor's mode flags to the canvas side. Small label builders keep the margins consistent
 * across headings, group labels and paragraphs.
 */
using GraveyardOrbit;
using GraveyardOrbit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace GraveBuilder
{
    internal sealed partial class MapBuilderScreen : MonoBehaviour, IHexCanvasHost
    {
        // -- panel assembly --

        void BuildPalette(VisualElement content)
        {
            // Lays out the palette from top to bottom: five substrate layer swatches, a legend,
            // enemy markers, resource pickups, then ERASE. Elements appear in the order they are
            // added to content.
            content.Add(Head(Loc.T("gravebuilder.palette.head", "PALETTE"), true));
            content.Add(SubHead(Loc.T("gravebuilder.palette.substrate_header", "SUBSTRATE LAYERS")));
            content.Add(Paragraph(Loc.T("gravebuilder.palette.substrate_body",
                "Each layer resists every weapon type except the one named on its swatch, which still does full damage; Layer 1 has no resistance at all.")));
            var sub = Row();
            sub.style.flexWrap = Wrap.Wrap;
            // Layers run from 1 to 5 inclusive, matching the five named cases in LayerColourName
            // and LayerCaption.
            for (int layer = 1; layer <= 5; layer++)
            {
                // The loop variable is copied so that each button's lambda captures its own layer.
                // A C# for loop has a single variable, so capturing layer directly would give
                // every button its final value of 6.
                int l = layer;
                Color sw = StructureSilhouette.LayerColour(l);
                // A substrate tool passes its own layer to SelectTool. The special tiles further
                // down pass _layer instead.
                sub.Add(ToolHolder(SubstrateKey(l), MetaUi.Key(LayerColourName(l), () => SelectTool(Substrate, l), 120f, sw),
                    sw, LayerCaption(l)));
            }
            content.Add(sub);
            // Produces one line of five "colour: caption" items, joined by a spaced middle dot.
            content.Add(Paragraph(string.Join("  ·  ", Enumerable.Range(1, 5).Select(l => Loc.F("gravebuilder.palette.layer_legend_item", "{colour}: {caption}", ("colour", LayerColourName(l)), ("caption", LayerCaption(l)))))));

            content.Add(SubHead(Loc.T("gravebuilder.palette.special_header", "SPECIAL TILES")));
            content.Add(GroupLabel(Loc.T("gravebuilder.palette.enemy_header", "ENEMY ENCOUNTERS")));
            content.Add(Paragraph(Loc.T("gravebuilder.palette.enemy_body",
                "Paints a hidden enemy marker. Destroying this tile (or mining close to it) wakes the enemy it hides.")));
            // The resolved list is logged once and then filtered twice. Entries with Material
            // false become enemy markers, and entries with Material true become resource pickups.
            // Each entry therefore lands in exactly one of the two rows.
            List<SpecialTileEntry> specials = ResolveSpecialTiles();
            LogSpecialTiles(specials);
            var enemyRow = Row();
            enemyRow.style.flexWrap = Wrap.Wrap;
            foreach (SpecialTileEntry entry in specials.Where(e => !e.Material))
            {
                string key = entry.Key;
                Color markerColour = MarkerColour(key);
                // The lambda reads _layer when the button is clicked, not when the panel is built.
                // The special tool is therefore selected with whatever layer is current at that
                // moment, which is how a special tile keeps the cell's layer colour.
                enemyRow.Add(ToolHolder(key, MetaUi.Key(entry.Label, () => SelectTool(key, _layer), 196f, markerColour), markerColour, null));
            }
            content.Add(enemyRow);
            content.Add(GroupLabel(Loc.T("gravebuilder.palette.resource_header", "RESOURCE PICKUPS")));
            content.Add(Paragraph(Loc.T("gravebuilder.palette.resource_body", "Seeds an extra resource pickup into this tile to mine.")));
            var matRow = Row();
            matRow.style.flexWrap = Wrap.Wrap;
            foreach (SpecialTileEntry entry in specials.Where(e => e.Material))
            {
                string key = entry.Key;
                Color markerColour = MarkerColour(key);
                matRow.Add(ToolHolder(key, MetaUi.Key(entry.Label, () => SelectTool(key, _layer), 196f, markerColour), markerColour, null));
            }
            // ERASE is appended to the end of the resource row rather than getting a row of its
            // own. It is coloured crimson so it stands apart from the marker colours.
            matRow.Add(ToolHolder(Erase, MetaUi.Key(Loc.T("gravebuilder.palette.erase", "ERASE"), () => SelectTool(Erase, _layer), 196f, MetaUi.Crimson), MetaUi.Crimson, null));
            content.Add(matRow);
            content.Add(Paragraph(Loc.T("gravebuilder.palette.paint_help", "Left-drag paints the selected tool. Right-drag erases. Special tiles keep the cell's existing layer colour.")));
        }

        /// <summary>
        /// Builds the tools section. The toggle, history, selection, loop and clipboard rows are
        /// created empty and kept in fields. Their position on the panel is fixed here by the order
        /// in which they are added.
        /// </summary>
        void BuildTools(VisualElement content)
        {
            content.Add(Head(Loc.T("gravebuilder.tools.head", "TOOLS"), true));
            BuildBrushControl(content);
            content.Add(Paragraph(Loc.T("gravebuilder.tools.intro", "These change how your next paint stroke behaves — hover any button for exactly what it does.")));
            // The toggle, loop and clipboard holders are plain VisualElements, so they stack their
            // children in a column. The history and selection holders come from Row and lay out
            // horizontally.
            _toggleRow = new VisualElement();
            content.Add(_toggleRow);
            _historyRow = Row();
            content.Add(_historyRow);
            content.Add(ResetViewBtn());

            content.Add(SubHead(Loc.T("gravebuilder.tools.selection_header", "SELECTION & CLIPBOARD")));
            content.Add(Paragraph(Loc.T("gravebuilder.tools.selection_body", "Select cells, then copy/cut/paste them elsewhere on the map.")));
            _selectRow = Row();
            content.Add(_selectRow);
            _loopRow = new VisualElement();
            content.Add(_loopRow);
            _clipRow = new VisualElement();
            content.Add(_clipRow);
        }

        /// <summary>
        /// Builds the map section: the radius control first, so the NEW, GROW and SHRINK buttons
        /// sit beneath the field they read, followed by the sandbox override actions.
        /// </summary>
        void BuildMap(VisualElement content)
        {
            content.Add(Head(Loc.T("gravebuilder.map.head", "MAP"), true));
            BuildRadiusControl(content);
            // NewMap receives true for a filled map and false for an empty one.
            content.Add(PairRow(
                ActionBtn(Loc.T("gravebuilder.map.new_filled", "NEW (FILLED)"), () => NewMap(true)),
                ActionBtn(Loc.T("gravebuilder.map.new_empty", "NEW (EMPTY)"), () => NewMap(false))));
            content.Add(PairRow(
                AttachTooltip(ActionBtn(Loc.T("gravebuilder.map.grow_to_radius", "GROW TO RADIUS"), GrowToRadius), Loc.T("gravebuilder.map.grow_to_radius_tooltip", "Extends the map to the radius field above. Never touches cells.")),
                AttachTooltip(ActionBtn(Loc.T("gravebuilder.map.shrink_to_radius", "SHRINK TO RADIUS"), ShrinkToRadius), Loc.T("gravebuilder.map.shrink_to_radius_tooltip", "Trims the map down to the radius field above, deleting any painted cells outside it (asks first if that would delete anything). Can be undone."))));
            content.Add(Paragraph(Loc.T("gravebuilder.map.override_intro",
                "Quick, private test: your next real mining sortie uses this map, but it never appears in the Contracts list. Use the EXPORT tab (STRUCTURES & PARTS, bottom bar) to publish a map properly instead.")));
            content.Add(AttachTooltip(ActionBtn(Loc.T("gravebuilder.map.save_override", "SAVE AS SANDBOX OVERRIDE"), SaveOverride), Loc.T("gravebuilder.map.save_override_tooltip", "Writes this map as a one-off override: the next time you fly a real mining sortie, it uses this instead of its normal structure. Doesn't touch the Contracts list.")));
            content.Add(PairRow(
                AttachTooltip(ActionBtn(Loc.T("gravebuilder.map.load_override", "LOAD OVERRIDE"), LoadOverride), Loc.T("gravebuilder.map.load_override_tooltip", "Loads the saved override back into this editor, replacing the current map (can be undone).")),
                AttachTooltip(ActionBtn(Loc.T("gravebuilder.map.remove_override", "REMOVE OVERRIDE"), RemoveOverride), Loc.T("gravebuilder.map.remove_override_tooltip", "Deletes the saved override. Your next sortie goes back to the game's normal structures; this editor's map is unchanged."))));
        }

        // -- canvas/panel bridge --
        static bool FillActive => _fillMode;
        static bool MirrorActive => _mirror;
        static bool AxisMirrorActive => _axisMirror;
        static bool SelectActive => _selectMode;
        /// <summary>
        /// Paste mode only counts as active when the clipboard holds at least one entry. With an
        /// empty clipboard this reports false even if _pasteMode is set.
        /// </summary>
        static bool PasteModeActive => _pasteMode && _clipboard.Count > 0;
        static bool LineActive => _lineMode;
        static bool CircleActive => _circleMode;
        static bool AutoFillLoopsActive => _autoFillLoops;

        // -- controls --

        void BuildBrushControl(VisualElement content)
        {
            // The caption's upper bound is MaxBrush plus BrushDisplayOffset, which is the same
            // conversion the slider and field use. The user always sees display values, while
            // _brush holds the internal size.
            Label hint = MetaUi.Text(Loc.F("gravebuilder.tools.brush_caption", "Brush size (1-{max}): cells around the cursor, 1 = one cell", ("max", MaxBrush + BrushDisplayOffset)), MetaUi.Face.Ui, 18f, BodyText, wrap: true);
            hint.style.marginBottom = 4f;
            content.Add(hint);
            var row = Row();
            row.style.alignItems = Align.Center;
            row.style.marginBottom = PanelGap;
            content.Add(row);

            // 11 steps, one per brush size.
            _brushSlider = new SliderInt(1, 11, SliderDirection.Horizontal, 0f);
            // The slider shows the display value: the internal _brush plus BrushDisplayOffset.
            _brushSlider.SetValueWithoutNotify(_brush + BrushDisplayOffset);
            _brushSlider.style.flexGrow = 1f;
            _brushSlider.style.marginLeft = 0f;
            _brushSlider.style.marginRight = 12f;
            _brushSlider.style.height = 30f;
            StyleSlider(_brushSlider);
            _brushSlider.RegisterValueChangedCallback(e =>
            {
                // This converts back to the internal size and clamps it to 0..MaxBrush. The text
                // and the field are then rewritten from the clamped value, so they always agree
                // with _brush. The canvas is repainted so the brush preview updates straight away.
                _brush = Mathf.Clamp(e.newValue - BrushDisplayOffset, 0, MaxBrush);
                _brushText = (_brush + BrushDisplayOffset).ToString();
                _brushField?.SetValueWithoutNotify(_brushText);
                _canvas?.Repaint();
            });
            row.Add(_brushSlider);

            _brushField = new TextField();
            // A null _brushText is shown as an empty field.
            _brushField.SetValueWithoutNotify(_brushText ?? "");
            StyleInput(_brushField, 20f);
            _brushField.style.width = 80f;
            _brushField.style.flexShrink = 0f;
            _brushField.style.marginLeft = 0f;
            _brushField.style.marginRight = 0f;
            _brushField.RegisterValueChangedCallback(e =>
            {
                // The raw text is stored even when it is not a number, so the user can type
                // freely. _brush and the slider only change when the trimmed text parses as an
                // int. For example, "abc" leaves _brush unchanged.
                _brushText = e.newValue;
                if (int.TryParse((e.newValue ?? "").Trim(), out int n))
                {
                    // A parsed value outside the range is clamped before it is stored. The field
                    // keeps the typed text while the slider jumps to the clamped position.
                    _brush = Mathf.Clamp(n - BrushDisplayOffset, 0, MaxBrush);
                    _brushSlider?.SetValueWithoutNotify(_brush + BrushDisplayOffset);
                    _canvas?.Repaint();
                }
            });
            // When the field loses focus, NormaliseIntField receives the text by ref along with
            // the brush's current display value.
            _brushField.RegisterCallback<FocusOutEvent>(_ => NormaliseIntField(_brushField, ref _brushText, _brush + BrushDisplayOffset));
            row.Add(_brushField);
        }

        void BuildRadiusControl(VisualElement content)
        {
            // The range in the caption uses the same MinRadius and MaxRadius that bound the slider
            // and the clamps below.
            Label hint = MetaUi.Text(Loc.F("gravebuilder.map.radius_caption", "Radius ({min}-{max}): size of a new map, or the target for GROW/SHRINK TO RADIUS", ("min", MinRadius), ("max", MaxRadius)), MetaUi.Face.Ui, 18f, BodyText, wrap: true);
            hint.style.marginBottom = 4f;
            content.Add(hint);
            var row = Row();
            row.style.alignItems = Align.Center;
            row.style.marginBottom = PanelGap;
            content.Add(row);

            // The slider's starting value comes from the saved text. If the text is null, blank or
            // unparseable, the seed is 0. A seed of 0 falls back to DefaultRadius, including a
            // literal "0". Any other value is clamped to the range, so "-3" starts at MinRadius.
            int.TryParse((_radiusText ?? "").Trim(), out int seed);
            int initial = Mathf.Clamp(seed == 0 ? DefaultRadius : seed, MinRadius, MaxRadius);
            _radiusSlider = new SliderInt(MinRadius, MaxRadius, SliderDirection.Horizontal, 0f);
            _radiusSlider.SetValueWithoutNotify(initial);
            _radiusSlider.style.flexGrow = 1f;
            _radiusSlider.style.marginLeft = 0f;
            _radiusSlider.style.marginRight = 12f;
            _radiusSlider.style.height = 30f;
            StyleSlider(_radiusSlider);
            _radiusSlider.RegisterValueChangedCallback(e =>
            {
                // Slider changes are always within range. _radiusText therefore holds a valid
                // number after any drag.
                _radiusText = Mathf.Clamp(e.newValue, MinRadius, MaxRadius).ToString();
                _radiusField?.SetValueWithoutNotify(_radiusText);
            });
            row.Add(_radiusSlider);

            _radiusField = new TextField();
            _radiusField.SetValueWithoutNotify(_radiusText ?? "");
            StyleInput(_radiusField, 20f);
            _radiusField.style.width = 80f;
            _radiusField.style.flexShrink = 0f;
            _radiusField.style.marginLeft = 0f;
            _radiusField.style.marginRight = 0f;
            _radiusField.RegisterValueChangedCallback(e =>
            {
                // Typed text is kept as it is, even out of range or non-numeric. Only the slider
                // is clamped, so "999" shows the slider at MaxRadius while the field still reads
                // 999.
                _radiusText = e.newValue;
                if (int.TryParse((e.newValue ?? "").Trim(), out int n))
                    _radiusSlider?.SetValueWithoutNotify(Mathf.Clamp(n, MinRadius, MaxRadius));
            });
            _radiusField.RegisterCallback<FocusOutEvent>(_ =>
            {
                // On leaving the field, the slider is resynchronised with the value ReadRadius
                // yields. The field's text is not rewritten here.
                ReadRadius(out int r);
                _radiusSlider?.SetValueWithoutNotify(r);
            });
            row.Add(_radiusField);
        }

        /// <summary>
        /// Restyles a slider: a full-height drag container, a thin absolutely positioned track and a
        /// square accent-coloured knob.
        /// </summary>
        static void StyleSlider(SliderInt slider)
        {
            // Each part is looked up by its UI Toolkit USS class. Any part that is not found is
            // skipped, so styling a slider without one of these parts does not throw.
            VisualElement drag = slider.Q(null, BaseSlider<int>.dragContainerUssClassName);
            if (drag != null)
            {
                drag.style.flexGrow = 1f;
                drag.style.height = 30f;
                drag.style.marginLeft = 8f;
                drag.style.marginRight = 8f;
            }
            VisualElement tracker = slider.Q(null, BaseSlider<int>.trackerUssClassName);
            if (tracker != null)
            {
                // The track is taken out of layout and centred vertically in the 30-pixel
                // container. A top of 12 with a height of 6 spans pixels 12 to 18, since (30 - 6)
                // / 2 = 12.
                tracker.style.position = Position.Absolute;
                tracker.style.left = 0f;
                tracker.style.right = 0f;
                tracker.style.top = 12f;
                tracker.style.height = 6f;
                tracker.style.marginTop = 0f;
                // Lerping 0.75 of the way to black gives a track that is a dark shade of the
                // accent colour.
                tracker.style.backgroundColor = Color.Lerp(Accent, Color.black, 0.75f);
                TerminalUi.Border(tracker, 1f, MetaUi.Fade(Accent, 0.7f));
            }
            VisualElement dragger = slider.Q(null, BaseSlider<int>.draggerUssClassName);
            if (dragger != null)
            {
                dragger.style.position = Position.Absolute;
                // The knob is centred the same way as the track: a top of 3 with a height of 24
                // gives (30 - 24) / 2 = 3.
                dragger.style.top = 3f;
                dragger.style.width = 16f;
                dragger.style.height = 24f;
                dragger.style.marginTop = 0f;
                dragger.style.marginLeft = 0f;
                dragger.style.backgroundColor = AccentLt;
                TerminalUi.Border(dragger, 2f, Accent);
                // All four corner radii are zeroed in one chained assignment, which gives the knob
                // its square corners.
                dragger.style.borderTopLeftRadius = dragger.style.borderTopRightRadius = dragger.style.borderBottomLeftRadius = dragger.style.borderBottomRightRadius = 0f;
            }
        }

        /// <summary>
        /// This float-slider overload repeats the int version line for line. It is needed because
        /// the USS class names are read through BaseSlider&lt;float&gt; and the parameter type
        /// differs.
        /// </summary>
        static void StyleSlider(Slider slider)
        {
            VisualElement drag = slider.Q(null, BaseSlider<float>.dragContainerUssClassName);
            if (drag != null)
            {
                drag.style.flexGrow = 1f;
                drag.style.height = 30f;
                drag.style.marginLeft = 8f;
                drag.style.marginRight = 8f;
            }
            VisualElement tracker = slider.Q(null, BaseSlider<float>.trackerUssClassName);
            if (tracker != null)
            {
                tracker.style.position = Position.Absolute;
                tracker.style.left = 0f;
                tracker.style.right = 0f;
                tracker.style.top = 12f;
                tracker.style.height = 6f;
                tracker.style.marginTop = 0f;
                tracker.style.backgroundColor = Color.Lerp(Accent, Color.black, 0.75f);
                TerminalUi.Border(tracker, 1f, MetaUi.Fade(Accent, 0.7f));
            }
            VisualElement dragger = slider.Q(null, BaseSlider<float>.draggerUssClassName);
            if (dragger != null)
            {
                dragger.style.position = Position.Absolute;
                dragger.style.top = 3f;
                dragger.style.width = 16f;
                dragger.style.height = 24f;
                dragger.style.marginTop = 0f;
                dragger.style.marginLeft = 0f;
                dragger.style.backgroundColor = AccentLt;
                TerminalUi.Border(dragger, 2f, Accent);
                dragger.style.borderTopLeftRadius = dragger.style.borderTopRightRadius = dragger.style.borderBottomLeftRadius = dragger.style.borderBottomRightRadius = 0f;
            }
        }

        // -- small builders --

        static VisualElement Row() => new VisualElement { style = { flexDirection = FlexDirection.Row } };

        /// <summary>
        /// The first heading of a panel gets a 4-pixel top margin. Every later heading gets 26
        /// pixels to separate it from the previous section. Without an explicit colour, the accent
        /// is used.
        /// </summary>
        static Label Head(string text, bool first = false, Color? color = null)
        {
            var l = MetaUi.PanelHead(text, color ?? Accent);
            l.style.marginTop = first ? 4f : 26f;
            l.style.marginBottom = 12f;
            return l;
        }

        /// <summary>
        /// Subheadings use the display face at 16 points and do not wrap, so long localised text
        /// stays on one line.
        /// </summary>
        static Label SubHead(string text)
        {
            Label l = MetaUi.Text(text, MetaUi.Face.Display, 16f, AccentLt, 3f, wrap: false);
            l.style.marginTop = 8f;
            l.style.marginBottom = 8f;
            return l;
        }

        /// <summary>
        /// Group labels sit one level below subheadings: a smaller UI face, a dim colour and
        /// tighter margins.
        /// </summary>
        static Label GroupLabel(string text)
        {
            Label l = MetaUi.Text(text, MetaUi.Face.Ui, 14f, DimText, 2f, wrap: false);
            l.style.marginTop = 6f;
            l.style.marginBottom = 4f;
            return l;
        }

        /// <summary>
        /// Layers 1 to 5 have fixed localised colour names. Any other number falls back to a
        /// formatted "Layer n", so an unexpected layer still gets a readable label.
        /// </summary>
        static string LayerColourName(int layer)
        {
            switch (layer)
            {
                case 1: return Loc.T("gravebuilder.tiles.layer_grey", "Grey");
                case 2: return Loc.T("gravebuilder.tiles.layer_blue", "Blue");
                case 3: return Loc.T("gravebuilder.tiles.layer_pink", "Pink");
                case 4: return Loc.T("gravebuilder.tiles.layer_gold", "Gold");
                case 5: return Loc.T("gravebuilder.tiles.layer_purple", "Purple");
                default: return Loc.F("gravebuilder.tiles.layer_other", "Layer {layer}", ("layer", layer));
            }
        }

        /// <summary>
        /// Unlike LayerColourName, this returns an empty string for layers outside 1 to 5. A legend
        /// item for such a layer would show only its colour name.
        /// </summary>
        static string LayerCaption(int layer)
        {
            switch (layer)
            {
                case 1: return Loc.T("gravebuilder.tiles.layer_caption_1", "No resistance — every weapon at full damage");
                case 2: return Loc.T("gravebuilder.tiles.layer_caption_2", "Full dmg: Dynamo weapons only");
                case 3: return Loc.T("gravebuilder.tiles.layer_caption_3", "Full dmg: Cannon & Drill weapons only");
                case 4: return Loc.T("gravebuilder.tiles.layer_caption_4", "Full dmg: Laser weapons only");
                case 5: return Loc.T("gravebuilder.tiles.layer_caption_5", "Full dmg: Pulse weapons only");
                default: return "";
            }
        }

        /// <summary>
        /// Paragraphs wrap and carry 4 pixels above and 8 pixels below, which spaces consecutive
        /// help texts evenly.
        /// </summary>
        static Label Paragraph(string text)
        {
            Label l = MetaUi.Text(text, MetaUi.Face.Ui, 18f, BodyText, wrap: true);
            l.style.marginTop = 4f;
            l.style.marginBottom = 8f;
            return l;
        }
    }
}
