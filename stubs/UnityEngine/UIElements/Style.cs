// Stand-in for Unity's UIElements style values: an element's inline style stores what it is
// given (no layout engine runs; display None hides an element from the host's listing).
using UnityEngine.TextCore.Text;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Imitates UIElements inline style values. Each wrapper keeps exactly the value it is given,
    /// and IStyle is a bag of such fields that no layout reads back.
    /// </summary>
    public enum StyleKeyword { Undefined, Null, None }
    public enum LengthUnit { Pixel, Percent }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    /// <summary>
    /// Unity's Position also has Relative. Here Absolute is the only member, so it is also the
    /// default value of an unset position.
    /// </summary>
    public enum Position { Absolute }
    public enum FlexDirection { Column, Row }
    public enum Wrap { Wrap }
    public enum Align { FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { Center, FlexEnd, SpaceBetween }
    public enum Overflow { Hidden }
    public enum WhiteSpace { Normal, NoWrap }
    public enum TextOverflow { Ellipsis }
    public enum PickingMode { Position, Ignore }
    public enum BackgroundSizeType { Contain }
    public enum BackgroundPositionKeyword { Center }
    public enum Repeat { NoRepeat }

    public struct Length
    {
        public float value;
        public LengthUnit unit;
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
    }

    public struct StyleLength
    {
        public Length value; public StyleKeyword keyword;
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleLength(float v) => new StyleLength(new Length(v));
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
    }

    /// <summary>
    /// Unlike Unity's StyleFloat, this one has no keyword, so an unset value cannot be told apart
    /// from a value of 0.
    /// </summary>
    public struct StyleFloat
    {
        public float value;
        public StyleFloat(float v) { value = v; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
    }

    public struct StyleColor
    {
        public Color value;
        public StyleColor(Color v) { value = v; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
    }

    public struct StyleEnum<T> where T : struct
    {
        public T value;
        public StyleEnum(T v) { value = v; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
    }

    public struct Background
    {
        public Texture2D texture;
        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
    }

    public struct StyleBackground
    {
        public Background value;
        public StyleBackground(Texture2D t) { value = Background.FromTexture2D(t); }
    }

    public struct BackgroundSize { public BackgroundSizeType sizeType; public BackgroundSize(BackgroundSizeType t) { sizeType = t; } }
    public struct StyleBackgroundSize { public BackgroundSize value; public StyleBackgroundSize(BackgroundSize v) { value = v; } }
    public struct BackgroundRepeat { public Repeat x, y; public BackgroundRepeat(Repeat x, Repeat y) { this.x = x; this.y = y; } }
    public struct StyleBackgroundRepeat { public BackgroundRepeat value; public StyleBackgroundRepeat(BackgroundRepeat v) { value = v; } }
    public struct BackgroundPosition { public BackgroundPositionKeyword keyword; public BackgroundPosition(BackgroundPositionKeyword k) { keyword = k; } }
    public struct StyleBackgroundPosition { public BackgroundPosition value; public StyleBackgroundPosition(BackgroundPosition v) { value = v; } }

    public struct FontDefinition { public FontAsset fontAsset; public static FontDefinition FromSDFFont(FontAsset f) => new FontDefinition { fontAsset = f }; }
    public struct StyleFontDefinition
    {
        public FontDefinition value;
        public StyleFontDefinition(FontAsset f) { value = FontDefinition.FromSDFFont(f); }
    }

    /// An element's inline style: every value is stored as given.
    public sealed class IStyle
    {
        public StyleLength width, height, minWidth, minHeight, maxWidth, maxHeight, flexBasis;
        public StyleLength left, top, right, bottom;
        public StyleLength marginLeft, marginTop, marginRight, marginBottom;
        public StyleLength paddingLeft, paddingTop, paddingRight, paddingBottom;
        public StyleLength borderTopLeftRadius, borderTopRightRadius, borderBottomLeftRadius, borderBottomRightRadius;
        public StyleLength fontSize, letterSpacing;
        public StyleFloat flexGrow, flexShrink, opacity;
        public StyleFloat borderTopWidth, borderBottomWidth, borderLeftWidth, borderRightWidth;
        public StyleColor color, backgroundColor;
        public StyleColor borderTopColor, borderBottomColor, borderLeftColor, borderRightColor;
        public StyleEnum<DisplayStyle> display;
        public StyleEnum<Visibility> visibility;
        public StyleEnum<Position> position;
        public StyleEnum<FlexDirection> flexDirection;
        public StyleEnum<Wrap> flexWrap;
        public StyleEnum<Align> alignItems, alignSelf;
        public StyleEnum<Justify> justifyContent;
        public StyleEnum<Overflow> overflow;
        public StyleEnum<WhiteSpace> whiteSpace;
        public StyleEnum<TextOverflow> textOverflow;
        public StyleEnum<TextAnchor> unityTextAlign;
        public StyleBackground backgroundImage;
        public StyleBackgroundSize backgroundSize;
        public StyleBackgroundRepeat backgroundRepeat;
        public StyleBackgroundPosition backgroundPositionX, backgroundPositionY;
        public StyleFontDefinition unityFontDefinition;
    }
}

namespace UnityEngine
{
    public enum TextAnchor { MiddleLeft, MiddleCenter }
}
