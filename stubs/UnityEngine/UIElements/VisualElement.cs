// Stand-in for Unity's UIElements element tree, panels, scheduler and mesh generation. There is
// no layout engine: every element's layout, contentRect and worldBound are the whole screen, and
// coordinate changes are the identity.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Builds the element tree the host walks. Inserting a child under an attached parent attaches
    /// its whole subtree, queues each element for one GeometryChangedEvent and marks it for
    /// repaint. Removal detaches children first, drops focus and pointer captures, then clears the
    /// panel. Panel.RunFrame advances the shared scheduler clock, runs due items of attached
    /// elements, flushes the queued geometry events, and calls generateVisualContent for dirty
    /// elements, recording how much mesh Allocate asked for. UIDocument creates its panel the first
    /// time a non-null PanelSettings is assigned, and destroying it closes that panel.
    /// </summary>
    public class VisualElement : Focusable
    {
        public static readonly Rect Screen = new Rect(0, 0, 1920, 1080);

        private readonly List<VisualElement> _children = new List<VisualElement>();
        private readonly List<string> _classes = new List<string>();
        internal VisualElement hierarchyParent;
        internal Panel attachedPanel;
        internal bool dirtyRepaint;
        /// Vertex and index counts of the last mesh generateVisualContent wrote (host's listing).
        public int lastVertexCount { get; internal set; }
        public int lastIndexCount { get; internal set; }

        public string name { get; set; }
        public IStyle style { get; } = new IStyle();
        public PickingMode pickingMode { get; set; }
        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (hierarchyParent == null || hierarchyParent.enabledInHierarchy);
        public void SetEnabled(bool value) { enabledSelf = value; }

        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        public void MarkDirtyRepaint() { dirtyRepaint = true; }

        public virtual VisualElement contentContainer => this;
        public VisualElement parent => hierarchyParent;
        public IPanel panel => attachedPanel;
        public IVisualElementScheduler schedule => new Scheduler(this);

        public Rect layout => Screen;
        public Rect contentRect => new Rect(0, 0, Screen.width, Screen.height);
        public Rect worldBound => Screen;

        // Hierarchy: Add and friends go to the content container, as Unity does for ScrollView.
        public void Add(VisualElement child) => contentContainer.HierarchyInsert(contentContainer._children.Count, child);
        public void Insert(int index, VisualElement child) => contentContainer.HierarchyInsert(index, child);
        public void Clear() { foreach (var c in contentContainer._children.ToArray()) c.RemoveFromHierarchy(); }
        public int IndexOf(VisualElement child) => contentContainer._children.IndexOf(child);
        public int childCount => contentContainer._children.Count;
        public VisualElement this[int index] => contentContainer._children[index];
        public IEnumerable<VisualElement> Children() => contentContainer._children.ToArray();
        /// Every child in the hierarchy, a ScrollView's inner parts included (the host's listing).
        public IEnumerable<VisualElement> HierarchyChildrenForHost() => _children.ToArray();

        /// True for the element itself or any of its descendants.
        public bool Contains(VisualElement child)
        {
            for (var ve = child; ve != null; ve = ve.hierarchyParent) if (ve == this) return true;
            return false;
        }

        protected void HierarchyAdd(VisualElement child) => HierarchyInsert(_children.Count, child);

        private void HierarchyInsert(int index, VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            if (child.hierarchyParent == this) { int at = _children.IndexOf(child); _children.RemoveAt(at); if (at < index) index--; _children.Insert(Math.Min(index, _children.Count), child); return; }
            child.RemoveFromHierarchy();
            _children.Insert(index, child);
            child.hierarchyParent = this;
            if (attachedPanel != null) child.Attach(attachedPanel);
        }

        public void RemoveFromHierarchy()
        {
            if (hierarchyParent == null) return;
            hierarchyParent._children.Remove(this);
            hierarchyParent = null;
            if (attachedPanel != null) Detach();
        }

        public void BringToFront()
        {
            if (hierarchyParent == null) return;
            hierarchyParent._children.Remove(this);
            hierarchyParent._children.Add(this);
        }

        internal void Attach(Panel p)
        {
            attachedPanel = p;
            p.pendingGeometry.Add(this);
            dirtyRepaint = true;
            SendEvent(new AttachToPanelEvent());
            foreach (var c in _children.ToArray()) c.Attach(p);
        }

        internal void Detach()
        {
            var p = attachedPanel;
            foreach (var c in _children.ToArray()) c.Detach();
            if (p.focusController.focusedElement is VisualElement f && f == this) p.focusController.SetFocus(null);
            PointerCaptureHelper.ReleaseDetached(this);
            SendEvent(new DetachFromPanelEvent());
            attachedPanel = null;
        }

        // Classes
        public void AddToClassList(string c) { if (!_classes.Contains(c)) _classes.Add(c); }
        public void RemoveFromClassList(string c) => _classes.Remove(c);
        public void EnableInClassList(string c, bool enable) { if (enable) AddToClassList(c); else RemoveFromClassList(c); }
        public IEnumerable<string> GetClasses() => _classes.ToArray();

        // Coordinates: no layout, so every change of space is the identity.
        public Vector2 WorldToLocal(Vector2 p) => p;
        public Rect ChangeCoordinatesTo(VisualElement dest, Rect r) => r;

        // Queries
        internal IEnumerable<VisualElement> SelfAndDescendants()
        {
            yield return this;
            foreach (var c in _children.ToArray())
                foreach (var d in c.SelfAndDescendants()) yield return d;
        }

        internal bool Matches(string n, string c) => (n == null || name == n) && (c == null || _classes.Contains(c));
    }

    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            e.SelfAndDescendants().OfType<T>().FirstOrDefault(v => v.Matches(name, className));
        public static VisualElement Q(this VisualElement e, string name, string className = null) => e.Q<VisualElement>(name, className);
        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null) where T : VisualElement =>
            new UQueryBuilder<T>(e.SelfAndDescendants().OfType<T>().Where(v => v.Matches(name, null)).ToList());
    }

    public struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly List<T> _found;
        internal UQueryBuilder(List<T> found) { _found = found; }
        public List<T> ToList() => new List<T>(_found);
    }

    // ---- Panels and documents -------------------------------------------------------------

    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
    }

    /// One screen layer: a UIDocument's root sits in its visual tree. The host lists, draws and
    /// sends input to the open panels, topmost (highest sortingOrder, then newest) first.
    public sealed class Panel : IPanel
    {
        private static readonly List<Panel> Open = new List<Panel>();
        private static int _serial;
        internal readonly List<VisualElement> pendingGeometry = new List<VisualElement>();
        private readonly int _order = ++_serial;

        public VisualElement visualTree { get; } = new VisualElement { name = "root-visual-container" };
        public FocusController focusController { get; } = new FocusController();
        public float sortingOrder { get; internal set; }
        public UIDocument document { get; internal set; }

        internal Panel() { visualTree.Attach(this); Open.Add(this); }

        public static IReadOnlyList<Panel> Topmost() =>
            Open.OrderByDescending(p => p.sortingOrder).ThenByDescending(p => p._order).ToList();

        internal void Close()
        {
            Open.Remove(this);
            foreach (var c in visualTree.Children().ToArray()) c.RemoveFromHierarchy();
        }

        /// The UI part of a host frame that lasted dt seconds: due scheduled items, geometry of
        /// newly attached elements, then generateVisualContent of every element marked dirty.
        public static void RunFrame(float dt)
        {
            Scheduler.RunDue(dt);
            foreach (var p in Open.ToArray())
            {
                var pending = p.pendingGeometry.ToArray();
                p.pendingGeometry.Clear();
                foreach (var ve in pending)
                    if (ve.attachedPanel == p) ve.SendEvent(new GeometryChangedEvent());
            }
            foreach (var p in Open.ToArray())
                foreach (var ve in p.visualTree.SelfAndDescendants().ToArray())
                    if (ve.dirtyRepaint && ve.attachedPanel == p)
                    {
                        ve.dirtyRepaint = false;
                        if (ve.generateVisualContent == null) continue;
                        var ctx = new MeshGenerationContext();
                        try { ve.generateVisualContent(ctx); }
                        catch (Exception e) { Debug.LogException(e); }
                        ve.lastVertexCount = ctx.vertexCount;
                        ve.lastIndexCount = ctx.indexCount;
                    }
        }
    }

    public class PanelSettings : ScriptableObject
    {
        public float sortingOrder { get; set; }
    }

    public class UIDocument : MonoBehaviour
    {
        private PanelSettings _settings;
        private Panel _panel;
        public VisualElement rootVisualElement { get; private set; }

        public PanelSettings panelSettings
        {
            get => _settings;
            set
            {
                _settings = value;
                if (_panel == null && value != null)
                {
                    // Each document gets its own panel, and sortingOrder is copied once, so later
                    // changes to PanelSettings.sortingOrder never reach it. In Unity, documents
                    // sharing a PanelSettings share one panel, and changing sortingOrder reorders
                    // it.
                    _panel = new Panel { sortingOrder = value.sortingOrder, document = this };
                    rootVisualElement = new VisualElement { name = gameObject?.name + "-container" };
                    _panel.visualTree.Add(rootVisualElement);
                }
            }
        }

        private void OnDestroy() { _panel?.Close(); _panel = null; }
    }

    // ---- Scheduler ----------------------------------------------------------------------------

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        IVisualElementScheduledItem Every(long intervalMs);
    }

    internal sealed class Scheduler : IVisualElementScheduler
    {
        private static readonly List<Item> Items = new List<Item>();
        /// The UI clock in seconds: advanced by the frames the host runs.
        private static float _now;
        private readonly VisualElement _owner;
        public Scheduler(VisualElement owner) { _owner = owner; }

        public IVisualElementScheduledItem Execute(Action updateEvent)
        {
            var item = new Item { element = _owner, Action = updateEvent, Due = _now, isActive = true };
            Items.Add(item);
            return item;
        }

        /// Runs every item that is due and whose element is on a panel; one-shot items then end.
        public static void RunDue(float dt)
        {
            float now = _now += dt;
            foreach (var it in Items.ToArray())
            {
                if (!it.isActive || it.element.panel == null || now < it.Due) continue;
                if (it.Interval < 0) { it.isActive = false; Items.Remove(it); }
                else it.Due = now + it.Interval / 1000f;
                try { it.Action(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        private sealed class Item : IVisualElementScheduledItem
        {
            public Action Action;
            public float Due;
            public long Interval = -1;
            public VisualElement element { get; set; }
            public bool isActive { get; set; }
            public IVisualElementScheduledItem Every(long intervalMs) { Interval = intervalMs; return this; }
        }
    }

    // ---- Mesh generation ------------------------------------------------------------------

    public struct Vertex
    {
        public const float nearZ = -1f;
        public Vector3 position;
        public Color32 tint;
        public Vector2 uv;
    }

    public sealed class MeshWriteData
    {
        private readonly Vertex[] _vertices;
        private readonly ushort[] _indices;
        private int _v, _i;
        internal MeshWriteData(int v, int i) { _vertices = new Vertex[v]; _indices = new ushort[i]; }
        /// <summary>
        /// Always the full unit rectangle here, whereas Unity gives a sub-rectangle when the
        /// texture is placed in an atlas.
        /// </summary>
        public Rect uvRegion => new Rect(0, 0, 1, 1);

        public void SetNextVertex(Vertex vertex)
        {
            if (_v >= _vertices.Length) throw new ArgumentOutOfRangeException(nameof(vertex), "Writing more vertices than allocated");
            _vertices[_v++] = vertex;
        }

        public void SetNextIndex(ushort index)
        {
            if (_i >= _indices.Length) throw new ArgumentOutOfRangeException(nameof(index), "Writing more indices than allocated");
            _indices[_i++] = index;
        }
    }

    public enum ArcDirection { CounterClockwise }
    public enum FillRule { NonZero }

    public struct Angle
    {
        public float degrees;
        public Angle(float degrees) { this.degrees = degrees; }
        public static implicit operator Angle(float degrees) => new Angle(degrees);
    }

    /// Plain: takes the path and draws nothing (no tessellation).
    public sealed class Painter2D
    {
        public Color fillColor { get; set; } = Color.white;
        public void BeginPath() { }
        public void MoveTo(Vector2 p) { }
        public void LineTo(Vector2 p) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction) { }
        public void ClosePath() { }
        public void Fill(FillRule fillRule) { }
    }

    public sealed class MeshGenerationContext
    {
        internal int vertexCount, indexCount;
        private Painter2D _painter;
        internal MeshGenerationContext() { }
        public Painter2D painter2D => _painter ??= new Painter2D();

        public MeshWriteData Allocate(int vertexCount, int indexCount, Texture texture = null)
        {
            this.vertexCount += vertexCount;
            this.indexCount += indexCount;
            return new MeshWriteData(vertexCount, indexCount);
        }
    }
}
