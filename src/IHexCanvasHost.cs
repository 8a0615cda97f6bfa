using System.Collections.Generic;
using GraveyardOrbit;
using UnityEngine;

namespace GraveBuilder;

/// <summary>
/// HexCanvas's view of the screen that owns it: the map to draw, the tool state that shapes the
/// previews, and the edits a pointer gesture turns into.
/// </summary>
internal interface IHexCanvasHost
{
    SandboxMap Map { get; }
    IEnumerable<Vector2Int> SelectedCells { get; }
    IReadOnlyList<ClipCell> Clipboard { get; }
    bool PasteActive { get; }
    bool BrushPreviewActive { get; }
    HexShape ShapeTool { get; }
    bool FillMode { get; }
    bool SelectMode { get; }
    Color MarkerColour(string tile);
    void BrushFootprint(int q, int r, HashSet<Vector2Int> into);
    void ShapeFootprint(HexShape shape, Vector2Int start, Vector2Int end, HashSet<Vector2Int> into);
    Color? ShapePaintColour(bool erase);
    void Hover(int q, int r);
    bool PasteAt(int q, int r);
    void CancelPaste();
    bool Fill(int q, int r, bool erase);
    bool FloodSelect(int q, int r, bool remove);
    void StrokeBegin();
    bool StrokePaint(int q, int r, bool erase);
    void StrokeEnd();
    bool SelectPaint(int q, int r, bool remove);
    void SelectEnd(bool removed);
    bool ShapeCommit(HexShape shape, Vector2Int start, Vector2Int end, bool erase);
}

/// <summary>The drag-to-size shape tools; None when neither LINE nor CIRCLE is on.</summary>
internal enum HexShape { None, Line, Circle }

/// <summary>
/// One clipboard cell: its offset from the copy origin and what it holds. A null Cell is an empty
/// cell, which erases where it is pasted.
/// </summary>
internal struct ClipCell
{
    public Vector2Int Offset;
    public SandboxMap.Cell? Cell;
}
