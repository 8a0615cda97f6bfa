using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using GraveyardOrbit;
using GraveyardOrbit.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace GraveBuilder
{
    /// The map builder: a pan/zoom hex canvas where you paint tiles with a tool.
    /// Painting is tile-level: each cell holds one tile plus a substrate layer.
    internal sealed partial class MapBuilderScreen : MonoBehaviour, IHexCanvasHost
    {
        /// Marker colours per tile, chosen to read against each layer's colour.
        public Color MarkerColour(string tile)
        {
            switch (tile)
            {
                case "explosive": return new Color(1f, 0.33f, 0.16f);
                case "lightning": return new Color(1f, 0.92f, 0.25f);
                case "void": return new Color(0.05f, 0.05f, 0.05f);
                case "swarm": return new Color(0.36f, 0.92f, 0.52f);
                case "special_1": return ColourTokens.GoldColor;
                case "special_2": return ColourTokens.PinkColor;
                case "special_3": return ColourTokens.BlueColor;
                case "meta_1": return ColourTokens.PurpleColor;
                // An empty tile, Substrate or Erase gets a neutral grey instead of a hashed
                // colour.
                default:
                    // Any other tile: a stable colour hashed from its name.
                    return string.IsNullOrEmpty(tile) || tile == Substrate || tile == Erase
                        ? new Color(0.6f, 0.6f, 0.6f)
                        : HashedTileColour(tile);
            }
        }

        /// Paints one cell with mirror applied: the point itself plus its mirror partners, each
        /// clipped to the map's extent (a mirror image that falls outside just isn't painted).
        private bool PaintWithMirror(int q, int r, bool erase)
        {
            bool changed = PaintOne(q, r, erase);
            if (!MirrorActive && !AxisMirrorActive) return changed;
            var partners = new HashSet<Vector2Int>();
            MirrorPartners(q, r, partners);
            // The set removes duplicate partners, and removing the cell itself stops a cell on a
            // mirror line, such as the origin, from being painted twice.
            partners.Remove(new Vector2Int(q, r));
            foreach (var p in partners) changed |= PaintOne(p.x, p.y, erase);
            return changed;
        }

        /// The mirror partners of a cell, per the active mirror toggles.
        private static void MirrorPartners(int q, int r, HashSet<Vector2Int> into)
        {
            if (MirrorActive) into.Add(new Vector2Int(-q, -r));
            if (AxisMirrorActive) into.Add(new Vector2Int(-q - r, r));
            // With both mirrors on, this is the point mirror of the axis partner, (-q-r, r)
            // negated. It closes the set into four images.
            if (MirrorActive && AxisMirrorActive) into.Add(new Vector2Int(q + r, -r));
        }

        /// One cell of a (possibly mirrored) paint, history-recorded: remembers the cell's prior
        /// state first, clipped to the map's extent (a mirror image off the map isn't painted).
        private bool PaintOne(int q, int r, bool erase)
        {
            // The extent check comes before Touch, so cells off the map never enter history.
            if (!_canvas.InExtent(q, r)) return false;
            Touch(new Vector2Int(q, r));
            if (erase || _tool == Erase) return _map.Paint(q, r, Erase, -1);
            if (_tool == Substrate) return _map.Paint(q, r, Substrate, _layer);
            return _map.Paint(q, r, _tool, -1);
        }

        /// The current cell at a position (null when empty), for history snapshots.
        private static SandboxMap.Cell? CellAt(Vector2Int pos) =>
            _map.cells.TryGetValue(pos, out var c) ? (SandboxMap.Cell?)c : null;

        private static bool SameCell(SandboxMap.Cell? a, SandboxMap.Cell? b)
        {
            if (a is null || b is null) return a is null && b is null;
            // A null tile and Substrate count as the same, so switching between them records no
            // history entry.
            return a.Value.layer == b.Value.layer && (a.Value.tile ?? Substrate) == (b.Value.tile ?? Substrate);
        }

        /// Opens a history action: the labelled group of edits the next drag/fill/load forms. Closed
        /// (or abandoned) by <see cref="CommitAction"/>.
        private void BeginAction(string label)
        {
            // An open action is committed first, so actions never nest.
            CommitAction();
            _pending = new Dictionary<Vector2Int, SandboxMap.Cell?>();
            _pendingLabel = label;
            // The radius is captured when the action opens, so a grow or shrink that changes no
            // cells still produces an undo entry.
            _pendingRadius = _map?.radius ?? 0;
        }

        /// Records a cell's pre-edit state into the open action, once per stroke (first touch wins,
        /// so a drag that revisits a cell still undoes all the way back to the start).
        private void Touch(Vector2Int pos)
        {
            if (_pending is not null && !_pending.ContainsKey(pos)) _pending[pos] = CellAt(pos);
        }

        /// Closes the open action and files it on the undo stack (empty actions are dropped). A new
        /// edit invalidates the redo stack, like every editor.
        private void CommitAction()
        {
            var pending = _pending;
            // _pending is cleared before any early return, so an action is closed even when
            // nothing gets filed.
            _pending = null;
            if (pending is null || _map is null) return;
            var edit = new Edit
            {
                Label = _pendingLabel, Cells = new List<(Vector2Int, SandboxMap.Cell?, SandboxMap.Cell?)>(),
                RadiusBefore = _pendingRadius, RadiusAfter = _map.radius,
            };
            foreach (var kv in pending)
            {
                // Only cells whose final state differs from their first snapshot are kept. A
                // stroke that paints a cell and then restores it leaves no entry.
                var after = CellAt(kv.Key);
                if (!SameCell(kv.Value, after)) edit.Cells.Add((kv.Key, kv.Value, after));
            }
            if (edit.Cells.Count == 0 && edit.RadiusBefore == edit.RadiusAfter) return; // nothing to undo
            _undo.Add(edit);
            _redo.Clear();
            TrimHistory();
            RefreshHistoryButtons();
        }

        /// Bounds the undo stack: at most <see cref="MaxHistory"/> edits, and at most
        /// <see cref="MaxHistoryCells"/> cell-states in total, dropping the oldest edit first.
        /// Keeping one oversized edit is fine — it's undone next.
        private static void TrimHistory()
        {
            while (_undo.Count > MaxHistory) _undo.RemoveAt(0);
            int Count(List<Edit> list) => list.Sum(e => e.Cells.Count);
            // Redo cells count toward the budget, but only undo edits are dropped. The newest undo
            // edit is always kept, however large it is.
            while (Count(_undo) + Count(_redo) > MaxHistoryCells && _undo.Count > 1)
                _undo.RemoveAt(0);
        }

        private void Undo()
        {
            // Any stroke in progress is filed first, so it becomes the edit that this undo
            // reverts.
            CommitAction();
            if (_undo.Count == 0) { SetStatus(Loc.T("gravebuilder.status.undo_nothing", "Nothing to undo."), log: true); return; }
            var edit = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            ApplyEdit(edit, false);
            _redo.Add(edit);
            AfterHistoryMove(Loc.F("gravebuilder.status.undid", "Undid: {action} ({n} cells).", ("action", edit.Label), ("n", edit.Cells.Count)));
        }

        private void Redo()
        {
            // The commit clears the redo stack if it files anything, so redoing after a fresh edit
            // reports nothing to redo.
            CommitAction();
            if (_redo.Count == 0) { SetStatus(Loc.T("gravebuilder.status.redo_nothing", "Nothing to redo."), log: true); return; }
            var edit = _redo[_redo.Count - 1];
            _redo.RemoveAt(_redo.Count - 1);
            ApplyEdit(edit, true);
            _undo.Add(edit);
            AfterHistoryMove(Loc.F("gravebuilder.status.redid", "Redid: {action} ({n} cells).", ("action", edit.Label), ("n", edit.Cells.Count)));
        }

        private static void ApplyEdit(Edit edit, bool after)
        {
            foreach (var (pos, before, now) in edit.Cells)
            {
                var state = after ? now : before;
                // A null state means the cell was empty at that point, so it is removed rather
                // than stored.
                if (state is { } cell) _map.cells[pos] = cell;
                else _map.cells.Remove(pos);
            }
            // The radius is restored along with the cells, which is how grow and shrink get
            // undone.
            _map.radius = after ? edit.RadiusAfter : edit.RadiusBefore;
        }

        private void AfterHistoryMove(string message)
        {
            _canvas?.Refresh();
            UpdateStatsNow();
            RefreshHistoryButtons();
            SetStatus(message);
        }

        /// Refreshes the stat labels right away.
        private void UpdateStatsNow()
        {
            _statsDirty = false;
            if (_map is null || _statValues.Count == 0) return;
            var counts = _map.LayerCellCounts();
            SetStat("cells", _map.cells.Count.ToString());
            SetStat("radius", _map.radius.ToString());
            // Layers 1 to 5 always get a readout. A layer with no cells shows 0.
            for (int layer = 1; layer <= 5; layer++)
                SetStat("L" + layer, (counts.TryGetValue(layer, out int n) ? n : 0).ToString());
            // Specials are cells whose tile is neither null nor Substrate.
            SetStat("specials", _map.cells.Values.Count(c => (c.tile ?? Substrate) != Substrate).ToString());
        }

        /// Sets one compact stat readout.
        private void SetStat(string id, string value)
        {
            if (_statValues.TryGetValue(id, out var label) && label is not null)
                RetextTracked(label, value, 1f);
        }

        private void SetStatus(string message, bool error = false, bool log = true)
        {
            // Status lines are user feedback; callers can pass log:false to keep one out of the log.
            if (log)
            {
                if (error) Plugin.Log.LogWarning($"MapBuilder: {message}");
                else Plugin.Log.LogInfo($"MapBuilder: {message}");
            }
            _lastStatus = message;
            _lastStatusError = error;
            if (_statusHost is not null)
            {
                // Clearing first keeps a single callout on screen.
                _statusHost.Clear();
                MetaUi.Callout(_statusHost, message, error ? MetaUi.Tone.Error : MetaUi.Tone.Info);
                IgnorePicking(_statusHost);
            }
        }

        /// Swaps in a new map, recording the change in history as one labelled action.
        private void ReplaceMap(SandboxMap map, string what)
        {
            BeginAction(what);
            // Both key sets are touched while _map is still the old map. Old cells are recorded as
            // they were, and cells only in the new map are recorded as empty. This needs a
            // non-null _map.
            foreach (var pos in _map.cells.Keys) Touch(pos);
            foreach (var pos in map.cells.Keys) Touch(pos);
            _map = map;
            // The commit diffs those snapshots against the new map, so undo restores the old map
            // exactly, radius included.
            CommitAction();
            _canvas?.Refresh();
            UpdateStatsNow();
            SetStatus(Loc.F("gravebuilder.status.map_replaced", "{what}: {n} cells (radius {radius}).", ("what", what), ("n", _map.cells.Count), ("radius", _map.radius)), log: true);
        }

        // --- radius field --------------------------------------------------------------------

        /// Parses the shared radius field. Shows an error (and returns false) when it doesn't parse.
        private bool ReadRadius(out int radius)
        {
            if (!int.TryParse((_radiusText ?? "").Trim(), out radius))
            {
                SetStatus(Loc.T("gravebuilder.status.radius_invalid", "Radius must be a whole number from 1 to 300."), error: true, log: true);
                return false;
            }
            // Out-of-range values are clamped, not rejected. The field is rewritten without firing
            // its change event, so it shows the radius that will be used.
            int clamped = Mathf.Clamp(radius, MinRadius, MaxRadius);
            if (clamped != radius)
            {
                radius = clamped;
                _radiusText = radius.ToString();
                _radiusField?.SetValueWithoutNotify(_radiusText);
            }
            return true;
        }

        private void NewMap(bool filled)
        {
            if (!ReadRadius(out int radius)) return;
            CreateMap(filled, radius);
        }

        private void CreateMap(bool filled, int radius)
        {
            var map = filled ? SandboxMap.NewFilled(radius) : SandboxMap.NewEmpty(radius);
            if (filled) map.radius = radius;
            ReplaceMap(map, filled ? Loc.T("gravebuilder.history.new_filled_map", "New filled map") : Loc.T("gravebuilder.history.new_empty_map", "New empty map"));
        }

        /// Grows the map's radius without repainting it; existing cells stay where they are, now with a
        /// larger empty ring around them. Shrinking is this method's mirror image below.
        private void GrowToRadius()
        {
            if (!ReadRadius(out int radius)) return;
            // An equal radius counts as no change.
            if (radius <= _map.radius)
            {
                SetStatus(Loc.F("gravebuilder.status.grow_unchanged", "Nothing changed: {radius} is not larger than the current radius ({current}). Grow only extends the map; use SHRINK TO RADIUS for a smaller one.", ("radius", radius), ("current", _map.radius)), log: true);
                return;
            }
            int old = _map.radius;
            BeginAction(Loc.T("gravebuilder.history.grow_radius", "Grow radius"));
            _map.radius = radius;
            CommitAction();
            _canvas?.Refresh();
            UpdateStatsNow();
            SetStatus(Loc.F("gravebuilder.status.grew", "Grew the radius from {old} to {radius}; painted cells are unchanged.", ("old", old), ("radius", radius)), log: true);
        }

        /// Shrinks the map's radius, deleting every painted cell now outside the new boundary.
        private void ShrinkToRadius()
        {
            if (!ReadRadius(out int radius)) return;
            if (radius >= _map.radius)
            {
                SetStatus(Loc.F("gravebuilder.status.shrink_unchanged", "Nothing changed: {radius} is not smaller than the current radius ({current}). Shrink only trims the map; use GROW TO RADIUS for a larger one.", ("radius", radius), ("current", _map.radius)), log: true);
                return;
            }
            int outside = _map.cells.Keys.Count(k => HexLayout.Distance(0, 0, k.x, k.y) > radius);
            // When no painted cell would be lost, the shrink runs without a confirmation dialog.
            if (outside == 0) { ShrinkToRadiusConfirmed(radius); return; }
            var surface = _doc ? _doc.rootVisualElement : null;
            // Without a UI document there is nowhere to show the dialog, so the shrink does
            // nothing.
            if (surface is null) return;
            CommitAction(); // close any stroke before the dialog sits on top of the canvas
            TerminalUi.Confirm(surface, "map-builder-confirm-shrink", Accent,
                Loc.T("gravebuilder.map.confirm_shrink_title", "SHRINK RADIUS"),
                Loc.F("gravebuilder.map.confirm_shrink_body", "Shrinking to radius {radius} will delete {n} painted cell(s) outside the new boundary. This can be undone.", ("radius", radius), ("n", outside)),
                Loc.T("gravebuilder.map.confirm_shrink_button", "SHRINK"),
                () => ShrinkToRadiusConfirmed(radius));
        }

        private void ShrinkToRadiusConfirmed(int radius)
        {
            int old = _map.radius;
            BeginAction(Loc.T("gravebuilder.history.shrink_radius", "Shrink radius"));
            // The keys are copied to a list because removing cells while iterating the dictionary
            // would fail.
            var outside = _map.cells.Keys.Where(k => HexLayout.Distance(0, 0, k.x, k.y) > radius).ToList();
            foreach (var key in outside)
            {
                // Each cell's state is snapshotted before it is removed, so the undo brings it
                // back.
                Touch(key);
                _map.cells.Remove(key);
            }
            _map.radius = radius;
            CommitAction();
            _canvas?.Refresh();
            UpdateStatsNow();
            SetStatus(Loc.F("gravebuilder.status.shrunk", "Shrunk the radius from {old} to {radius}; removed {n} cell(s) outside the new boundary.", ("old", old), ("radius", radius), ("n", outside.Count)), log: true);
        }

        // --- image row -----------------------------------------------------------------------

        /// Parses one of the image row's clamped numeric fields, writing the fixed-up value back into
        /// its text and TextField when it needed clamping (so the field shows what will take effect).
        private bool ReadClampedInt(string what, ref string text, TextField field, int min, int max, out int value)
        {
            if (!int.TryParse((text ?? "").Trim(), out value))
            {
                SetStatus(Loc.F("gravebuilder.status.int_field_invalid", "{what} must be a whole number from {min} to {max}.", ("what", what), ("min", min), ("max", max)), error: true, log: true);
                return false;
            }
            int clamped = Mathf.Clamp(value, min, max);
            if (clamped != value)
            {
                value = clamped;
                text = value.ToString();
                if (field is not null) field.SetValueWithoutNotify(text);
            }
            return true;
        }

        private void LoadImage()
        {
            if (!ReadClampedInt(Loc.T("gravebuilder.image.status_size_field_name", "Max grid size"), ref _imageSizeText, _imageSizeField, 1, MaxImageSize, out int size)) return;
            if (!ReadClampedInt(Loc.T("gravebuilder.image.status_alpha_field_name", "Alpha threshold"), ref _imageAlphaText, _imageAlphaField, 0, 255, out int alphaThreshold)) return;
            // Whitespace and surrounding quotes are stripped, so a pasted quoted path still works.
            string path = (_imagePathText ?? "").Trim().Trim('"').Trim();
            if (path.Length == 0) { SetStatus(Loc.T("gravebuilder.image.status_no_path", "Type the path of a PNG or JPEG file first."), error: true, log: true); return; }
            if (!File.Exists(path)) { SetStatus(Loc.F("gravebuilder.image.status_no_file", "No file at '{path}'.", ("path", path)), error: true, log: true); return; }
            Texture2D tex = null;
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                // The 2x2 size is only a starting point. ImageConversion.LoadImage replaces it
                // with the image's own size.
                tex = new Texture2D(2, 2);
                if (!ImageConversion.LoadImage(tex, bytes))
                {
                    SetStatus(Loc.F("gravebuilder.image.status_unreadable", "'{file}' couldn't be read as an image. PNG and JPEG are supported.", ("file", Path.GetFileName(path))), error: true, log: true);
                    return;
                }
                var loaded = ImageToMap(tex, size, alphaThreshold, _imageLuminance, _imageInvert, _imageDither);
                if (loaded is null) { SetStatus(Loc.F("gravebuilder.image.status_no_cells", "'{file}' produced no cells: every pixel is below the alpha threshold ({threshold}). Lower it to keep more.", ("file", Path.GetFileName(path)), ("threshold", alphaThreshold)), error: true, log: true); return; }
                ReplaceMap(loaded, _imageLuminance ? Loc.F("gravebuilder.history.loaded_image_luminance", "Loaded image (luminance{inverted})", ("inverted", _imageInvert ? Loc.T("gravebuilder.history.loaded_image_inverted", ", inverted") : "")) : Loc.F("gravebuilder.history.loaded_image_palette", "Loaded image (palette, dither {dither})", ("dither", _imageDither ? Loc.T("gravebuilder.history.loaded_image_dither_on", "on") : Loc.T("gravebuilder.history.loaded_image_dither_off", "off"))));
                // The library closes only after a successful load.
                CloseLibrary();
            }
            catch (Exception e)
            {
                SetStatus(Loc.F("gravebuilder.image.status_load_failed", "Loading the image failed: {error}", ("error", e.Message)), error: true, log: true);
            }
            finally
            {
                // This runs on every path, including the early returns inside try, so the texture
                // is always released.
                if (tex) Destroy(tex);
            }
        }

        /// An image to a starter map. The image is scaled to fit a grid of at most `size` cells across
        /// with its aspect kept; every grid cell whose average alpha is at or above `alphaThreshold`
        /// becomes a map cell, and one of two recipes picks its layer:
        /// - Palette (luminance off): the nearest of the palette markers by redmean colour distance
        ///   (dull or dark cells get layer 1). `dither` spreads each cell's colour error over its
        ///   right neighbour and the three cells below (Floyd-Steinberg weights).
        /// - Luminance (`luminance` on): each cell's brightness (BT.601 luma, percentile-stretched;
        ///   `invert` flips the ramp) picks one of the five layers. Dither doesn't apply in this mode.
        private static SandboxMap ImageToMap(Texture2D tex, int size, int alphaThreshold, bool luminance, bool invert, bool dither)
        {
            int iw = tex.width, ih = tex.height;
            // The divisors shrink the width and height into grid units, and k makes the larger of
            // the two exactly `size`. Example: a 550x300 image gives 320 and 200; with size 80, k
            // = 0.25, so the grid is 80x50.
            float k = size / Mathf.Max(iw / 1.71875f, ih / 1.5f);
            int gw = Mathf.Max(1, Mathf.RoundToInt(k * iw / 1.71875f));
            int gh = Mathf.Max(1, Mathf.RoundToInt(k * ih / 1.5f));
            tex.wrapMode = TextureWrapMode.Clamp;
            // Each cell is the average of an nxn supersample grid within it — a cell then stands for
            // part of the image rather than one point, so detail is merged, not lost. (n grows with
            // the downscale ratio, capped at 4 so giant grids don't get slow.)
            int n = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(iw / (float)gw, ih / (float)gh)), 1, 4);

            // The grid image: premultiplied (semi-transparent edges fade, bare edges drop out).
            var rgb = new float[gh, gw, 3];
            var solid = new bool[gh, gw];
            for (int gy = 0; gy < gh; gy++)
            {
                for (int gx = 0; gx < gw; gx++)
                {
                    float r = 0f, g = 0f, b = 0f, aSum = 0f;
                    for (int sy = 0; sy < n; sy++)
                    {
                        for (int sx = 0; sx < n; sx++)
                        {
                            float u = (gx + (sx + 0.5f) / n) / gw;
                            // Texture v runs bottom-up, so the row is flipped to keep the grid's
                            // row 0 at the top of the picture.
                            float v = 1f - (gy + (sy + 0.5f) / n) / gh; // grid rows run top-down
                            var px = tex.GetPixelBilinear(u, v);
                            r += px.r * px.a; g += px.g * px.a; b += px.b * px.a; aSum += px.a;
                        }
                    }
                    // The average alpha is compared on a 0-255 scale, with 0.001 of slack for the
                    // float sum, so an alpha equal to the threshold is kept. A threshold of 0 keeps every
                    // cell, including fully transparent ones. Skipped cells stay non-solid with
                    // zero colour.
                    if (aSum / (n * n) * 255f + 0.001f < alphaThreshold) continue;
                    solid[gy, gx] = true;
                    // r, g and b were summed as colour times alpha, so dividing by aSum gives an
                    // alpha-weighted average. A red sample with alpha 1 next to a transparent one
                    // stays 255 red instead of 127. A cell with no alpha at all comes out black.
                    float scale = aSum > 0f ? 255f / aSum : 0f; // divide out the premultiply: straight colour
                    rgb[gy, gx, 0] = r * scale; rgb[gy, gx, 1] = g * scale; rgb[gy, gx, 2] = b * scale;
                }
            }

            var layers = luminance ? LuminanceLayers(rgb, solid, gw, gh, invert) : PaletteLayers(rgb, solid, gw, gh, dither);

            // Cells to a map, recentered on their bounding box with a radius snug around the
            // recentered cells.
            var cells = new List<(Vector2Int ax, byte layer)>();
            int minq = int.MaxValue, maxq = int.MinValue, minr = int.MaxValue, maxr = int.MinValue;
            for (int gy = 0; gy < gh; gy++)
                for (int gx = 0; gx < gw; gx++)
                {
                    int layer = layers[gy, gx];
                    if (layer == 0) continue;
                    var ax = HexLayout.OffsetToAxial(gx, gy);
                    cells.Add((ax, (byte)layer));
                    minq = Mathf.Min(minq, ax.x); maxq = Mathf.Max(maxq, ax.x);
                    minr = Mathf.Min(minr, ax.y); maxr = Mathf.Max(maxr, ax.y);
                }
            // Null means no cell passed the alpha threshold. LoadImage reports this case itself.
            if (cells.Count == 0) return null;
            // The bounding-box midpoint is rounded to whole axial coordinates, so the image is
            // centred on the origin to within one cell.
            int midq = Mathf.RoundToInt((minq + maxq) / 2f), midr = Mathf.RoundToInt((minr + maxr) / 2f);
            var map = new SandboxMap();
            int radius = 0;
            foreach (var (ax, layer) in cells)
            {
                var c = new Vector2Int(ax.x - midq, ax.y - midr);
                map.cells[c] = new SandboxMap.Cell { layer = layer };
                radius = Mathf.Max(radius, HexLayout.Distance(0, 0, c.x, c.y));
            }
            // A single cell at the origin has distance 0, so the radius is held at 1 or more. The
            // result is then clamped to MaxRadius.
            map.radius = Mathf.Clamp(radius, MinRadius, MaxRadius);
            return map;
        }

        /// Palette recipe: each solid cell's layer from <see cref="ClassifyImagePixel"/>. `dither`
        /// diffuses each cell's colour error (against its marker colour) to its right neighbour and
        /// the three cells below with Floyd-Steinberg weights; layer-1 cells spread nothing.
        private static int[,] PaletteLayers(float[,,] rgb, bool[,] solid, int gw, int gh, bool dither)
        {
            // Entries 0 and 1 only pad the array so that each index equals its layer. The
            // classifier reads entries 2 to 5.
            Color[] hueRef = { Color.black, Color.black, ColourTokens.BlueColor, ColourTokens.PinkColor, ColourTokens.GoldColor, ColourTokens.PurpleColor };
            var layers = new int[gh, gw];
            for (int gy = 0; gy < gh; gy++)
                for (int gx = 0; gx < gw; gx++)
                {
                    if (!solid[gy, gx]) continue;
                    float r = Mathf.Clamp(Mathf.Round(rgb[gy, gx, 0]), 0f, 255f);
                    float g = Mathf.Clamp(Mathf.Round(rgb[gy, gx, 1]), 0f, 255f);
                    float b = Mathf.Clamp(Mathf.Round(rgb[gy, gx, 2]), 0f, 255f);
                    int layer = ClassifyImagePixel(r, g, b, hueRef);
                    layers[gy, gx] = layer;
                    // hueRef[1] is black, so skipping layer 1 means dull or dark cells spread no
                    // error at all.
                    if (dither && layer != 1)
                    {
                        // Floyd-Steinberg in hex: the quantization error against the snapped marker colour
                        // spreads to the right neighbour and the three cells below (7/16, 3/16, 5/16,
                        // 1/16 of it).
                        var m = hueRef[layer];
                        // The error is taken from the unrounded colour, which already holds the
                        // error this cell received, so the remainder keeps moving on.
                        float er = rgb[gy, gx, 0] - m.r * 255f, eg = rgb[gy, gx, 1] - m.g * 255f, eb = rgb[gy, gx, 2] - m.b * 255f;
                        void Diffuse(int nx, int ny, float weight)
                        {
                            // There is no ny < 0 check because targets are always on this row or
                            // the next one. Non-solid cells take no error, so colour never leaks
                            // into transparent areas.
                            if (nx < 0 || nx >= gw || ny >= gh || !solid[ny, nx]) return;
                            rgb[ny, nx, 0] = Mathf.Clamp(rgb[ny, nx, 0] + er * weight, 0f, 255f);
                            rgb[ny, nx, 1] = Mathf.Clamp(rgb[ny, nx, 1] + eg * weight, 0f, 255f);
                            rgb[ny, nx, 2] = Mathf.Clamp(rgb[ny, nx, 2] + eb * weight, 0f, 255f);
                        }
                        Diffuse(gx + 1, gy, 7f / 16f);
                        Diffuse(gx - 1, gy + 1, 3f / 16f);
                        Diffuse(gx, gy + 1, 5f / 16f);
                        Diffuse(gx + 1, gy + 1, 1f / 16f);
                    }
                }
            return layers;
        }

        /// Luminance recipe: each cell's brightness quantizes into one of the five layers, the
        /// brightest to layer 1 and the darkest to layer 5. Levels are percentile-stretched first
        /// (the darkest and brightest 1% are trimmed) so flat-tonal images still spread the whole
        /// ramp. `invert` flips the ramp. Transparent cells (solid==false) stay 0.
        private static int[,] LuminanceLayers(float[,,] rgb, bool[,] solid, int gw, int gh, bool invert)
        {
            var lum = new int[gh, gw];
            var hist = new int[256];
            int total = 0;
            for (int gy = 0; gy < gh; gy++)
                for (int gx = 0; gx < gw; gx++)
                {
                    if (!solid[gy, gx]) continue;
                    // BT.601 luma of the grid colour.
                    int p = Mathf.Clamp(Mathf.RoundToInt(rgb[gy, gx, 0] * 0.299f + rgb[gy, gx, 1] * 0.587f + rgb[gy, gx, 2] * 0.114f), 0, 255);
                    lum[gy, gx] = p;
                    hist[p]++;
                    total++;
                }
            // 1%/99% trim, then rescale: pulls up contrast when the art is all in one brightness band
            // without letting a handful of stray specks decide where the ramp's ends land.
            int cut = total / 100;
            for (int k = 0; k < 256 && cut > 0; k++) { int u = Mathf.Min(cut, hist[k]); hist[k] -= u; cut -= u; }
            cut = total / 100;
            for (int k = 255; k >= 0 && cut > 0; k--) { int u = Mathf.Min(cut, hist[k]); hist[k] -= u; cut -= u; }
            int p01 = 0; while (p01 < 255 && hist[p01] == 0) p01++;
            int p99 = 255; while (p99 > 0 && hist[p99] == 0) p99--;
            // When every remaining level is the same, there is no range to stretch, and the raw
            // luma is used.
            bool stretch = p99 > p01;
            float scale = stretch ? 255f / (p99 - p01) : 1f;
            var layers = new int[gh, gw];
            for (int gy = 0; gy < gh; gy++)
                for (int gx = 0; gx < gw; gx++)
                {
                    if (!solid[gy, gx]) continue;
                    int v = lum[gy, gx];
                    // Example: with p01 = 60 and p99 = 180, the scale is 2.125, so a luma of 120
                    // maps to 127.
                    if (stretch) v = Mathf.Clamp((int)((v - p01) * scale), 0, 255);
                    float t = v / 255f; // 0 = darkest ... 1 = brightest
                    if (invert) t = 1f - t;
                    // t = 1 gives layer 1 and t = 0 gives layer 5. t = 0.5 gives 1 + 2 = layer 3.
                    layers[gy, gx] = Mathf.Clamp(Mathf.RoundToInt(1f + (1f - t) * 4f), 1, 5);
                }
            return layers;
        }

        /// Palette-recipe per-pixel classifier: a dull or dark pixel gets layer 1; any other pixel
        /// gets the layer of the nearest palette marker (entries 2 to 5) by redmean colour distance.
        private static int ClassifyImagePixel(float r, float g, float b, Color[] palette)
        {
            Color.RGBToHSV(new Color(r / 255f, g / 255f, b / 255f), out float h, out float s, out float v);
            // These are Unity's HSV values, each 0 to 1. Below 0.18 brightness or 0.15 saturation,
            // a pixel is treated as dull and gets layer 1 without any distance test.
            if (v < 0.18f || s < 0.15f) return 1;
            int nearest = 2;
            float best = float.MaxValue;
            for (int i = 2; i <= 5; i++)
            {
                var m = palette[i];
                float dist = RedmeanDistSq(r, g, b, m.r * 255f, m.g * 255f, m.b * 255f);
                // A strict < means a tie goes to the lower layer.
                if (dist < best) { best = dist; nearest = i; }
            }
            return nearest;
        }

        /// The squared redmean colour distance (red level weights each channel's delta, blue level
        /// its complement). Squared is monotonic in the root, so comparing squares is exactly as
        /// accurate and saves a sqrt per palette entry per pixel.
        private static float RedmeanDistSq(float r1, float g1, float b1, float r2, float g2, float b2)
        {
            float red = (r1 + r2) / 2f;
            float dr = r1 - r2, dg = g1 - g2, db = b1 - b2;
            // Example: pure red against black gives red = 127.5 and dr = 255, so about 2.498 x
            // 65025, or roughly 162,400.
            return (2f + red / 256f) * dr * dr + 4f * dg * dg + (2f + (255f - red) / 256f) * db * db;
        }
    }
}
