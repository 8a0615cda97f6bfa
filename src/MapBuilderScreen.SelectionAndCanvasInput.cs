/*
 * Handles the map builder's selection, clipboard and canvas input. The canvas calls the public
 * host members as input arrives: SelectPaint and SelectEnd for select drags, FloodSelect and Fill
 * for fill-mode clicks, StrokeBegin, StrokePaint and StrokeEnd for brush strokes, PasteAt for
 * stamps and Hover for the cell readout. Shared state is the _selection set, the _clipboard list
 * of offset cells with its _clipboardVersion counter, and the _selectMode, _pasteMode and
 * _autoFillLoops flags. Map edits are wrapped in BeginAction/CommitAction so that each becomes one
 * undo step, and RefreshClipboardButtons rebuilds the button rows after each state change so their
 * labels and enabled states match.
 */
using System.Collections.Generic;
using System.Linq;
using GraveyardOrbit;
using GraveyardOrbit.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace GraveBuilder;

internal sealed partial class MapBuilderScreen : MonoBehaviour, IHexCanvasHost
{
    /// <summary>
    /// Rebuilds the select, auto-fill and clipboard rows from scratch on every call. Each row is
    /// null-checked and skipped when absent, and each is cleared first, so repeated calls replace
    /// the buttons instead of adding copies.
    /// </summary>
    void RefreshClipboardButtons()
    {
        if (_selectRow != null)
        {
            _selectRow.Clear();
            var selectPair = PairRow(
                AttachTooltip(ActionBtn(_selectMode ? Loc.T("gravebuilder.tools.select_on", "SELECT: ON") : Loc.T("gravebuilder.tools.select_off", "SELECT: OFF"), ToggleSelect, enabled: true, family: _selectMode ? Accent : Neutral, pulse: _selectMode), Loc.T("gravebuilder.tools.select_tooltip", "When on, left-drag adds cells to the selection and right-drag removes them (brush size applies). Painting is paused while it's on.")),
                AttachTooltip(ActionBtn(_selection.Count > 0 ? Loc.F("gravebuilder.tools.clear_selection_count", "CLEAR SELECTION ({n})", ("n", _selection.Count)) : Loc.T("gravebuilder.tools.clear_selection", "CLEAR SELECTION"), ClearSelection, enabled: _selection.Count > 0), Loc.T("gravebuilder.tools.clear_selection_tooltip", "Deselects every cell. The map itself isn't changed.")));
            selectPair.style.flexGrow = 1f;
            _selectRow.Add(selectPair);
        }

        if (_loopRow != null)
        {
            _loopRow.Clear();
            _loopRow.Add(AttachTooltip(ActionBtn(_autoFillLoops ? Loc.T("gravebuilder.tools.auto_fill_loops_on", "AUTO-FILL LOOPS: ON") : Loc.T("gravebuilder.tools.auto_fill_loops_off", "AUTO-FILL LOOPS: OFF"), ToggleAutoFillLoops, enabled: true, family: _autoFillLoops ? Accent : Neutral, pulse: _autoFillLoops), Loc.T("gravebuilder.tools.auto_fill_loops_tooltip", "When on, each time you finish a SELECT left-drag, any cells the selection completely surrounds are selected too, so drawing a closed outline selects its inside. Right-drags (removing) never auto-fill.")));
        }

        if (_clipRow != null)
        {
            _clipRow.Clear();
            // The clipboard thumbnail and cell count appear only while something is held; with an
            // empty clipboard the row starts directly with COPY/CUT.
            if (_clipboard.Count > 0)
            {
                var info = Row();
                info.style.alignItems = Align.Center;
                info.style.marginBottom = 8f;
                var clipThumb = ClipboardThumb(40f);
                clipThumb.style.marginRight = PanelGap;
                info.Add(clipThumb);
                info.Add(MetaUi.Text(Loc.F("gravebuilder.tools.clipboard_count", "{n} CELLS ON CLIPBOARD", ("n", _clipboard.Count)), MetaUi.Face.Pixel, 15f, MetaUi.Green, letterSpacing: 1.2f));
                _clipRow.Add(info);
            }

            // COPY and CUT are enabled only while the selection is non-empty; ROTATE and FLIP
            // below need a non-empty clipboard. Shortcut text falls back to the "not currently
            // bound" note when ComboText returns null.
            bool have = _selection.Count > 0;
            _clipRow.Add(PairRow(
                AttachTooltip(ActionBtn(Loc.T("gravebuilder.tools.copy", "COPY"), Copy, enabled: have), Loc.F("gravebuilder.tools.copy_tooltip", "Copies every selected cell to the clipboard, empty ones included (those erase when pasted). The map isn't changed. Shortcut: {combo}.", ("combo", ShortcutBindings.ComboText("copy") ?? Loc.T("gravebuilder.shortcuts.unbound_note", "not currently bound")))),
                AttachTooltip(ActionBtn(Loc.T("gravebuilder.tools.cut", "CUT"), Cut, enabled: have), Loc.F("gravebuilder.tools.cut_tooltip", "Copies every selected cell to the clipboard, empty ones included, then erases them from the map (one undo step). Shortcut: {combo}.", ("combo", ShortcutBindings.ComboText("cut") ?? Loc.T("gravebuilder.shortcuts.unbound_note", "not currently bound"))))));
            _clipRow.Add(PairRow(
                AttachTooltip(ActionBtn(Loc.T("gravebuilder.tools.rotate", "ROTATE 60°"), RotateClipboard, _clipboard.Count > 0), Loc.T("gravebuilder.tools.rotate_tooltip", "Rotates the clipboard 60° about its own centre. Click again for 120°, 180°, and so on. PASTE stamps it in the new orientation; the map isn't changed until you do.")),
                AttachTooltip(ActionBtn(Loc.T("gravebuilder.tools.flip", "FLIP"), FlipClipboard, _clipboard.Count > 0), Loc.T("gravebuilder.tools.flip_tooltip", "Flips the clipboard left-right about its own centre. PASTE stamps it in the new orientation; the map isn't changed until you do."))));
            bool pasting = PasteModeActive;
            string pasteLabel = pasting ? Loc.T("gravebuilder.tools.cancel_paste", "CANCEL PASTE") : _clipboard.Count > 0 ? Loc.F("gravebuilder.tools.paste_count", "PASTE ({n} CELLS)", ("n", _clipboard.Count)) : Loc.T("gravebuilder.tools.paste", "PASTE");
            // PASTE stays clickable while pasting even with an empty clipboard, because it then
            // acts as CANCEL PASTE.
            _clipRow.Add(AttachTooltip(ActionBtn(pasteLabel, TogglePaste, (pasting || _clipboard.Count > 0), family: pasting ? Accent : (Color?)null, pulse: pasting), Loc.F("gravebuilder.tools.paste_tooltip", "Each left click on the map stamps the clipboard centred on the cursor (empty cells erase) and stays ready for another. Right-click or CANCEL PASTE stops. Shortcut: {combo}.", ("combo", ShortcutBindings.ComboText("paste") ?? Loc.T("gravebuilder.shortcuts.unbound_note", "not currently bound")))));
        }

        RefreshPartSaveButton();
    }

    /// <summary>
    /// Turning SELECT on also cancels paste placement and turns off the shape tools; the status
    /// message reports both. Turning it off keeps the selection so COPY/CUT still work on it
    /// afterwards.
    /// </summary>
    void ToggleSelect()
    {
        _selectMode = !_selectMode;
        bool cancelledPaste = _selectMode && _pasteMode;
        if (cancelledPaste) _pasteMode = false;
        // TurnOffShapeTools is called only when switching on; a null result means nothing was
        // turned off, so the toggles are not refreshed and Suffix receives null.
        var turnedOff = _selectMode ? TurnOffShapeTools() : null;
        if (turnedOff != null) RefreshToggles();
        _canvas?.Repaint();
        RefreshClipboardButtons();
        SetStatus(_selectMode
            ? Loc.F("gravebuilder.status.select_on", "Select on: left-drag adds cells to the selection, right-drag removes them; painting is paused.{combo}{cancelled}{note}", ("combo", _fillMode ? Loc.T("gravebuilder.status.select_fill_combo", " FILL MODE is also on, so a click flood-selects the connected region instead of a drag.") : ""), ("cancelled", cancelledPaste ? Loc.T("gravebuilder.status.select_on_paste_cancelled", " Paste placement cancelled.") : ""), ("note", Suffix(turnedOff)))
            : Loc.T("gravebuilder.status.select_off", "Select off: brush painting. The selection is kept for COPY/CUT."));
    }

    /// <summary>
    /// The count is captured before Clear so the status can report how many cells were deselected.
    /// The map is not touched.
    /// </summary>
    void ClearSelection()
    {
        int removed = _selection.Count;
        _selection.Clear();
        _canvas?.Repaint();
        RefreshClipboardButtons();
        SetStatus(removed > 0 ? Loc.F("gravebuilder.status.selection_cleared", "Cleared the selection ({n} cells).", ("n", removed)) : Loc.T("gravebuilder.status.selection_clear_nothing", "Nothing is selected."));
    }

    /// <summary>Copy the selection (empty cells included) to the clipboard. It's relative to the selection's centroid, so PASTE stamps the shape around the cursor. Returns the number copied.</summary>
    int CopySelection()
    {
        // Selected cells outside the canvas extent are dropped, so the clipboard, the returned
        // count and the centroid use only cells that are on the canvas.
        var live = _selection.Where(c => _canvas.InExtent(c.x, c.y)).ToList();
        if (live.Count == 0) return 0;
        // The origin is the rounded mean of the live cells. Example: (0,0), (1,0), (2,1) average
        // to (1, 0.33), which rounds to (1,0) and gives offsets (-1,0), (0,0), (1,1).
        // Mathf.RoundToInt sends an exact .5 to the even integer.
        var origin = new Vector2Int(Mathf.RoundToInt((float)live.Average(c => c.x)), Mathf.RoundToInt((float)live.Average(c => c.y)));
        // The old clipboard is replaced only after a non-empty selection is confirmed, so copying
        // nothing leaves the previous clipboard intact.
        _clipboard.Clear();
        // CellAt may return null for an empty cell; that null is kept so that pasting erases
        // there.
        foreach (var c in live) _clipboard.Add(new ClipCell { Offset = c - origin, Cell = CellAt(c) });
        _clipboardVersion++;
        return live.Count;
    }

    void Copy()
    {
        if (_map == null || _canvas == null) return;
        // CommitAction closes any pending action before the clipboard changes. Copy itself opens
        // no undo step because the map is unchanged.
        CommitAction();
        int n = CopySelection();
        if (n == 0) { SetStatus(Loc.T("gravebuilder.status.copy_nothing", "Nothing selected to copy. Turn SELECT on and drag over the cells first."), error: true); return; }
        int empties = _clipboard.Count(c => c.Cell == null);
        RefreshClipboardButtons();
        SetStatus(Loc.F("gravebuilder.status.copied", "Copied {n} cells{empty_note}. Press PASTE to stamp them.", ("n", n), ("empty_note", empties > 0 ? Loc.F("gravebuilder.status.copied_empty_note", " ({empty} empty, which erase when pasted)", ("empty", empties)) : "")));
    }

    /// <summary>
    /// Copies first, then erases every in-extent selected cell inside a single action, so one undo
    /// restores them all. When nothing is copied it returns before BeginAction, which leaves no
    /// empty history entry.
    /// </summary>
    void Cut()
    {
        if (_map == null || _canvas == null) return;
        CommitAction();
        int n = CopySelection();
        if (n == 0) { SetStatus(Loc.T("gravebuilder.status.cut_nothing", "Nothing selected to cut. Turn SELECT on and drag over the cells first."), error: true); return; }
        BeginAction(Loc.T("gravebuilder.history.cut", "Cut"));
        foreach (var c in _selection)
        {
            // This uses the same extent test as CopySelection, so exactly the copied cells are
            // erased.
            if (!_canvas.InExtent(c.x, c.y)) continue;
            Touch(c);
            _map.Paint(c.x, c.y, Erase, -1);
        }
        CommitAction();
        // The selection is cleared after the erase and the canvas gets a full Refresh, not just a
        // Repaint, because the map itself changed.
        _selection.Clear();
        _canvas.Refresh();
        UpdateStatsNow();
        RefreshClipboardButtons();
        SetStatus(Loc.F("gravebuilder.status.cut", "Cut {n} cells to the clipboard (one undo step). Press PASTE to stamp them.", ("n", n)));
    }

    /// <summary>
    /// Acts as a toggle. While paste mode is active it cancels; otherwise it arms paste mode only
    /// when the clipboard holds cells.
    /// </summary>
    void TogglePaste()
    {
        CommitAction();
        if (PasteModeActive) { CancelPaste(); return; }
        if (_clipboard.Count == 0)
        {
            SetStatus(Loc.T("gravebuilder.status.paste_clipboard_empty", "The clipboard is empty. Select some cells and press COPY or CUT first."), error: true);
            return;
        }
        _pasteMode = true;
        _canvas?.Repaint();
        RefreshClipboardButtons();
        SetStatus(Loc.F("gravebuilder.status.paste_ready", "Paste: left-click stamps the {n}-cell clipboard centred on the cursor (each stamp is its own undo step). Right-click or CANCEL PASTE stops.", ("n", _clipboard.Count)));
    }

    /// <summary>Turn the clipboard 60° about its own (0,0) — the centroid it was copied at, so the result's pivot is unambiguous — and stay ready for the next PASTE. Each rotation steps one extra 60° on top of the orientation left by the last one.</summary>
    void RotateClipboard()
    {
        if (_clipboard.Count == 0)
        {
            SetStatus(Loc.T("gravebuilder.status.clip_transform_empty", "The clipboard is empty. Select some cells and press COPY or CUT first, or LOAD a part."), error: true);
            return;
        }
        for (int i = 0; i < _clipboard.Count; i++)
        {
            var cc = _clipboard[i];
            var off = cc.Offset;
            // Example: (1,0) becomes (1,-1), then (0,-1), (-1,0), (-1,1), (0,1) and back to (1,0),
            // so six presses give the identity.
            cc.Offset = new Vector2Int(off.x + off.y, -off.x);   // (q,r)→(q+r,−q): one exact 60° step, in axial offsets
            _clipboard[i] = cc;
        }
        // Each in-place transform bumps the version, the same way a fresh copy does, so anything
        // that compares versions sees the new orientation.
        _clipboardVersion++;
        RefreshClipboardButtons();
        _canvas?.Repaint();
        SetStatus(Loc.T("gravebuilder.status.clip_rotated", "Rotated the clipboard 60° about its own centre. PASTE stamps it in the new orientation."));
    }

    /// <summary>Mirror the clipboard left–right, about its own (0,0). Together with 60° rotations, PASTE can reach every one of the twelve orientations.</summary>
    void FlipClipboard()
    {
        if (_clipboard.Count == 0)
        {
            SetStatus(Loc.T("gravebuilder.status.clip_transform_empty", "The clipboard is empty. Select some cells and press COPY or CUT first, or LOAD a part."), error: true);
            return;
        }
        for (int i = 0; i < _clipboard.Count; i++)
        {
            var cc = _clipboard[i];
            var off = cc.Offset;
            // Example: (1,0) becomes (-1,0), and (0,1) becomes (-1,1); applying the flip to (-1,1)
            // gives (0,1) again.
            cc.Offset = new Vector2Int(-off.x - off.y, off.y);   // (q,r)→(−q−r,r); the inverse of itself
            _clipboard[i] = cc;
        }
        _clipboardVersion++;
        RefreshClipboardButtons();
        _canvas?.Repaint();
        SetStatus(Loc.T("gravebuilder.status.clip_flipped", "Flipped the clipboard left-right about its own centre. PASTE stamps it in the new orientation."));
    }

    static string SubstrateKey(int layer) => Substrate + "_" + layer; // the key _toolHolders uses, e.g. "substrate_2"

    /// <summary>
    /// The layer argument is used only for the substrate tool and is clamped to 1..5; for any other
    /// tool _layer keeps its previous value.
    /// </summary>
    void SelectTool(string tool, int layer)
    {
        _tool = tool;
        if (tool == Substrate) _layer = Mathf.Clamp(layer, 1, 5);
        RefreshToolButtons();
    }

    void RefreshToolButtons()
    {
        // Substrate holders are keyed per layer through SubstrateKey, while other tools are keyed
        // by their tool name. Exactly the matching holder gets the SelectedEdge border and every
        // other holder gets a clear one.
        string active = _tool == Substrate ? SubstrateKey(_layer) : _tool;
        foreach (var (key, holder) in _toolHolders)
            TerminalUi.Border(holder, 2f, key == active ? SelectedEdge : Color.clear);
    }

    public SandboxMap Map => _map;

    /// <summary>True while every click works on a whole connected region rather than a brush of tiles.</summary>
    public bool FillMode => FillActive;

    /// <summary>True while a left-drag adds to the selection, a right-drag removes from it, and painting is paused.</summary>
    public bool SelectMode => SelectActive;

    /// <summary>Copy and cut pick their cells up from here.</summary>
    public IEnumerable<Vector2Int> SelectedCells => _selection;

    public bool PasteActive => PasteModeActive;
    public IReadOnlyList<ClipCell> Clipboard => _clipboard;

    /// <summary>Whether the canvas draws the brush disc under the cursor.</summary>
    public bool BrushPreviewActive => !PasteModeActive && !CircleActive && (LineActive || !FillActive);

    /// <summary>
    /// Mirroring is applied to the footprint only when select mode is off, which matches
    /// SelectPaint: selection brushes are never mirrored.
    /// </summary>
    public void BrushFootprint(int q, int r, HashSet<Vector2Int> into) => DiscFootprint(q, r, _brush, (MirrorActive || AxisMirrorActive) && !SelectActive, into);

    /// <summary>
    /// Adds or removes every in-extent cell within brush distance of (q, r), where brush 0 touches
    /// only (q, r) itself. It returns true if the set actually changed, using the bool results of
    /// HashSet Add and Remove, so dragging over cells that are already selected reports false.
    /// </summary>
    public bool SelectPaint(int q, int r, bool remove)
    {
        if (_canvas == null) return false;
        bool any = false;
        int b = _brush;
        for (int dr = -b; dr <= b; dr++)
            for (int dq = -b; dq <= b; dq++)
            {
                if (HexLayout.Distance(0, 0, dq, dr) > b) continue;
                var c = new Vector2Int(q + dq, r + dr);
                if (!_canvas.InExtent(c.x, c.y)) continue;
                any |= remove ? _selection.Remove(c) : _selection.Add(c);
            }
        return any;
    }

    /// <summary>After a SELECT drag finishes: optionally fill selections it encloses, then write the count and refresh the copy/cut/paste row.</summary>
    public void SelectEnd(bool removed)
    {
        // Auto-fill runs only for add drags with the option on; a removing drag never grows the
        // selection.
        int filled = !removed && AutoFillLoopsActive ? FillEnclosedSelection() : 0;
        if (filled > 0) _canvas?.Repaint();
        RefreshClipboardButtons();
        SetStatus(_selection.Count > 0
            ? Loc.F("gravebuilder.status.selection_count", "{n} cells selected{filled_note}. COPY or CUT them, or keep dragging to adjust.", ("n", _selection.Count), ("filled_note", filled > 0 ? Loc.F("gravebuilder.status.selection_filled_note", " ({filled} enclosed cells auto-filled)", ("filled", filled)) : ""))
            : Loc.T("gravebuilder.status.selection_none", "Nothing selected."));
    }

    void ToggleAutoFillLoops()
    {
        _autoFillLoops = !_autoFillLoops;
        RefreshClipboardButtons();
        SetStatus(_autoFillLoops ? Loc.T("gravebuilder.status.auto_fill_loops_on", "Auto-fill loops on: finishing a SELECT left-drag also selects every cell the selection encloses.") : Loc.T("gravebuilder.status.auto_fill_loops_off", "Auto-fill loops off: SELECT selects exactly what you drag over."));
    }

    /// <summary>Select every cell enclosed by the current selection that isn't itself selected, where "enclosed" means it can't reach the ring of distance <see cref="HexCanvas.Extent"/>.</summary>
    int FillEnclosedSelection()
    {
        if (_canvas == null || _selection.Count == 0) return 0;
        int extent = _canvas.Extent;

        // Flood the unselected cells that *can* reach the rim: any of those is, by definition, not enclosed. Everything else unselected is.
        var visited = new HashSet<Vector2Int>();
        var queue = new Queue<Vector2Int>();
        // Seeds the queue with every unselected cell at exactly distance extent. If every rim cell
        // is selected, nothing is seeded and every unselected cell inside the extent counts as
        // enclosed.
        for (int r = -extent; r <= extent; r++)
            for (int q = -extent; q <= extent; q++)
            {
                if (HexLayout.Distance(0, 0, q, r) != extent) continue;
                var rim = new Vector2Int(q, r);
                // visited.Add returns false for a rim cell that has already been queued, so it is
                // enqueued only once.
                if (_selection.Contains(rim) || !visited.Add(rim)) continue;
                queue.Enqueue(rim);
            }
        while (queue.Count > 0)
        {
            var cur = queue.Dequeue();
            foreach (var d in HexCanvas.Neighbours)
            {
                var c = cur + d;
                // The walk passes only through in-extent, unselected cells; selected cells act as
                // walls that stop it.
                if (!_canvas.InExtent(c.x, c.y) || _selection.Contains(c) || !visited.Add(c)) continue;
                queue.Enqueue(c);
            }
        }

        var enclosed = new List<Vector2Int>();
        // Enclosed cells are collected into a list before being added, because the selection must
        // stay fixed while each cell is tested.
        for (int r = -extent; r <= extent; r++)
            for (int q = -extent; q <= extent; q++)
            {
                if (HexLayout.Distance(0, 0, q, r) > extent) continue;
                var c = new Vector2Int(q, r);
                if (!_selection.Contains(c) && !visited.Contains(c)) enclosed.Add(c);
            }
        foreach (var c in enclosed) _selection.Add(c);
        return enclosed.Count;
    }

    /// <summary>Stamp the clipboard onto the map with its centroid at (q, r): a copied cell carrying a tile overwrites whatever is there; an empty cell erases. One undo step per stamp. Returns whether anything changed.</summary>
    public bool PasteAt(int q, int r)
    {
        // Refuses unless paste mode is active, so a stray call after CancelPaste cannot stamp the
        // map.
        if (_map == null || _canvas == null || !PasteModeActive) return false;
        BeginAction(Loc.T("gravebuilder.history.paste", "Paste"));
        bool changed = false;
        foreach (var c in _clipboard)
        {
            // Offsets are relative to the copied centroid, so a stamp at (q, r) puts the
            // offset-(0,0) cell on the cursor. Cells that land outside the extent are skipped,
            // which clips the stamp at the canvas edge.
            int cq = q + c.Offset.x, cr = r + c.Offset.y;
            if (!_canvas.InExtent(cq, cr)) continue;
            Touch(new Vector2Int(cq, cr));
            // A held cell with a null tile is painted as substrate on its stored layer; a null
            // cell erases. The Paint results are OR-ed together so the status can tell a real
            // change from an identical stamp.
            changed |= c.Cell.HasValue ? _map.Paint(cq, cr, c.Cell.Value.tile ?? Substrate, c.Cell.Value.layer) : _map.Paint(cq, cr, Erase, -1);
        }
        // The action is committed even when nothing changed, keeping BeginAction and CommitAction
        // paired.
        CommitAction();
        if (changed)
        {
            UpdateStatsNow();
            SetStatus(Loc.F("gravebuilder.status.pasted", "Pasted at Q {q} R {r} (one undo step). Click again for another copy; right-click or CANCEL PASTE stops.", ("q", q), ("r", r)));
        }
        else
        {
            SetStatus(Loc.F("gravebuilder.status.paste_unchanged", "Nothing changed at Q {q} R {r}: the area already matches the clipboard.", ("q", q), ("r", r)));
        }
        return changed;
    }

    public void CancelPaste()
    {
        // The earlier flag is kept so the status appears only when placement was actually
        // cancelled. The clipboard is left as it is.
        bool was = _pasteMode;
        _pasteMode = false;
        _canvas?.Repaint();
        RefreshClipboardButtons();
        if (was) SetStatus(Loc.T("gravebuilder.status.paste_cancelled", "Paste placement cancelled. The clipboard is kept."));
    }

    public void StrokeBegin()
    {
        BeginAction(Loc.T("gravebuilder.history.brush_stroke", "Brush stroke"));
    }

    public bool StrokePaint(int q, int r, bool erase)
    {
        if (_map == null || _canvas == null) return false;
        // If no action is open, for example when a drag arrives without StrokeBegin, one is opened
        // here so the painting still lands in the undo history.
        if (_pending == null) BeginAction(Loc.T("gravebuilder.history.brush_stroke", "Brush stroke"));   // never let a stray drag go unrecorded
        bool any = false;
        // The brush disc here matches SelectPaint's loop, but each cell goes through
        // PaintWithMirror and out-of-extent cells are not filtered here.
        int b = _brush;
        for (int dr = -b; dr <= b; dr++)
            for (int dq = -b; dq <= b; dq++)
                if (HexLayout.Distance(0, 0, dq, dr) <= b) any |= PaintWithMirror(q + dq, r + dr, erase);
        // A stroke only marks the stats dirty; Fill and PasteAt, which finish in a single call,
        // recount immediately with UpdateStatsNow.
        if (any) _statsDirty = true;   // stroke-time painting defers the whole-map recount
        return any;
    }

    public void StrokeEnd()
    {
        CommitAction();
    }

    public bool Fill(int q, int r, bool erase)
    {
        if (_map == null || _canvas == null || !_canvas.InExtent(q, r)) return false;
        var start = new Vector2Int(q, r);
        var target = CellAt(start);

        // Every connected cell matching the clicked one; computed before painting, so the walk and the painting can't disagree halfway through.
        var region = new List<Vector2Int>();
        // seen also records neighbours that do not match the target, so each in-extent cell is
        // compared with SameCell at most once.
        var seen = new HashSet<Vector2Int> { start };
        var queue = new Queue<Vector2Int>();
        queue.Enqueue(start);
        while (queue.Count > 0)
        {
            var cur = queue.Dequeue();
            region.Add(cur);
            foreach (var d in HexCanvas.Neighbours)
            {
                var c = cur + d;
                if (!seen.Contains(c) && _canvas.InExtent(c.x, c.y))
                {
                    seen.Add(c);
                    if (SameCell(CellAt(c), target)) queue.Enqueue(c);
                }
            }
        }

        BeginAction(erase ? Loc.T("gravebuilder.history.flood_erase", "Flood erase") : Loc.T("gravebuilder.history.flood_fill", "Flood fill"));
        bool any = false;
        // The whole region is painted inside one action, so a flood fill or erase is a single undo
        // step. PaintWithMirror may also touch the mirrored cells.
        foreach (var c in region) any |= PaintWithMirror(c.x, c.y, erase);
        CommitAction();
        if (any)
        {
            UpdateStatsNow();
            // The count shown is the size of the clicked region, not including any mirrored cells.
            SetStatus(erase ? Loc.F("gravebuilder.status.flood_erased", "Flood-erased a region of {n} cells{mirrored}.", ("n", region.Count), ("mirrored", MirrorActive || AxisMirrorActive ? Loc.T("gravebuilder.status.flood_mirrored_note", " (mirrored)") : "")) : Loc.F("gravebuilder.status.flood_filled", "Flood-filled a region of {n} cells{mirrored}.", ("n", region.Count), ("mirrored", MirrorActive || AxisMirrorActive ? Loc.T("gravebuilder.status.flood_mirrored_note", " (mirrored)") : "")));
        }
        return any;
    }

    /// <summary>SELECT + FILL-MODE click: flood-walk the connected (mirror-free) region the clicked cell sits in and select it, or deselect it when <paramref name="remove"/> is set.</summary>
    public bool FloodSelect(int q, int r, bool remove)
    {
        // The region walk is the same as in Fill, but it only changes the selection: there is no
        // undo action, no mirroring and no map edit.
        if (_map == null || _canvas == null || !_canvas.InExtent(q, r)) return false;
        var start = new Vector2Int(q, r);
        var target = CellAt(start);
        var region = new List<Vector2Int>();
        var seen = new HashSet<Vector2Int> { start };
        var queue = new Queue<Vector2Int>();
        queue.Enqueue(start);
        while (queue.Count > 0)
        {
            var cur = queue.Dequeue();
            region.Add(cur);
            foreach (var d in HexCanvas.Neighbours)
            {
                var c = cur + d;
                if (!seen.Contains(c) && _canvas.InExtent(c.x, c.y))
                {
                    seen.Add(c);
                    if (SameCell(CellAt(c), target)) queue.Enqueue(c);
                }
            }
        }

        bool any = false;
        // Adding an already-selected region, or removing an unselected one, leaves any false, so
        // no status or repaint follows.
        foreach (var c in region) any |= remove ? _selection.Remove(c) : _selection.Add(c);
        if (any)
        {
            // As with SelectEnd, auto-fill runs only when cells were added.
            int filled = !remove && AutoFillLoopsActive ? FillEnclosedSelection() : 0;
            RefreshClipboardButtons();
            _canvas?.Repaint();
            SetStatus(remove ? Loc.F("gravebuilder.status.flood_deselected", "Flood-deselected a region of {n} cells; {total} cell(s) selected.", ("n", region.Count), ("total", _selection.Count)) : Loc.F("gravebuilder.status.flood_selected", "Flood-selected a region of {n} cells{filled_note}; {total} cell(s) selected. COPY or CUT them, or keep clicking.", ("n", region.Count), ("total", _selection.Count), ("filled_note", filled > 0 ? Loc.F("gravebuilder.status.selection_filled_note", " ({filled} enclosed cells auto-filled)", ("filled", filled)) : "")));
        }
        return any;
    }

    public void Hover(int q, int r)
    {
        if (_hoverLabel == null || _map == null) return;
        // Reads _map.cells directly; a coordinate missing from it is shown as EMPTY. Otherwise the
        // readout shows the layer colour name and the tile label, both in upper case.
        string what = _map.cells.TryGetValue(new Vector2Int(q, r), out var c) ? Loc.F("gravebuilder.screen.hover_cell_contents", "{colour} · {tile}", ("colour", LayerColourName(c.layer).ToUpperInvariant()), ("tile", TileLabel(c.tile).ToUpperInvariant())) : Loc.T("gravebuilder.screen.hover_cell_empty", "EMPTY");
        RetextTracked(_hoverLabel, Loc.F("gravebuilder.screen.hover_cell", "CELL  Q {q}  R {r}  ·  {what}", ("q", q), ("r", r), ("what", what)), 2f);
    }

    static string TileLabel(string tile)
    {
        // A null tile is treated as substrate. Other tiles use SpecialTileLabel when they appear
        // there and fall back to FallbackTileLabel otherwise.
        var t = tile ?? Substrate;
        return t == Substrate ? Loc.T("gravebuilder.tiles.substrate", "Substrate")
            : SpecialTileLabel.TryGetValue(t, out var label) ? label
            : FallbackTileLabel(t);
    }
}
