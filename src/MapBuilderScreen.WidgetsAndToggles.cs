/*
 * Builds the map builder's side-panel widgets and runs its tool toggles and shape tools. Factory
 * helpers style buttons, paired rows, tool holders and text fields. RefreshToggles and
 * RefreshHistoryButtons clear their rows and rebuild them from the static mode flags and the undo
 * and redo stacks. The toggle handlers flip those flags and keep line, circle, fill, select and
 * paste placement from clashing, then rebuild the rows, repaint the canvas and set a status line.
 * For line and circle, ShapeFootprint gathers the cells and ShapeCommit paints them as one named
 * undo action between BeginAction and CommitAction.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UIElements;
using GraveyardOrbit;
using GraveyardOrbit.UI;

namespace GraveBuilder;

internal sealed partial class MapBuilderScreen : MonoBehaviour, IHexCanvasHost
{
    /// <summary>A builder action button in the accent family, stretched across its row;
    /// <paramref name="enabled"/> false marks it unavailable, <paramref name="pulse"/> marks
    /// the selected tool.</summary>
    private static VisualElement ActionBtn(string text, Action onClick, bool enabled = true,
                             Color? family = null, bool pulse = false)
    {
        // Font size 18 and horizontal padding 20 are fixed here. A null family falls back to
        // Accent.
        var b = MetaUi.Primary(text, onClick, enabled, 18f, pulse, family ?? Accent, 20f);
        // Stretching makes a lone button fill its row. Inside PairRow the flex settings split the
        // width instead.
        b.style.alignSelf = Align.Stretch;
        b.style.marginBottom = PanelGap;
        return b;
    }

    /// <summary>A content-width action button (normalised face size, tight padding) for
    /// clustered toolbars: a stretched single clips inside PairRow halves.</summary>
    private static VisualElement CompactActionBtn(string text, Action onClick, bool enabled = true,
                                                  Color? family = null, float size = 15f, float padX = 28f)
    {
        // Size and padding come from the caller, and pulse is always off for these buttons.
        var b = MetaUi.Primary(text, onClick, enabled, size, pulse: false,
                               family ?? Accent, padX: padX);
        // FlexStart keeps the button at its content width instead of stretching it across the row.
        b.style.alignSelf = Align.FlexStart;
        b.style.marginBottom = PanelGap;
        return b;
    }

    /// <summary>Two flex children side by side with a PanelGap-wide gap (a flex row has no gap
    /// of its own).</summary>
    private static VisualElement PairRow(VisualElement a, VisualElement b)
    {
        var row = Row();
        // flexGrow 1 with flexBasis 0 gives both children equal shares of the row whatever their
        // content. A long label and a short one each get half the width, less the gap.
        foreach (var el in new[] { a, b })
        {
            el.style.flexGrow = 1;
            el.style.flexBasis = 0;
            row.Add(el);
        }
        // Only the left child gets the margin, so the gap sits once between the pair and not at
        // the row's right edge.
        a.style.marginRight = PanelGap;
        return row;
    }

    /// <summary>The shared chrome for every tool button: a padded, border-lit holder (so all
    /// tool rows share one indent and one border gap), the hover tooltip, and a colour bar
    /// that shows the tool's EXACT shade even where the button text only names its family.
    /// The holder registers under <paramref name="key"/> for selection highlighting.</summary>
    private VisualElement ToolHolder(string key, VisualElement button, Color exact, string caption = null)
    {
        var holder = new VisualElement();
        holder.style.paddingLeft = holder.style.paddingRight = 4;
        holder.style.paddingTop = holder.style.paddingBottom = 4;
        holder.style.marginRight = 6;
        holder.style.marginBottom = 6;
        // A transparent 2px border takes the same space a coloured one would, so tinting the
        // border later does not shift the layout.
        TerminalUi.Border(holder, 2f, Color.clear);
        AttachTooltip(holder, caption);
        holder.Add(button);
        // The swatch ignores pointer picking, so clicks on it fall through to the holder and its
        // tooltip.
        var swatch = new VisualElement { pickingMode = PickingMode.Ignore };
        swatch.style.height = 6;
        swatch.style.marginTop = 4;
        swatch.style.backgroundColor = exact;
        holder.Add(swatch);
        // The dictionary indexer replaces any earlier holder under the same key, so the most
        // recently built holder is the one that gets highlighted.
        _toolHolders[key] = holder;
        return holder;
    }

    /// <summary>
    /// Builds a labelled text field and returns the wrapper, handing the inner TextField out
    /// through the out parameter. A null onChange leaves the field with no change callback.
    /// </summary>
    private static VisualElement Field(string label, string value, Action<string> onChange,
                                       out TextField field)
    {
        var wrap = new VisualElement { style = { marginBottom = PanelGap } };
        var lbl = MetaUi.Text(label, MetaUi.Face.Label, 18f, BodyText);
        lbl.style.marginBottom = 4;
        wrap.Add(lbl);
        // The start value is set before onChange is registered, so it never echoes back.
        var tf = new TextField();
        // A null start value shows as an empty box.
        tf.SetValueWithoutNotify(value ?? "");
        StyleInput(tf, 20f);
        // The field's own margins are zeroed so it lines up with the label above it, and the
        // wrapper's bottom margin provides the spacing.
        tf.style.marginLeft = tf.style.marginRight = tf.style.marginBottom = 0;
        wrap.Add(tf);
        field = tf;
        if (onChange != null)
            tf.RegisterValueChangedCallback(e => onChange(e.newValue));
        return wrap;
    }

    /// <summary>Full terminal-kit treatment: DATA face, a fixed height, and, on the inner input
    /// element, a near-black fill, a square 2px accent border, zero vertical padding and
    /// left-aligned, vertically centred text; accent caret and selection.</summary>
    private static void StyleInput(TextField tf, float size)
    {
        MetaUi.Style(tf, MetaUi.Face.Data, size, MetaUi.Ink);
        // The height is the font size plus 22. Size 20 gives 42px for both the field and its inner
        // input.
        float field = size + 22;
        tf.style.height = field;
        // The inner input is looked up by its USS class, then by name; when neither is found
        // only the outer field is styled.
        var input = tf.Q(null, TextField.inputUssClassName) ?? tf.Q("unity-text-input");
        if (input != null)
        {
            input.style.flexGrow = 1;
            input.style.height = field;
            // The min height is cleared to 0 and the max height to none, so only the fixed height
            // sets the input's size.
            input.style.minHeight = 0;
            input.style.maxHeight = StyleKeyword.None;
            input.style.marginTop = input.style.marginBottom = 0;
            // Lerping 0.88 towards black leaves 12% of the accent colour in the fill.
            input.style.backgroundColor = Color.Lerp(Accent, Color.black, 0.88f);
            TerminalUi.Border(input, 2f, MetaUi.Fade(Accent, 0.7f));
            input.style.borderTopLeftRadius = input.style.borderTopRightRadius = 0;
            input.style.borderBottomLeftRadius = input.style.borderBottomRightRadius = 0;
            input.style.paddingLeft = input.style.paddingRight = PanelGap;
            input.style.paddingTop = input.style.paddingBottom = 0;
            input.style.color = MetaUi.Ink;
            CenterInputText(input);
        }
        // The caret and selection colours are set on the outer field, so they apply even when no
        // inner input was found.
        tf.textSelection.cursorColor = AccentLt;
        tf.textSelection.selectionColor = MetaUi.Fade(Accent, 0.35f);
    }

    /// <summary>Writes the whole-number value back into the box and into
    /// <paramref name="text"/> without firing a callback, so every later reader only sees a
    /// clean number.</summary>
    private static void NormaliseIntField(TextField tf, ref string text, int value)
    {
        // If the box reads "007" and the value is 7, both the box and text become "7". No change
        // callback fires.
        text = value.ToString();
        tf.SetValueWithoutNotify(text);
    }

    private static void CenterInputText(VisualElement input)
    {
        input.style.unityTextAlign = TextAnchor.MiddleLeft;
        // Column direction with centred justification centres the text vertically inside the
        // fixed-height input.
        input.style.flexDirection = FlexDirection.Column;
        input.style.justifyContent = Justify.Center;
        // Only the first TextElement under the input is adjusted, and only if one exists.
        var tx = input.Q<TextElement>();
        if (tx != null)
        {
            tx.style.unityTextAlign = TextAnchor.MiddleLeft;
            tx.style.marginTop = tx.style.marginBottom = 0;
            tx.style.paddingTop = tx.style.paddingBottom = 0;
        }
    }

    private static void TryApplyFont(VisualElement el)
    {
        // The font asset is loaded on every call. If it fails to load, a warning is logged and the
        // element keeps its current font.
        var font = AssetCatalog.Load<UnityEngine.TextCore.Text.FontAsset>(FontPath);
        if (font == null) { Plugin.Log.LogWarning($"MapBuilder: could not load font '{FontPath}', using the default."); return; }
        el.style.unityFontDefinition = new StyleFontDefinition(font);
    }

    /// <summary>Sets the text and pads the right edge by one tracking step for every gap
    /// between its characters.</summary>
    private static void RetextTracked(Label label, string text, float tracking)
    {
        label.text = text;
        // "ABCD" has three gaps, so with tracking 2 the padding is 6. Null or single-character
        // text gives 0.
        label.style.paddingRight = Mathf.Max(0, (text ?? "").Length - 1) * tracking;
    }

    /// <summary>The wrapped counterpart: pads the right edge by a single tracking step when
    /// the tracking is positive.</summary>
    private static void PadWrappedTracking(Label label, float tracking)
    {
        // Zero or negative tracking leaves the existing right padding untouched.
        if (tracking > 0f) label.style.paddingRight = tracking;
    }

    /// <summary>Rebuilds the toggle row (mirror, L-R mirror, fill, line and circle) from the
    /// current static state.</summary>
    private void RefreshToggles()
    {
        // Nothing happens until the toggle row exists.
        if (_toggleRow == null) return;
        // The row is emptied and rebuilt so each label, colour family and pulse matches the
        // current flags.
        _toggleRow.Clear();
        // The two mirror toggles share one row. An active toggle uses Accent and pulses, and an
        // inactive one uses Neutral.
        _toggleRow.Add(PairRow(
            AttachTooltip(ActionBtn(_mirror
                    ? Loc.T("gravebuilder.tools.mirror_on", "MIRROR (180°): ON")
                    : Loc.T("gravebuilder.tools.mirror_off", "MIRROR (180°): OFF"),
                    ToggleMirror, family: _mirror ? Accent : Neutral, pulse: _mirror),
                Loc.T("gravebuilder.tools.mirror_tooltip", "When on, every paint, erase, fill, line and circle is repeated on the opposite side of the map, rotated 180° about the centre (Q R becomes -Q -R). Can combine with MIRROR (L-R).")),
            AttachTooltip(ActionBtn(_axisMirror
                    ? Loc.T("gravebuilder.tools.axis_mirror_on", "MIRROR (L-R): ON")
                    : Loc.T("gravebuilder.tools.axis_mirror_off", "MIRROR (L-R): OFF"),
                    ToggleAxisMirror, family: _axisMirror ? Accent : Neutral, pulse: _axisMirror),
                Loc.T("gravebuilder.tools.axis_mirror_tooltip", "When on, every paint, erase, fill, line and circle is also mirrored left-right across the map's centre column. Turning both mirrors on paints all 4 positions (also mirrored top-bottom)."))));
        // Fill mode gets a full-width row of its own.
        _toggleRow.Add(AttachTooltip(
            ActionBtn(_fillMode
                    ? Loc.T("gravebuilder.tools.fill_on", "FILL MODE: ON")
                    : Loc.T("gravebuilder.tools.fill_off", "FILL MODE: OFF"),
                ToggleFill, family: _fillMode ? Accent : Neutral, pulse: _fillMode),
            Loc.T("gravebuilder.tools.fill_tooltip", "When on, one left click floods every connected cell matching the clicked one with the selected tool. Right-click floods erase instead.")));
        // Line and circle share the last row, with the same active and inactive styling as the
        // mirrors.
        _toggleRow.Add(PairRow(
            AttachTooltip(ActionBtn(_lineMode
                    ? Loc.T("gravebuilder.tools.line_on", "LINE: ON")
                    : Loc.T("gravebuilder.tools.line_off", "LINE: OFF"),
                    ToggleLine, family: _lineMode ? Accent : Neutral, pulse: _lineMode),
                Loc.T("gravebuilder.tools.line_tooltip", "When on, left-drag draws a straight line from where you pressed to the cursor with the selected tool, at the current brush size; it's painted when you let go (one undo step). Right-drag draws an erasing line. Turns fill mode, select and circle off.")),
            AttachTooltip(ActionBtn(_circleMode
                    ? Loc.T("gravebuilder.tools.circle_on", "CIRCLE: ON")
                    : Loc.T("gravebuilder.tools.circle_off", "CIRCLE: OFF"),
                    ToggleCircle, family: _circleMode ? Accent : Neutral, pulse: _circleMode),
                Loc.T("gravebuilder.tools.circle_tooltip", "When on, press to set the centre and drag outwards to size a filled circle; it's painted with the selected tool when you let go (one undo step). Right-drag erases a circle. Brush size doesn't apply. Turns fill mode, select and line off."))));
    }

    /// <summary>Re-syncs the undo/redo buttons: each carries its depth and a disabled state
    /// when empty.</summary>
    private void RefreshHistoryButtons()
    {
        // Nothing happens until the history row exists.
        if (_historyRow == null) return;
        _historyRow.Clear();
        // A button is disabled when its stack is empty, and otherwise shows the depth, such as
        // "UNDO (3)". When ComboText returns null, the tooltip shows the "not currently bound"
        // note instead.
        var pair = PairRow(
            AttachTooltip(ActionBtn(_undo.Count > 0 ? Loc.F("gravebuilder.tools.undo_count", "UNDO ({n})", ("n", _undo.Count)) : Loc.T("gravebuilder.tools.undo", "UNDO"), Undo, _undo.Count > 0),
                Loc.F("gravebuilder.tools.undo_tooltip", "Steps back one action. Shortcut: {combo}.", ("combo", ShortcutBindings.ComboText("undo") ?? Loc.T("gravebuilder.shortcuts.unbound_note", "not currently bound")))),
            AttachTooltip(ActionBtn(_redo.Count > 0 ? Loc.F("gravebuilder.tools.redo_count", "REDO ({n})", ("n", _redo.Count)) : Loc.T("gravebuilder.tools.redo", "REDO"), Redo, _redo.Count > 0),
                Loc.F("gravebuilder.tools.redo_tooltip", "Re-applies the last undone action. Shortcut: {combo} or Ctrl+Shift+{undoKey}.", ("combo", ShortcutBindings.ComboText("redo") ?? Loc.T("gravebuilder.shortcuts.unbound_note", "not currently bound")), ("undoKey", ShortcutBindings.KeyText(ShortcutBindings.Get("undo")))))
        );
        // flexGrow lets the pair fill the whole history row.
        pair.style.flexGrow = 1;
        _historyRow.Add(pair);
    }

    private void ToggleFill()
    {
        _fillMode = !_fillMode;
        // Only turning fill on clears line and circle; turning it off changes nothing else. Select
        // mode is left as it is, and the status mentions when both are on.
        var turned = _fillMode ? TurnOffShapeTools() : null;
        RefreshToggles();
        _canvas?.Repaint();
        // The note about the turned-off shape is appended through Suffix, which adds nothing when
        // the note is null.
        SetStatus(_fillMode
            ? Loc.F("gravebuilder.status.fill_on",
                "Fill mode on: a click flood-fills the connected region.{combo}{note}",
                ("combo", _selectMode ? Loc.T("gravebuilder.status.fill_select_combo", " SELECT is also on, so a click flood-SELECTS the connected region instead of painting.") : ""), ("note", Suffix(turned)))
            : Loc.T("gravebuilder.status.fill_off", "Fill mode off: brush painting."));
    }

    /// <summary>Turns the line and circle tools off. Returns the status note, or null when
    /// nothing turned off.</summary>
    private static string TurnOffShapeTools()
    {
        // The note names only one shape, and line is checked first if both flags were set.
        var lost = _lineMode ? Loc.T("gravebuilder.status.turned_off_shape_line", "Line")
                 : _circleMode ? Loc.T("gravebuilder.status.turned_off_shape_circle", "Circle") : null;
        // Both shape flags are cleared whether or not a note was produced.
        _lineMode = _circleMode = false;
        return lost != null
            ? Loc.F("gravebuilder.status.turned_off_shape", "{shape} turned off.", ("shape", lost))
            : null;
    }

    /// <summary>
    /// Adds a leading space so the note can follow a sentence. Null or empty gives "".
    /// </summary>
    private static string Suffix(string note) => string.IsNullOrEmpty(note) ? "" : " " + note;

    private void ToggleLine() => ToggleShape(HexShape.Line);
    private void ToggleCircle() => ToggleShape(HexShape.Circle);

    // Commit any pending action before the tool changes.
    private void ToggleShape(HexShape shape)
    {
        // Any pending action is committed before the tool changes.
        CommitAction();
        // on is the new state of the chosen shape, the opposite of its current flag.
        bool on = shape == HexShape.Line ? !_lineMode : !_circleMode;
        var lost = new List<string>();
        // Turning a shape on clears fill, select and paste placement and records which ones were
        // on. Turning a shape off leaves the other modes alone.
        if (on)
        {
            if (shape == HexShape.Line && _circleMode) lost.Add(Loc.T("gravebuilder.status.turned_off_item_circle", "circle"));
            if (shape == HexShape.Circle && _lineMode) lost.Add(Loc.T("gravebuilder.status.turned_off_item_line", "line"));
            if (_fillMode) lost.Add(Loc.T("gravebuilder.status.turned_off_item_fill_mode", "fill mode"));
            if (_selectMode) lost.Add(Loc.T("gravebuilder.status.turned_off_item_select", "select"));
            if (PasteModeActive) lost.Add(Loc.T("gravebuilder.status.turned_off_item_paste_placement", "paste placement"));
            _fillMode = false; _selectMode = false; _pasteMode = false;
        }
        // Both flags are derived from shape and on, so at most one is true. Turning a shape off
        // clears both, and turning line on clears circle.
        _lineMode = shape == HexShape.Line && on;
        _circleMode = shape == HexShape.Circle && on;
        RefreshToggles();
        // Paste placement may have just been switched off, so the clipboard buttons are refreshed
        // as well.
        RefreshClipboardButtons();
        _canvas?.Repaint();
        // Joins the names into one note, such as " Turned off: fill mode, select." It is empty
        // when nothing was turned off.
        var note = lost.Count > 0 ? Loc.F("gravebuilder.status.turned_off_list", " Turned off: {list}.", ("list", string.Join(", ", lost))) : "";
        if (shape == HexShape.Line)
            SetStatus(on
                ? Loc.F("gravebuilder.status.line_on", "Line on: drag from start to end; it's painted on release at the current brush size. Right-drag erases.{note}", ("note", note))
                : Loc.T("gravebuilder.status.line_off", "Line off: brush painting."));
        else
            SetStatus(on
                ? Loc.F("gravebuilder.status.circle_on", "Circle on: press at the centre and drag outwards; it's painted on release. Right-drag erases.{note}", ("note", note))
                : Loc.T("gravebuilder.status.circle_off", "Circle off: brush painting."));
    }

    /// <summary>
    /// Line takes precedence over circle, and None means neither shape tool is active.
    /// </summary>
    public HexShape ShapeTool => LineActive ? HexShape.Line
                               : CircleActive ? HexShape.Circle : HexShape.None;

    /// <summary>A filled disc, clipped to the map. <paramref name="mirror"/> also adds each
    /// cell's mirror partners.</summary>
    private void DiscFootprint(int q, int r, int radius, bool mirror, HashSet<Vector2Int> into)
    {
        // With no canvas, a huge extent stops the bounds from clipping, and dividing by 4 keeps
        // -extent - r clear of overflow for ordinary coordinates.
        var extent = _canvas != null ? _canvas.Extent : int.MaxValue / 4;
        // The offset box is trimmed to the map. With extent 10, r 8 and radius 5, minR = -5 and
        // maxR = 2, so rows 3 to 10 are scanned.
        int minR = Mathf.Max(-radius, -extent - r), maxR = Mathf.Min(radius, extent - r);
        int minQ = Mathf.Max(-radius, -extent - q), maxQ = Mathf.Min(radius, extent - q);
        for (int dr = minR; dr <= maxR; dr++)
            for (int dq = minQ; dq <= maxQ; dq++)
            {
                // The square of offsets is cut down to the hex disc by keeping only offsets within
                // radius steps of the centre.
                if (HexLayout.Distance(0, 0, dq, dr) > radius) continue;
                var cell = new Vector2Int(q + dq, r + dr);
                // The box bounds clip q and r separately, so InExtent still rejects cells outside
                // the map's own shape.
                if (_canvas != null && !_canvas.InExtent(cell.x, cell.y)) continue;
                into.Add(cell);
                // Mirror partners go into the same set, so overlapping copies count once.
                if (mirror) MirrorPartners(cell.x, cell.y, into);
            }
    }

    /// <summary>The circle's radius in cells, clamped so the disc reaches no further than the
    /// farthest map edge from its centre; the same value the commit readout reports.</summary>
    private int CircleRadius(Vector2Int centre, Vector2Int end)
    {
        // The raw radius is the hex distance from the pressed centre to the current end cell.
        int radius = HexLayout.Distance(centre.x, centre.y, end.x, end.y);
        // With no canvas the extent equals the radius, so the cap below never lowers it.
        int extent = _canvas != null ? _canvas.Extent : radius;
        // A centre 3 steps from the origin with extent 10 caps the radius at 13. Dragging 20 cells
        // away still gives 13.
        return Mathf.Min(radius, HexLayout.Distance(0, 0, centre.x, centre.y) + extent);
    }

    public void ShapeFootprint(HexShape shape, Vector2Int start, Vector2Int end, HashSet<Vector2Int> into)
    {
        if (shape == HexShape.Line)
        {
            // _lineCells is a reused buffer and is cleared before each line is traced.
            _lineCells.Clear();
            HexCanvas.HexLine(start, end, _lineCells);
            // Each cell on the hex line is widened by the brush footprint, so the line takes the
            // current brush size.
            foreach (var cell in _lineCells) BrushFootprint(cell.x, cell.y, into);
        }
        else if (shape == HexShape.Circle)
            DiscFootprint(start.x, start.y, CircleRadius(start, end),
                          MirrorActive || AxisMirrorActive, into);
    }

    /// <summary>
    /// Returns true when at least one cell changed. The named action still opens and commits when
    /// nothing changes.
    /// </summary>
    public bool ShapeCommit(HexShape shape, Vector2Int start, Vector2Int end, bool erase)
    {
        // With no map, no canvas or no shape, it returns false before any action begins.
        if (_map == null || _canvas == null || shape == HexShape.None) return false;
        var cells = new HashSet<Vector2Int>();
        ShapeFootprint(shape, start, end, cells);
        var shapeName = shape == HexShape.Line ? Loc.T("gravebuilder.history.line", "Line") : Loc.T("gravebuilder.history.circle", "Circle");
        // The whole shape is recorded as one undo action, named "Line" or "Circle" with "erase"
        // added when erasing.
        BeginAction(erase ? Loc.F("gravebuilder.history.shape_erase", "{shape} erase", ("shape", shapeName)) : shapeName);
        bool changed = false;
        // The |= operator does not short-circuit, so every cell is painted even after one has
        // changed.
        foreach (var c in cells) changed |= PaintOne(c.x, c.y, erase);
        CommitAction();
        var mirrored = MirrorActive || AxisMirrorActive ? Loc.T("gravebuilder.status.shape_mirrored_note", ", mirrored") : "";
        if (changed)
        {
            // Stats are refreshed at once, and only when something changed.
            UpdateStatsNow();
            // The reported cell count is the full footprint, including cells that already matched.
            SetStatus(shape == HexShape.Line
                ? erase
                    ? Loc.F("gravebuilder.status.line_erased", "Erased a line from Q {q1} R {r1} to Q {q2} R {r2} ({n} cells{mirrored}, one undo step).", ("q1", start.x), ("r1", start.y), ("q2", end.x), ("r2", end.y), ("n", cells.Count), ("mirrored", mirrored))
                    : Loc.F("gravebuilder.status.line_drawn", "Drew a line from Q {q1} R {r1} to Q {q2} R {r2} ({n} cells{mirrored}, one undo step).", ("q1", start.x), ("r1", start.y), ("q2", end.x), ("r2", end.y), ("n", cells.Count), ("mirrored", mirrored))
                : erase
                    ? Loc.F("gravebuilder.status.circle_erased", "Erased a circle of radius {radius} at Q {q} R {r} ({n} cells{mirrored}, one undo step).", ("radius", CircleRadius(start, end)), ("q", start.x), ("r", start.y), ("n", cells.Count), ("mirrored", mirrored))
                    : Loc.F("gravebuilder.status.circle_drawn", "Drew a circle of radius {radius} at Q {q} R {r} ({n} cells{mirrored}, one undo step).", ("radius", CircleRadius(start, end)), ("q", start.x), ("r", start.y), ("n", cells.Count), ("mirrored", mirrored)));
        }
        else
            SetStatus(Loc.F("gravebuilder.status.shape_unchanged", "Nothing changed: the {shape} matches what's already there.", ("shape", shapeName.ToLowerInvariant())));
        return changed;
    }

    public Color? ShapePaintColour(bool erase)
    {
        // Null means the preview draws as an erase, whether from a right-drag or the Erase tool.
        if (erase || _tool == Erase) return null;
        // Substrate previews in its layer's colour, and other tools use their marker colour.
        return _tool == Substrate ? StructureSilhouette.LayerColour(_layer) : MarkerColour(_tool);
    }

    private void ToggleMirror()
    {
        // The mirror toggles change no other mode flags.
        _mirror = !_mirror;
        RefreshToggles();
        _canvas?.Repaint();
        SetStatus(_mirror
            ? Loc.T("gravebuilder.status.mirror_on", "Mirror on: every edit is repeated at (-q, -r).")
            : Loc.T("gravebuilder.status.mirror_off", "Mirror off."));
    }

    private void ToggleAxisMirror()
    {
        _axisMirror = !_axisMirror;
        RefreshToggles();
        _canvas?.Repaint();
        // When the 180° mirror is also on, the status adds a note that a top-bottom copy paints
        // too.
        SetStatus(_axisMirror
            ? Loc.F("gravebuilder.status.axis_mirror_on", "Mirror (L-R) on: every edit is also repeated at (-q-r, r).{combo}", ("combo", _mirror ? Loc.T("gravebuilder.status.axis_mirror_combo", " MIRROR (180°) is also on, so a top-bottom reflection paints too — up to 4 positions per edit.") : ""))
            : Loc.T("gravebuilder.status.axis_mirror_off", "Mirror (L-R) off."));
    }
}
