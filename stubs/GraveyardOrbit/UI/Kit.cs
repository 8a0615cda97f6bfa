// Stand-in for the game's UI kit (namespace GraveyardOrbit.UI): MetaUi, TerminalUi, SlabFrame,
// BindingGlyph, UiSfx, ColourTokens and StructureSilhouette. Plain: each builds real elements
// carrying the given text; buttons run their action when clicked and enabled.
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace GraveyardOrbit.UI
{
    public static class ColourTokens
    {
        public static readonly Color BlueColor = new Color32(64, 156, 255, 255);
        public static readonly Color PinkColor = new Color32(255, 92, 170, 255);
        public static readonly Color GoldColor = new Color32(255, 196, 48, 255);
        public static readonly Color PurpleColor = new Color32(160, 96, 255, 255);
    }

    public static class MetaUi
    {
        public enum Face { Body, Data, Display, Label, Mono, Number, Pixel, Rubik, Serif, Small, Ui, Value }
        public enum Tone { Info, Error }

        public static readonly Color Ink = new Color32(236, 238, 240, 255);
        public static readonly Color Dim = new Color32(140, 146, 156, 255);
        public static readonly Color Crimson = new Color32(230, 57, 70, 255);
        public static readonly Color Green = new Color32(80, 220, 120, 255);
        public static readonly Color TealLt = new Color32(110, 230, 220, 255);
        public static readonly Color Orange = new Color32(255, 157, 46, 255);
        public static readonly Color OrangeLt = new Color32(255, 196, 112, 255);

        public static Color Fade(Color c, float a) => new Color(c.r, c.g, c.b, c.a * a);
        public static Color TextTone(Color c) => Color.Lerp(c, Color.white, 0.35f);

        public static Label Text(string s, Face face, float px, Color c, float letterSpacing = 0f, bool wrap = false)
        {
            var l = new Label(s);
            l.style.fontSize = px;
            l.style.color = c;
            l.style.letterSpacing = letterSpacing;
            l.style.whiteSpace = wrap ? WhiteSpace.Normal : WhiteSpace.NoWrap;
            return l;
        }

        public static void Style(TextField tf, Face face, float px, Color c) { tf.style.fontSize = px; tf.style.color = c; }
        public static T Center<T>(T e) where T : VisualElement { e.style.alignSelf = Align.Center; e.style.unityTextAlign = TextAnchor.MiddleCenter; return e; }
        public static Label Eyebrow(string text) => Text(text, Face.Label, 14f, Dim, 2f);
        public static Label PanelHead(string text, Color c) => Text(text, Face.Display, 20f, c, 2f);

        public static VisualElement Panel(Color accent, float pad, bool filled, float gap)
        {
            var p = new VisualElement();
            p.style.paddingLeft = p.style.paddingRight = p.style.paddingTop = p.style.paddingBottom = pad;
            p.style.backgroundColor = filled ? Fade(accent, 0.08f) : Color.clear;
            return p;
        }

        public static VisualElement TableRow(VisualElement host, string label, string value, Color? tone = null)
        {
            var row = new VisualElement { style = { flexDirection = FlexDirection.Row } };
            row.Add(Text(label, Face.Label, 15f, Dim));
            row.Add(Text(value, Face.Number, 15f, tone ?? Ink));
            host.Add(row);
            return row;
        }

        public static void Bullet(VisualElement host, string text) => host.Add(Text("· " + text, Face.Body, 15f, Ink, 0f, true));

        public static void Callout(VisualElement host, string message, Tone tone) =>
            host.Add(Text(message, Face.Body, 16f, tone == Tone.Error ? Crimson : Ink, 0f, true));

        public static Button Primary(string text, Action onClick, bool enabled, float size, bool pulse, Color family, float padX)
        {
            var b = new Button(onClick) { text = text };
            b.style.fontSize = size;
            b.style.paddingLeft = b.style.paddingRight = padX;
            b.style.color = TextTone(family);
            if (pulse) b.AddToClassList("pulse");
            b.SetEnabled(enabled);
            return b;
        }

        public static Button Key(string text, Action onClick, float width, Color color)
        {
            var b = new Button(onClick) { text = text };
            b.style.width = width;
            b.style.borderBottomColor = color;
            return b;
        }

        public static void AccentScroll(ScrollView sv, Color track, Color thumb, Color thumbHot, Color? edge = null, float width = 4f)
        {
            sv.verticalScroller.style.width = width;
            sv.verticalScroller.style.backgroundColor = track;
        }

        public static SlabFrame Slab(this VisualElement host, Color c, bool notchRight = false, float notch = 12f, float stroke = 2f)
        {
            var f = new SlabFrame { Notch = notch, Stroke = stroke }.Behind(host);
            f.PaintSlab(c, notchRight);
            return f;
        }

        public static void PaintSlab(this SlabFrame f, Color c, bool notchRight = false, float alpha = 1f)
        {
            f.StrokeColor = Fade(c, alpha);
            f.FillColor = Fade(c, 0.1f * alpha);
        }

        public static void Lift(this VisualElement ve, bool on = true) => ve.EnableInClassList("lift", on);
    }

    /// A notched frame drawn behind its host's content.
    public class SlabFrame : VisualElement
    {
        public float Notch { get; set; }
        public float Stroke { get; set; }
        public Color StrokeColor { get; set; }
        public Color FillColor { get; set; }
        public Color TintColor { get; set; }
        public Color backgroundColor { get => style.backgroundColor.value; set => style.backgroundColor = value; }

        public SlabFrame() { pickingMode = PickingMode.Ignore; style.position = Position.Absolute; }

        public SlabFrame Behind(VisualElement host)
        {
            host.Insert(0, this);
            return this;
        }
    }

    public static class TerminalUi
    {
        public static readonly Color Red = new Color32(255, 80, 80, 255);

        public static void Border(VisualElement ve, float width, Color c)
        {
            ve.style.borderTopWidth = ve.style.borderBottomWidth = ve.style.borderLeftWidth = ve.style.borderRightWidth = width;
            ve.style.borderTopColor = ve.style.borderBottomColor = ve.style.borderLeftColor = ve.style.borderRightColor = c;
        }

        /// The terminal frame: a title, a body host and a foot host, added to parent.
        public static VisualElement Frame(VisualElement parent, Color accent, string title, out VisualElement body, out VisualElement foot, string name)
        {
            var frame = new VisualElement { name = name };
            frame.Add(MetaUi.Text(title, MetaUi.Face.Display, 22f, accent, 2f));
            body = new VisualElement { name = name + "-body" };
            foot = new VisualElement { name = name + "-foot", style = { flexDirection = FlexDirection.Row } };
            frame.Add(body);
            frame.Add(foot);
            parent.Add(frame);
            return frame;
        }

        public static VisualElement FootKeys(VisualElement foot, float gap)
        {
            var keys = new VisualElement { style = { flexDirection = FlexDirection.Row } };
            foot.Add(keys);
            return keys;
        }

        public static Button FootKey(string name, string text, Color accent, Action onClick, bool right, float width, bool on)
        {
            var b = new Button(onClick) { name = name, text = text };
            b.style.width = width;
            return b;
        }

        public static VisualElement SpectrumBar(float height, int segments)
        {
            var bar = new VisualElement { pickingMode = PickingMode.Ignore, style = { flexDirection = FlexDirection.Row } };
            bar.style.height = height;
            for (int i = 0; i < segments; i++) bar.Add(new VisualElement { pickingMode = PickingMode.Ignore });
            return bar;
        }

        /// A modal over surface: title, body, the confirm button (runs onConfirm) and CANCEL;
        /// either closes it.
        public static VisualElement Confirm(VisualElement surface, string name, Color accent, string title, string body, string confirmLabel, Action onConfirm)
        {
            surface.Q(name)?.RemoveFromHierarchy();
            var modal = new VisualElement { name = name };
            modal.style.position = Position.Absolute;
            modal.Add(MetaUi.Text(title, MetaUi.Face.Display, 22f, accent, 2f));
            modal.Add(MetaUi.Text(body, MetaUi.Face.Body, 16f, MetaUi.Ink, 0f, true));
            var buttons = new VisualElement { style = { flexDirection = FlexDirection.Row } };
            buttons.Add(new Button(() => { modal.RemoveFromHierarchy(); onConfirm?.Invoke(); }) { text = confirmLabel, name = name + "-ok" });
            buttons.Add(new Button(() => modal.RemoveFromHierarchy()) { text = "CANCEL", name = name + "-cancel" });
            modal.Add(buttons);
            surface.Add(modal);
            return modal;
        }
    }

    public static class BindingGlyph
    {
        /// Shows a key-cap glyph with the given text in host, replacing what it showed.
        public static void Apply(VisualElement host, Texture2D icon, string text, float size, float stroke, float alpha)
        {
            host.Clear();
            host.Add(MetaUi.Text(text, MetaUi.Face.Rubik, size * 0.5f, MetaUi.Fade(Color.white, alpha)));
        }
    }

    public static class UiSfx
    {
        /// Hooks the click/hover sounds onto a tree (no sound here).
        public static void Wire(VisualElement root) { }
    }

    public static class StructureSilhouette
    {
        /// Layers 1-5: grey, blue, pink, gold, purple; another colour for any other layer.
        public static Color LayerColour(int layer)
        {
            switch (layer)
            {
                case 1: return new Color32(150, 156, 166, 255);
                case 2: return ColourTokens.BlueColor;
                case 3: return ColourTokens.PinkColor;
                case 4: return ColourTokens.GoldColor;
                case 5: return ColourTokens.PurpleColor;
                default: return new Color32(90, 200, 110, 255);
            }
        }

        public static VisualElement ThumbLazy(StructureDef def, float size)
        {
            var thumb = new VisualElement { pickingMode = PickingMode.Ignore };
            thumb.style.width = size;
            thumb.style.height = size;
            return thumb;
        }
    }
}
