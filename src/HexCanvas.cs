/*
 * Draws a hex-grid map editor and turns pointer input into edits on a host. On each repaint, Draw
 * fits the map's extent to the element's rect and applies the view zoom and pan. It then collects
 * visible cells, selection rings, paste ghosts and brush or shape footprints into lists, and
 * writes them as chunked triangle meshes. Pointer handlers convert positions to axial cells
 * through the same fit-plus-view transform, which is why they call UpdateLayout first, and route
 * presses to pan, paste, shape, fill or stroke modes in that priority. Only one press-driven mode
 * runs at a time; it holds pointer capture until its End method clears its flags, releases capture
 * and notifies the host.
 */
using System.Collections.Generic;
using GraveyardOrbit;
using GraveyardOrbit.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace GraveBuilder;

/// <summary>
/// Immediate-mode hexagonal drawing surface for the builder panel's canvas tab.
///
/// World Z is up the screen (matching the structure silhouette's projection). Hex fills and
/// outline rings are collected into per-frame lists and written as chunked meshes via
/// MeshGenerationContext.Allocate — no per-cell elements.
/// </summary>
internal sealed class HexCanvas : VisualElement
{
    /// <summary>
    /// Hex geometry in world units for a unit cell: HexW is the column spacing, HexRow the row
    /// spacing, and the half sizes bound one cell around its centre for fitting and culling.
    /// </summary>
    private const float HexW = 1.71875f;
    private const float HexRow = 1.5f;
    private const float HexHalfW = HexW / 2f;
    private const float HexHalfH = 1f;
    /// <summary>
    /// Fraction of the full hex drawn for a cell fill, which leaves a visible gap between
    /// neighbours; MarkerShrink draws a smaller inner hex for a tile marker on top of the fill.
    /// </summary>
    private const float CellShrink = 0.9f;
    private const float MarkerShrink = 0.5f;
    private const float FitMargin = 0.96f;

    /// <summary>
    /// Ghost and wash colours have alpha below 1, so the cells underneath show through.
    /// </summary>
    private static readonly Color EmptyColour = new(0.11f, 0.12f, 0.15f, 1f);
    private static readonly Color BackgroundColour = new(0.02f, 0.02f, 0.03f, 1f);
    private static readonly Color SelectionRingColour = new(0.55f, 1f, 0.95f, 1f);
    private static readonly Color GhostEmptyColour = new(0.02f, 0.02f, 0.03f, 0.7f);
    private static readonly Color GhostRingColour = new(1f, 0.72f, 0.2f, 0.9f);
    private static readonly Color BrushWashColour = new(1f, 1f, 1f, 0.2f);
    private static readonly Color BrushRingColour = new(1f, 1f, 1f, 0.95f);
    private static readonly Color ShapeRingColour = new(0.62f, 1f, 0.3f, 0.95f);
    private static readonly Color ShapeEraseRingColour = new(1f, 0.3f, 0.3f, 0.95f);

    /// <summary>Alpha for the translucent paste and shape previews.</summary>
    private const float GhostAlpha = 0.55f;
    /// <summary>
    /// Outer and inner radii of the paste-ghost outline as fractions of the cell size; the band
    /// between them is the drawn ring.
    /// </summary>
    private const float GhostRingOuter = 1.0f;
    private const float GhostRingInner = 0.86f;
    /// <summary>
    /// Bounds on _zoom relative to the fitted view: 0.25 shows the map at a quarter of its fitted
    /// size, 20 gives a twentyfold close-up.
    /// </summary>
    public const float MinZoom = 0.25f;
    public const float MaxZoom = 20f;
    // Exponential zoom: each wheel event scales by WheelBase^−delta, with delta clamped to
    // ±WheelClamp so a single event stays a small, predictable step.
    private const float WheelClamp = 1.5f;
    /// <summary>
    /// With base 1.3, a delta of 1 multiplies the zoom by 1/1.3 (about 0.77) and a delta of −1 by
    /// 1.3; the clamp caps one event at 1.3^1.5, about 1.48.
    /// </summary>
    private const float WheelBase = 1.3f;

    /// <summary>
    /// _host supplies the map, modes, footprints and colours and receives every edit; _drawLayer is
    /// the child whose generateVisualContent writes the meshes.
    /// </summary>
    private readonly IHexCanvasHost _host;
    private readonly VisualElement _drawLayer;

    // ---- Layout ----

    private int _extent;
    /// <summary>
    /// _scale is pixels per world unit for the fitted view and _origin is the rect centre;
    /// UpdateLayout recomputes both.
    /// </summary>
    private float _scale = 1f;
    private Vector2 _origin;
    // Zoom/pan are view state only — UpdateLayout rebuilds the fit transform every repaint, so
    // applying these on top keeps editing touch-exact at any zoom. Ephemeral: not persisted.
    private float _zoom = 1f;
    private Vector2 _pan = Vector2.zero;
    /// <summary>
    /// Middle-button pan state: _panLast is the previous pointer position in local pixels, and
    /// _panPointerId is −1 when no pan holds capture.
    /// </summary>
    private bool _panning;
    private Vector2 _panLast;
    private int _panPointerId = -1;
    /// <summary>
    /// Corner directions of a unit hex in screen space, filled once by the constructor and scaled
    /// per cell by DrawHexes and DrawRings.
    /// </summary>
    private readonly Vector2[] _cornerOffsets = new Vector2[6];

    public int Extent => _extent;

    // ---- Hover + brush footprint ----

    private Vector2Int _hoverCell;
    /// <summary>
    /// _hoverCell is meaningful only while _hasHover is true, and the pointer-leave callback clears
    /// that flag. _brushCells is a reusable set that the host fills with a brush or shape footprint
    /// each frame.
    /// </summary>
    private bool _hasHover;
    private readonly HashSet<Vector2Int> _brushCells = new();

    // ---- Stroke + shape state ----

    private bool _stroking;
    /// <summary>
    /// Mode and erase flag are fixed at press time. _lastPos is the last sampled pointer position
    /// for interpolation, and _lastCell lets PaintAt skip repeat visits to the cell just painted.
    /// </summary>
    private bool _strokeErase;
    private bool _strokeSelect;
    private int _strokePointerId = -1;
    private Vector2 _lastPos;
    private Vector2Int _lastCell;
    private bool _hasLastCell;

    /// <summary>
    /// The shape kind and erase flag are fixed at press. _shapeStart is the press cell, and
    /// _shapeEnd follows the pointer until EndShape commits the pair.
    /// </summary>
    private bool _shaping;
    private int _shapePointerId = -1;
    private HexShape _shapeKind;
    private Vector2Int _shapeStart;
    private Vector2Int _shapeEnd;
    private bool _shapeErase;

    // ---- Per-frame MeshWriteData element state ----

    private struct Hex
    {
        /// <summary>
        /// One filled hex: centre in local pixels, size as a fraction of the view scale, and vertex
        /// tint.
        /// </summary>
        public Vector2 Centre;
        public float Shrink;
        public Color32 Colour;
    }

    private struct Ring
    {
        /// <summary>
        /// Outer and Inner are radii as fractions of the view scale, so Outer 1.0 and Inner 0.86
        /// leave a band 14 percent of the cell size wide.
        /// </summary>
        public Vector2 Centre;
        public float Outer;
        public float Inner;
        public Color32 Colour;
    }

    /// <summary>
    /// Per-frame draw lists, cleared and refilled in Draw.
    /// </summary>
    private readonly List<Hex> _hexes = new(4096);
    private readonly List<Ring> _selectionRings = new();
    private readonly List<Hex> _ghostHexes = new();
    private readonly List<Ring> _ghostRings = new();
    private readonly List<Hex> _brushHexes = new();
    private readonly List<Ring> _brushRings = new();

    /// <summary>
    /// Vertex indices are ushort, so a chunk's highest index must stay below 65,536: 8000 hexes
    /// give at most 7999·7+6 = 55,999, and 5000 rings give at most 59,999.
    /// </summary>
    private const int HexesPerChunk = 8000;    // 56,000 verts per chunk (well under 65,535).
    private const int RingsPerChunk = 5000;    // 60,000 verts per chunk.

    // ---- Overlay ring sizes ----

    private const float SelectionRingOuter = 0.90f;
    /// <summary>
    /// The selection band sits inside the cell fill edge at 0.9, while the brush and shape bands
    /// reach the full cell outline.
    /// </summary>
    private const float SelectionRingInner = 0.68f;
    private const float BrushRingOuter = 1.0f;
    private const float BrushRingInner = 0.92f;
    private const float ShapeRingOuter = 1.0f;
    private const float ShapeRingInner = 0.86f;
    /// <summary>
    /// Added to both line endpoints in HexLine so interpolated samples do not land exactly on a
    /// rounding tie between cells.
    /// </summary>
    private const double LineNudge = 0.001;

    public HexCanvas(IHexCanvasHost host)
    {
        _host = host;

        // Corners come from world XZ space; negating Z turns world up into screen up, since local
        // Y grows downward.
        var corners = HexLayout.HexCorners(Vector3.zero, 1f);
        for (var i = 0; i < 6; i++) _cornerOffsets[i] = new Vector2(corners[i].x, -corners[i].z);

        style.flexGrow = 1f;
        style.backgroundColor = BackgroundColour;
        style.overflow = Overflow.Hidden;
        // Position picking lets the canvas itself receive pointer and wheel events.
        pickingMode = PickingMode.Position;

        // The draw layer fills the canvas and ignores picking, so events reach the canvas handlers
        // while the layer only draws.
        _drawLayer = new VisualElement { pickingMode = PickingMode.Ignore };
        _drawLayer.style.position = Position.Absolute;
        _drawLayer.style.left = 0;
        _drawLayer.style.top = 0;
        _drawLayer.style.right = 0;
        _drawLayer.style.bottom = 0;
        _drawLayer.generateVisualContent += Draw;
        Add(_drawLayer);

        // The fit depends on the rect size, so a resize needs a redraw.
        RegisterCallback<GeometryChangedEvent>(_ => Repaint());
        RegisterCallback<PointerDownEvent>(OnPointerDown);
        RegisterCallback<PointerMoveEvent>(OnPointerMove);
        RegisterCallback<PointerUpEvent>(OnPointerUp);
        // Losing capture ends whatever press mode is active; each End method returns at once when
        // its mode is not running.
        RegisterCallback<PointerCaptureOutEvent>(_ => { EndStroke(); EndShape(); EndPan(); });
        RegisterCallback<PointerLeaveEvent>(_ =>
        {
            _hasHover = false;
            // Hover only affects the paste and brush previews, so a redraw is needed only when one
            // of them is showing.
            if (_host.PasteActive || _host.BrushPreviewActive) Repaint();
        });
        RegisterCallback<WheelEvent>(OnWheel);

        // Sets _extent before the first Draw.
        Refresh();
    }

    // ---- View driving ----

    /// <summary>
    /// Recompute the extent from the map's radius and the farthest populated cell (at least 1)
    /// and repaint.
    /// </summary>
    public void Refresh()
    {
        // With no map the extent is 1. Otherwise cells beyond the declared radius widen the view:
        // radius 5 with a cell at distance 7 gives extent 7.
        var map = _host.Map;
        var radius = map?.radius ?? 0;
        if (map != null)
            foreach (var key in map.cells.Keys)
                radius = Mathf.Max(radius, HexLayout.Distance(0, 0, key.x, key.y));
        _extent = Mathf.Max(1, radius);
        Repaint();
    }

    public void Repaint() => _drawLayer.MarkDirtyRepaint();

    /// <summary>Back to the fitted, unpanned view.</summary>
    public void ResetView()
    {
        _zoom = 1f;
        _pan = Vector2.zero;
        Repaint();
    }

    /// <summary>True when the axial cell lies within the extent's hex radius.</summary>
    public bool InExtent(int q, int r) => HexLayout.Distance(0, 0, q, r) <= _extent;

    // ---- Layout ----

    /// <summary>
    /// Fit the whole extent into the current layout rect, using the tighter of the horizontal
    /// and vertical scales, centred on the rect.
    /// </summary>
    private void UpdateLayout()
    {
        // For extent 4, contentW is 1.71875·4 + 0.859375 = 7.734 and contentH is 1.5·4 + 1 = 7. In
        // an 800×600 rect scaleX ≈ 51.7 and scaleY ≈ 42.9, so the height wins and _scale ≈ 41.1
        // pixels per unit.
        var r = contentRect;
        // Hexes alone would just kiss the rect edges; the FitMargin pulls them in so the viewport
        // frames the whole map with breathing room rather than hugging it.
        var contentW = HexW * _extent + HexHalfW;
        var contentH = HexRow * _extent + HexHalfH;
        var scaleX = r.width / (2f * contentW);
        var scaleY = r.height / (2f * contentH);
        // The floor keeps the scale positive on a collapsed rect, so LocalToAxial never divides by
        // zero.
        _scale = Mathf.Max(0.0001f, Mathf.Min(scaleX, scaleY) * FitMargin);
        _origin = r.center;
    }

    /// <summary>Effective scale (fit × zoom); valid after UpdateLayout.</summary>
    private float ViewScale => _scale * _zoom;

    /// <summary>View origin in contentRect-local space (fit origin + pan); valid after UpdateLayout.</summary>
    private Vector2 ViewOrigin => _origin + _pan;

    private Vector2 AxialToLocal(int q, int r)
    {
        // Converts with unit size and zero height, then flips world Z to screen Y and applies the
        // view transform; LocalToAxial is the inverse.
        var world = HexLayout.AxialToWorld(q, r, 1f, 0f);
        return ViewOrigin + new Vector2(world.x, -world.z) * ViewScale;
    }

    /// <summary>Nearest cell's axial coordinate to a contentRect-local point.</summary>
    private Vector2Int LocalToAxial(Vector2 local)
    {
        // Undoes the view transform into world units, flipping Y back to world Z before inverting
        // the axial layout.
        var o = ViewOrigin;
        var s = ViewScale;
        var x = (local.x - o.x) / s;
        var y = -(local.y - o.y) / s;
        // Invert the axial layout: x = HexW·(q + r/2), world z = −HexRow·r. Then cube-round.
        var fr = -y / HexRow;
        var fq = x / HexW - fr * 0.5f;
        return CubeRound(fq, fr);
    }

    /// <summary>
    /// Rounds fractional axial coordinates to the nearest cell through cube coordinates, where q +
    /// r + s = 0. The component with the largest rounding error is rebuilt from the other two, so
    /// the sum stays zero. Example: (0.4, 0.4) gives s = −0.8 and rounds to (0, 0, −1) with errors
    /// 0.4, 0.4 and 0.2; dq does not exceed dr, so r becomes 1 and the result is (0, 1).
    /// </summary>
    private static Vector2Int CubeRound(float fq, float fr)
    {
        var fs = -fq - fr;
        var rq = Mathf.RoundToInt(fq);
        var rr = Mathf.RoundToInt(fr);
        var rs = Mathf.RoundToInt(fs);

        var dq = Mathf.Abs(rq - fq);
        var dr = Mathf.Abs(rr - fr);
        var ds = Mathf.Abs(rs - fs);

        if (dq > dr && dq > ds) rq = -rr - rs;
        else if (dr > ds) rr = -rq - rs;

        return new Vector2Int(rq, rr);
    }

    /// <summary>Cells along the hex line from a to b (inclusive), deduped, into a list.</summary>
    public static void HexLine(Vector2Int a, Vector2Int b, List<Vector2Int> into)
    {
        // Takes one sample per step of distance plus the start. The minimum of 1 keeps a = b from
        // dividing by zero and yields that single cell. Example: (0,0) to (2,0) samples q near 0,
        // 1 and 2 and adds (0,0), (1,0), (2,0).
        var steps = Mathf.Max(HexLayout.Distance(a.x, a.y, b.x, b.y), 1);
        var ax = a.x + LineNudge;
        var ay = a.y + LineNudge;
        var bx = b.x + LineNudge;
        var by = b.y + LineNudge;
        // Only consecutive repeats are dropped, and entries already in the list are kept.
        var any = false;
        var last = default(Vector2Int);
        for (var i = 0; i <= steps; i++)
        {
            var t = i / (double)steps;
            var x = (float)(ax + (bx - ax) * t);
            var y = (float)(ay + (by - ay) * t);
            var cell = CubeRound(x, y);
            if (!any || cell != last)
            {
                into.Add(cell);
                last = cell;
                any = true;
            }
        }
    }

    /// <summary>Neighbour offsets (directions).</summary>
    public static readonly Vector2Int[] Neighbours =
    {
        new(1, 0), new(-1, 0),
        new(0, 1), new(0, -1),
        new(1, -1), new(-1, 1),
    };

    // ---- Per-frame GPU mesh redraw ----

    private void Draw(MeshGenerationContext ctx)
    {
        // Nothing is drawn without a map or while the rect is under one pixel in either direction.
        var map = _host.Map;
        var rect = contentRect;
        if (map == null || rect.width < 1f || rect.height < 1f) return;
        // Recomputes the fit every frame, so a resized rect or a changed extent draws correctly;
        // pointer handlers rely on the values it leaves.
        UpdateLayout();

        var s = ViewScale;
        // Culling bounds are the rect grown by half a cell, so a cell whose centre is just
        // off-screen but whose body overlaps the edge is still drawn.
        var cull = HexHalfW * s;
        var cullY = HexHalfH * s;
        var minX = rect.xMin - cull;
        var maxX = rect.xMax + cull;
        var minY = rect.yMin - cullY;
        var maxY = rect.yMax + cullY;

        _hexes.Clear();

        // Scans the axial square from −extent to extent and skips corners outside the hex radius;
        // every in-range, on-screen cell gets a fill in either its layer colour or the empty
        // colour.
        for (var r = -_extent; r <= _extent; r++)
        {
            for (var q = -_extent; q <= _extent; q++)
            {
                if (HexLayout.Distance(0, 0, q, r) > _extent) continue;
                var c = AxialToLocal(q, r);
                if (c.x < minX || c.x > maxX || c.y < minY || c.y > maxY) continue;

                if (map.cells.TryGetValue(new Vector2Int(q, r), out var cell))
                {
                    _hexes.Add(new Hex
                    {
                        Centre = c,
                        Shrink = CellShrink,
                        Colour = StructureSilhouette.LayerColour(cell.layer),
                    });
                    // A missing tile counts as substrate, which draws no marker; any other tile
                    // adds a half-size marker hex after the fill, so the marker draws on top.
                    var tile = cell.tile ?? "substrate";
                    if (tile != "substrate")
                    {
                        _hexes.Add(new Hex
                        {
                            Centre = c,
                            Shrink = MarkerShrink,
                            Colour = _host.MarkerColour(tile),
                        });
                    }
                }
                else
                {
                    _hexes.Add(new Hex { Centre = c, Shrink = CellShrink, Colour = EmptyColour });
                }
            }
        }

        // Selection rings first so brush overlays + ghost overdraw them.
        _selectionRings.Clear();
        // Selected cells outside the extent or the culled area get no ring.
        var selected = _host.SelectedCells;
        if (selected != null)
        {
            foreach (var sel in selected)
            {
                if (!InExtent(sel.x, sel.y)) continue;
                var c = AxialToLocal(sel.x, sel.y);
                if (c.x < minX || c.x > maxX || c.y < minY || c.y > maxY) continue;
                _selectionRings.Add(new Ring
                {
                    Centre = c,
                    Outer = SelectionRingOuter,
                    Inner = SelectionRingInner,
                    Colour = SelectionRingColour,
                });
            }
        }

        // Live paste preview: each clipboard cell at its would-be position.
        _ghostHexes.Clear();
        _ghostRings.Clear();
        var clip = _host.Clipboard;
        // The ghost needs a hover cell, and each clipboard entry's offset is added to it. Entries
        // with no cell draw as a dark translucent hex, and each entry drawn also gets an outline.
        if (_host.PasteActive && _hasHover && clip != null)
        {
            foreach (var cl in clip)
            {
                var tq = _hoverCell.x + cl.Offset.x;
                var tr = _hoverCell.y + cl.Offset.y;
                if (!InExtent(tq, tr)) continue;
                var c = AxialToLocal(tq, tr);
                if (c.x < minX || c.x > maxX || c.y < minY || c.y > maxY) continue;
                if (cl.Cell is { } cell)
                {
                    _ghostHexes.Add(new Hex
                    {
                        Centre = c,
                        Shrink = CellShrink,
                        Colour = Translucent(StructureSilhouette.LayerColour(cell.layer)),
                    });
                    var tile = cell.tile ?? "substrate";
                    if (tile != "substrate")
                    {
                        _ghostHexes.Add(new Hex
                        {
                            Centre = c,
                            Shrink = MarkerShrink,
                            Colour = Translucent(_host.MarkerColour(tile)),
                        });
                    }
                }
                else
                {
                    _ghostHexes.Add(new Hex { Centre = c, Shrink = CellShrink, Colour = GhostEmptyColour });
                }
                _ghostRings.Add(new Ring
                {
                    Centre = c,
                    Outer = GhostRingOuter,
                    Inner = GhostRingInner,
                    Colour = GhostRingColour,
                });
            }
        }

        // Shape preview wash + brush-footprint wash (one list, two sources — mutually exclusive).
        _brushHexes.Clear();
        _brushRings.Clear();
        // The host fills _brushCells from the start and end cells. A null paint colour gives the
        // erase look, with a dark wash and the erase ring colour.
        if (_shaping)
        {
            _brushCells.Clear();
            _host.ShapeFootprint(_shapeKind, _shapeStart, _shapeEnd, _brushCells);
            var paintColour = _host.ShapePaintColour(_shapeErase);
            FootprintOverlay(minX, maxX, minY, maxY,
                paintColour != null ? (Color32)Translucent(paintColour.Value) : (Color32)GhostEmptyColour,
                paintColour != null ? ShapeRingColour : ShapeEraseRingColour,
                ShapeRingOuter, ShapeRingInner);
        }
        else if (_hasHover && _host.BrushPreviewActive && InExtent(_hoverCell.x, _hoverCell.y))
        {
            // The brush footprint is drawn only when the hover cell lies inside the extent.
            _brushCells.Clear();
            _host.BrushFootprint(_hoverCell.x, _hoverCell.y, _brushCells);
            FootprintOverlay(minX, maxX, minY, maxY,
                BrushWashColour, BrushRingColour,
                BrushRingOuter, BrushRingInner);
        }

        // Allocate and write every layer, bottom to top.
        DrawHexes(ctx, _hexes, s);
        DrawRings(ctx, _selectionRings, s);
        DrawHexes(ctx, _brushHexes, s);
        DrawRings(ctx, _brushRings, s);
        DrawHexes(ctx, _ghostHexes, s);
        DrawRings(ctx, _ghostRings, s);
    }

    /// <summary>
    /// Keeps the colour's RGB and replaces its alpha with GhostAlpha, whatever the input alpha.
    /// </summary>
    private static Color Translucent(Color c) => new(c.r, c.g, c.b, GhostAlpha);

    /// <summary>
    /// Reads _brushCells, which the caller fills first, and appends one wash hex and one outline
    /// ring for each cell inside both the extent and the culled area.
    /// </summary>
    private void FootprintOverlay(float minX, float maxX, float minY, float maxY,
        Color32 fill, Color32 ring, float ringOuter, float ringInner)
    {
        foreach (var cell in _brushCells)
        {
            if (!InExtent(cell.x, cell.y)) continue;
            var c = AxialToLocal(cell.x, cell.y);
            if (c.x < minX || c.x > maxX || c.y < minY || c.y > maxY) continue;
            _brushHexes.Add(new Hex { Centre = c, Shrink = CellShrink, Colour = fill });
            _brushRings.Add(new Ring { Centre = c, Outer = ringOuter, Inner = ringInner, Colour = ring });
        }
    }

    /// <summary>
    /// Hexagonal fan mesh per cell: 7 vertices (centre + 6 corners), 36 indices (6 triangles,
    /// each written in both windings).
    /// Chunked at 8,000 hexes (56,000 verts) to stay under the 65,535 vertex limit.
    /// </summary>
    private void DrawHexes(MeshGenerationContext ctx, List<Hex> hexes, float s)
    {
        // Splits the list into Allocate calls of at most HexesPerChunk, and an empty list
        // allocates nothing. Example: 10,000 hexes become chunks of 8,000 and 2,000.
        for (var chunk = 0; chunk < hexes.Count; chunk += HexesPerChunk)
        {
            var count = Mathf.Min(HexesPerChunk, hexes.Count - chunk);
            var verts = count * 7;
            var indices = count * 36;
            var mwd = ctx.Allocate(verts, indices);
            for (var i = 0; i < count; i++)
            {
                var h = hexes[chunk + i];
                // Corner offsets are unit-hex directions, so multiplying by scale times Shrink
                // sizes the cell in pixels.
                var f = s * h.Shrink;
                mwd.SetNextVertex(new Vertex { position = new Vector3(h.Centre.x, h.Centre.y, Vertex.nearZ), tint = h.Colour });
                for (var c = 0; c < 6; c++)
                {
                    var off = h.Centre + _cornerOffsets[c] * f;
                    mwd.SetNextVertex(new Vertex { position = new Vector3(off.x, off.y, Vertex.nearZ), tint = h.Colour });
                }
                // Indices are local to the chunk's allocation: hex i has its centre at i·7 and its
                // corners at i·7+1 to i·7+6.
                var b = (ushort)(i * 7);
                for (var c = 0; c < 6; c++)
                {
                    var c0 = (ushort)(b + 1 + c);
                    // Wraps corner 5 back to corner 0 to close the fan.
                    var c1 = (ushort)(b + 1 + ((c + 1) % 6));
                    // Each triangle is written twice with opposite windings, so it covers the cell
                    // whichever winding counts as front-facing.
                    mwd.SetNextIndex(b);
                    mwd.SetNextIndex(c0);
                    mwd.SetNextIndex(c1);
                    mwd.SetNextIndex(b);
                    mwd.SetNextIndex(c1);
                    mwd.SetNextIndex(c0);
                }
            }
        }
    }

    /// <summary>
    /// Annulus mesh per cell: 12 vertices (6 outer + 6 inner), 72 indices (12 triangles, each
    /// written in both windings).
    /// </summary>
    private void DrawRings(MeshGenerationContext ctx, List<Ring> rings, float s)
    {
        // Uses the same chunking as DrawHexes, with RingsPerChunk.
        for (var chunk = 0; chunk < rings.Count; chunk += RingsPerChunk)
        {
            var count = Mathf.Min(RingsPerChunk, rings.Count - chunk);
            var verts = count * 12;
            var indices = count * 72;
            var mwd = ctx.Allocate(verts, indices);
            for (var i = 0; i < count; i++)
            {
                var r = rings[chunk + i];
                var o = s * r.Outer;
                var inn = s * r.Inner;
                for (var c = 0; c < 6; c++)
                {
                    var off = r.Centre + _cornerOffsets[c] * o;
                    mwd.SetNextVertex(new Vertex { position = new Vector3(off.x, off.y, Vertex.nearZ), tint = r.Colour });
                }
                for (var c = 0; c < 6; c++)
                {
                    var off = r.Centre + _cornerOffsets[c] * inn;
                    mwd.SetNextVertex(new Vertex { position = new Vector3(off.x, off.y, Vertex.nearZ), tint = r.Colour });
                }
                // For each ring, vertices 0 to 5 are outer corners and 6 to 11 are inner corners.
                // Each side is the quad o0, o1, i1, i0, split into two triangles that are again
                // written in both windings.
                var b = (ushort)(i * 12);
                for (var c = 0; c < 6; c++)
                {
                    var n = (c + 1) % 6;
                    var o0 = (ushort)(b + c);
                    var o1 = (ushort)(b + n);
                    var i0 = (ushort)(b + 6 + c);
                    var i1 = (ushort)(b + 6 + n);
                    mwd.SetNextIndex(o0);
                    mwd.SetNextIndex(o1);
                    mwd.SetNextIndex(i1);
                    mwd.SetNextIndex(o0);
                    mwd.SetNextIndex(i1);
                    mwd.SetNextIndex(o1);

                    mwd.SetNextIndex(o0);
                    mwd.SetNextIndex(i1);
                    mwd.SetNextIndex(i0);
                    mwd.SetNextIndex(o0);
                    mwd.SetNextIndex(i0);
                    mwd.SetNextIndex(i1);
                }
            }
        }
    }

    // ---- Pointer input ----

    private void OnPointerDown(PointerDownEvent e)
    {
        // A further press while a stroke, shape or pan is in progress is swallowed.
        if (_stroking || _shaping || _panning) { e.StopPropagation(); return; }
        // _scale and _origin are otherwise refreshed only in Draw, so they are recomputed here
        // before any position is converted to a cell.
        UpdateLayout();
        var local = (Vector2)e.localPosition;

        // Checked first, so the middle button pans in every tool.
        if (e.button == 2)      // middle-button drag = pan
        {
            _panning = true;
            _panPointerId = e.pointerId;
            _panLast = local;
            this.CapturePointer(e.pointerId);
            e.StopPropagation();
            return;
        }
        // Any button other than left, right or middle is ignored and left to propagate.
        if (e.button != 0 && e.button != 1) return;
        var erase = e.button == 1;   // RMB inverts LMB in every tool (paint/stamp erase, shape erase)

        // After pan, the priority is paste, then the shape tool, then fill, then a paint or select
        // stroke; each branch returns.
        if (_host.PasteActive)
        {
            // The press cell becomes the hover cell, so the ghost redraws at the click position.
            var cell = LocalToAxial(local);
            _hoverCell = cell;
            _hasHover = true;
            if (erase) _host.CancelPaste();        // RMB cancels the paste (no editing semantics)
            else { _host.Hover(cell.x, cell.y); _host.PasteAt(cell.x, cell.y); }
            Repaint();
            e.StopPropagation();
            return;
        }

        var shape = _host.ShapeTool;
        if (shape != HexShape.None)
        {
            var effCell = LocalToAxial(local);
            _hoverCell = effCell;
            _hasHover = true;
            // A shape starts only inside the extent, but the press is swallowed either way.
            if (InExtent(effCell.x, effCell.y))
            {
                _shaping = true;
                _shapeKind = shape;
                _shapeStart = effCell;
                _shapeEnd = effCell;
                _shapeErase = erase;
                _shapePointerId = e.pointerId;
                this.CapturePointer(e.pointerId);
                _host.Hover(effCell.x, effCell.y);
                Repaint();
            }
            e.StopPropagation();
            return;
        }

        // Fill is a single click: select mode flood-selects, otherwise the host fills, and a
        // redraw follows only when the host reports a change.
        if (_host.FillMode && _host.SelectMode)
        {
            var cell = LocalToAxial(local);
            if (InExtent(cell.x, cell.y))
            {
                _host.Hover(cell.x, cell.y);
                if (_host.FloodSelect(cell.x, cell.y, erase)) Repaint();
            }
            e.StopPropagation();
            return;
        }
        if (_host.FillMode && !_host.SelectMode)
        {
            var cell = LocalToAxial(local);
            if (InExtent(cell.x, cell.y))
            {
                _host.Hover(cell.x, cell.y);
                if (_host.Fill(cell.x, cell.y, erase)) Repaint();
            }
            e.StopPropagation();
            return;
        }

        // StrokeBegin is sent only for paint strokes; select strokes end through SelectEnd
        // instead.
        _stroking = true;
        _strokeErase = erase;
        _strokeSelect = _host.SelectMode;
        _strokePointerId = e.pointerId;
        // Clearing _hasLastCell lets the first PaintAt act even on the cell where the previous
        // stroke ended.
        _hasLastCell = false;
        this.CapturePointer(e.pointerId);
        if (!_strokeSelect) _host.StrokeBegin();

        _lastPos = local;
        _hoverCell = LocalToAxial(local);
        _hasHover = true;
        if (PaintAt(local)) Repaint();
        e.StopPropagation();
    }

    private void OnPointerMove(PointerMoveEvent e)
    {
        var local = (Vector2)e.localPosition;

        if (_panning)
        {
            // Bit 2 of pressedButtons is the middle button; once it is no longer held, the pan
            // ends here.
            if ((e.pressedButtons & (1 << 2)) == 0) { EndPan(); return; }
            // Pan is in local pixels, so the view moves exactly with the pointer. The hover cell
            // is recomputed because the map moved under the pointer.
            _pan += local - _panLast;
            _panLast = local;
            UpdateLayout();
            _hoverCell = LocalToAxial(local);
            _hasHover = true;
            Repaint();
            e.StopPropagation();
            return;
        }

        if (_shaping)
        {
            // The held bit matches the button that started the shape: bit 0 for left, bit 1 for
            // right.
            if ((e.pressedButtons & (1 << (_shapeErase ? 1 : 0))) == 0) { EndShape(); return; }
            UpdateLayout();
            var effCell = LocalToAxial(local);
            _hoverCell = effCell;
            _hasHover = true;
            // The host is told and a redraw is requested only when the end cell changes.
            if (effCell != _shapeEnd)
            {
                _shapeEnd = effCell;
                _host.Hover(effCell.x, effCell.y);
                Repaint();
            }
            e.StopPropagation();
            return;
        }

        if (!_stroking)
        {
            // The host hears every hover move, but a redraw happens only when the cell changes and
            // a preview depends on it.
            if (contentRect.width >= 1f)
            {
                UpdateLayout();
                var cell = LocalToAxial(local);
                _host.Hover(cell.x, cell.y);
                var cellChanged = !_hasHover || cell != _hoverCell;
                _hoverCell = cell;
                _hasHover = true;
                if (cellChanged && (_host.PasteActive || _host.BrushPreviewActive)) Repaint();
            }
            return;
        }

        var heldBit = 1 << (_strokeErase ? 1 : 0);
        if ((e.pressedButtons & heldBit) == 0) { EndStroke(); return; }

        var changed = false;
        // Samples the segment from the last position in steps of half a world unit in pixels (at
        // least 1 pixel), so fast drags do not skip cells. Example: at 40 pixels per unit the step
        // is 20, and a 90-pixel move gives ceil(4.5) = 5 samples.
        var step = Mathf.Max(1f, ViewScale * 0.5f);
        var distance = Vector2.Distance(_lastPos, local);
        var steps = Mathf.Max(1, Mathf.CeilToInt(distance / step));
        for (var i = 1; i <= steps; i++)
            changed |= PaintAt(Vector2.Lerp(_lastPos, local, i / (float)steps));
        _lastPos = local;

        // A brush preview follows the hover cell, so a cell change forces a redraw even when
        // nothing was painted.
        var cell2 = LocalToAxial(local);
        if (cell2 != _hoverCell || !_hasHover)
        {
            _hoverCell = cell2;
            _hasHover = true;
            changed |= _host.BrushPreviewActive;
        }
        if (changed) Repaint();
        e.StopPropagation();
    }

    private void OnPointerUp(PointerUpEvent e)
    {
        // Each mode ends only on the up event from its own pointer, and a pan also needs the
        // middle button.
        if (_stroking && e.pointerId == _strokePointerId) { EndStroke(); e.StopPropagation(); }
        else if (_shaping && e.pointerId == _shapePointerId) { EndShape(); e.StopPropagation(); }
        else if (_panning && e.pointerId == _panPointerId && e.button == 2) { EndPan(); e.StopPropagation(); }
    }

    private void OnWheel(WheelEvent e)
    {
        // Exponential, clamped, and focal: the world point under the cursor stays fixed, so
        // zooming in on a cell zooms ON that cell.
        var delta = Mathf.Clamp(e.delta.y, -WheelClamp, WheelClamp);
        // Tiny deltas are ignored, and a zoom already at a bound changes nothing.
        if (Mathf.Abs(delta) < 0.001f) return;
        UpdateLayout();
        var z = Mathf.Clamp(_zoom * Mathf.Pow(WheelBase, -delta), MinZoom, MaxZoom);
        if (!Mathf.Approximately(z, _zoom))
        {
            var local = this.WorldToLocal(e.mousePosition);
            var ratio = z / _zoom;
            // Keeps the world point under the cursor fixed. With p the cursor, solving origin +
            // pan' + w·scale·z' = p for the new pan gives (p − origin)(1 − ratio) + pan·ratio.
            // Example: zooming from 1 to 2 with the cursor 100 pixels right of origin and no pan
            // moves the pan 100 pixels left.
            _pan = (local - _origin) * (1f - ratio) + _pan * ratio;
            _zoom = z;
            // Hover and a live shape end are derived again, since different cells now lie under
            // the cursor.
            if (_hasHover) _hoverCell = LocalToAxial(local);
            if (_shaping) _shapeEnd = LocalToAxial(local);
            Repaint();
        }
        e.StopPropagation();
    }

    private void EndStroke()
    {
        // Flags and pointer id are cleared before capture is released, so a capture-out callback
        // raised by the release finds no stroke and returns.
        if (!_stroking) return;
        _stroking = false;
        var sel = _strokeSelect;
        _strokeSelect = false;
        var pid = _strokePointerId;
        _strokePointerId = -1;
        _hasLastCell = false;
        if (pid >= 0 && this.HasPointerCapture(pid)) this.ReleasePointer(pid);
        // _strokeErase stays set and is read here. Select strokes end with SelectEnd and paint
        // strokes with StrokeEnd, matching the StrokeBegin sent at the press.
        if (sel) _host.SelectEnd(_strokeErase);
        else _host.StrokeEnd();
    }

    private void EndShape()
    {
        if (!_shaping) return;
        _shaping = false;
        var pid = _shapePointerId;
        _shapePointerId = -1;
        if (pid >= 0 && this.HasPointerCapture(pid)) this.ReleasePointer(pid);
        // Commits on every end, including lost capture, with the last start and end cells.
        _host.ShapeCommit(_shapeKind, _shapeStart, _shapeEnd, _shapeErase);
        Repaint();
    }

    private void EndPan()
    {
        if (!_panning) return;
        _panning = false;
        var pid = _panPointerId;
        _panPointerId = -1;
        if (pid >= 0 && this.HasPointerCapture(pid)) this.ReleasePointer(pid);
    }

    private bool PaintAt(Vector2 local)
    {
        // Returns true only when the host reports a change. A repeat of the last visited cell, or
        // a cell outside the extent, returns false without a paint call. An out-of-extent cell is
        // still recorded, so moving back inside counts as a new cell.
        var cell = LocalToAxial(local);
        if (_hasLastCell && cell == _lastCell) return false;
        _lastCell = cell;
        _hasLastCell = true;
        if (!InExtent(cell.x, cell.y)) return false;
        _host.Hover(cell.x, cell.y);
        return _strokeSelect
            ? _host.SelectPaint(cell.x, cell.y, _strokeErase)
            : _host.StrokePaint(cell.x, cell.y, _strokeErase);
    }
}
