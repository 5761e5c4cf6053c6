// Stand-in for Unity (headless .NET build): not the engine. Inline style values of UI Toolkit, held as set.
namespace UnityEngine.UIElements
{
    /// <summary>
    /// Holds inline style values as plain structs, each with a set flag that stays false until a
    /// value is assigned, and resolves lengths to pixels, a percent of a given basis, or NaN.
    /// Colour, opacity, background image, text shadow and margins are only stored.
    /// </summary>
    public enum Position
    {
        Relative,
        Absolute,
    }

    public enum DisplayStyle
    {
        Flex,
        None,
    }

    /// <summary>Sens d'empilement des enfants ; seule la feuille de style le donne ici.</summary>
    internal enum FlexDirection
    {
        Column,
        Row,
    }

    /// <summary>Auto ne vient que de la feuille de style (`width: auto`).</summary>
    internal enum LengthUnit
    {
        Pixel,
        Percent,
        Auto,
    }

    public struct Length
    {
        internal float value;
        internal LengthUnit unit;

        internal Length(float value, LengthUnit unit)
        {
            this.value = value;
            this.unit = unit;
        }

        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);

        public static implicit operator Length(float value) => new Length(value, LengthUnit.Pixel);

        /// Pixels as they are, percent of `basis`; NaN for auto or a percent of an unknown basis.
        internal float Resolve(float basis)
        {
            if (unit == LengthUnit.Pixel) return value;
            if (unit == LengthUnit.Percent) return basis * value / 100f;
            return float.NaN;
        }
    }

    /// <summary>Every Style* value below is unset (`set` false) until a value is given.</summary>
    public struct StyleLength
    {
        internal bool set;
        internal Length value;

        public StyleLength(Length v)
        {
            set = true;
            value = v;
        }

        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(float v) => new StyleLength(v);

        /// NaN when unset or auto.
        internal float Resolve(float basis) => set ? value.Resolve(basis) : float.NaN;
    }

    public struct StyleFloat
    {
        internal bool set;
        internal float value;

        public static implicit operator StyleFloat(float v) => new StyleFloat { set = true, value = v };
    }

    public struct StyleColor
    {
        internal bool set;
        internal Color value;

        public static implicit operator StyleColor(Color v) => new StyleColor { set = true, value = v };
    }

    public struct StyleEnum<T> where T : struct
    {
        internal bool set;
        internal T value;

        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T> { set = true, value = v };
    }

    public struct Scale
    {
        internal Vector3 value;

        public Scale(Vector2 s)
        {
            value = new Vector3(s.x, s.y, 1f);
        }

        public Scale(Vector3 s)
        {
            value = s;
        }
    }

    public struct StyleScale
    {
        internal bool set;
        internal Scale value;

        public StyleScale(Scale v)
        {
            set = true;
            value = v;
        }

        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
    }

    public struct Translate
    {
        internal Length x;
        internal Length y;

        public Translate(Length x, Length y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct StyleTranslate
    {
        internal bool set;
        internal Translate value;

        public StyleTranslate(Translate v)
        {
            set = true;
            value = v;
        }

        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
    }

    public struct TransformOrigin
    {
        internal Length x;
        internal Length y;
        internal float z;

        public TransformOrigin(Length x, Length y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct StyleTransformOrigin
    {
        internal bool set;
        internal TransformOrigin value;

        public StyleTransformOrigin(TransformOrigin v)
        {
            set = true;
            value = v;
        }
    }

    public struct TextShadow
    {
        public Vector2 offset;
        public float blurRadius;
        public Color color;
    }

    public struct StyleTextShadow
    {
        internal bool set;
        internal TextShadow value;

        public static implicit operator StyleTextShadow(TextShadow v) => new StyleTextShadow { set = true, value = v };
    }

    public struct StyleBackground
    {
        internal bool set;
        internal Texture2D texture;

        public StyleBackground(Texture2D v)
        {
            set = true;
            texture = v;
        }
    }

    /// <summary>Les valeurs posées en ligne sur un élément ; elles l'emportent sur la feuille de style.</summary>
    public interface IStyle
    {
        StyleBackground backgroundImage { get; set; }
        StyleColor color { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleFloat opacity { get; set; }
        StyleLength bottom { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength height { get; set; }
        StyleLength left { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength right { get; set; }
        StyleLength top { get; set; }
        StyleLength width { get; set; }
        StyleScale scale { get; set; }
        StyleTextShadow textShadow { get; set; }
        StyleTransformOrigin transformOrigin { get; set; }
        StyleTranslate translate { get; set; }
    }

    public interface IResolvedStyle
    {
        float marginBottom { get; }
        float marginTop { get; }
    }

    internal sealed class InlineStyle : IStyle
    {
        public StyleBackground backgroundImage { get; set; }
        public StyleColor color { get; set; }
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleEnum<Position> position { get; set; }
        public StyleFloat opacity { get; set; }
        public StyleLength bottom { get; set; }
        public StyleLength fontSize { get; set; }
        public StyleLength height { get; set; }
        public StyleLength left { get; set; }
        public StyleLength marginLeft { get; set; }
        public StyleLength marginRight { get; set; }
        public StyleLength right { get; set; }
        public StyleLength top { get; set; }
        public StyleLength width { get; set; }
        public StyleScale scale { get; set; }
        public StyleTextShadow textShadow { get; set; }
        public StyleTransformOrigin transformOrigin { get; set; }
        public StyleTranslate translate { get; set; }
    }

    /// <summary>Margins are not read from the stylesheet here: they resolve to 0.</summary>
    internal sealed class ResolvedStyle : IResolvedStyle
    {
        internal static readonly ResolvedStyle Instance = new ResolvedStyle();

        /// <summary>
        /// Both margins always read 0 in this stub, even after marginLeft or marginRight is set
        /// inline, unlike Unity, whose resolvedStyle reports the margins the layout actually used.
        /// </summary>
        public float marginBottom => 0f;
        public float marginTop => 0f;
    }
}
