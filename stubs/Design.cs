// Stand-in for the charting platform (its NinjaTrader.Gui.Design layer): property-grid
// attributes, the pen converter and editor, and the colour, font and pen forms properties are
// saved in. Not the platform itself; only the members the project's code calls.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace NinjaTrader.Gui.Design
{
    /// <summary>The name a property shows in the property grid.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Class)]
    public class DisplayNameAttribute : System.ComponentModel.DisplayNameAttribute
    {
        public DisplayNameAttribute(string displayName) : base(displayName) { }
    }

    /// <summary>Marks a property that changes only how the script is drawn.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class VisualizationOnlyAttribute : Attribute { }

    /// <summary>Shows a pen as its colour, width and dash style.</summary>
    public class PenConverter : ExpandableObjectConverter
    {
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            Pen pen = value as Pen;
            if (pen != null && destinationType == typeof(string))
                return string.Format(CultureInfo.InvariantCulture, "{0}; {1}; {2}", pen.Color.Name, pen.Width, pen.DashStyle);
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }

    /// <summary>Edits a pen in the property grid (through its expanded colour, width and dash style).</summary>
    public class PenEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context) { return UITypeEditorEditStyle.None; }
    }

    /// <summary>Colours as text: a known colour's name, else A,R,G,B.</summary>
    public static class SerializableColor
    {
        public static string ToString(Color color)
        {
            if (color.IsNamedColor) return color.Name;
            return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", color.A, color.R, color.G, color.B);
        }

        public static Color FromString(string text)
        {
            string[] p = text.Split(',');
            if (p.Length == 4)
                return Color.FromArgb(int.Parse(p[0], CultureInfo.InvariantCulture), int.Parse(p[1], CultureInfo.InvariantCulture),
                    int.Parse(p[2], CultureInfo.InvariantCulture), int.Parse(p[3], CultureInfo.InvariantCulture));
            return Color.FromName(text.Trim());
        }
    }

    /// <summary>A font as family, size and style, for saving.</summary>
    public class SerializableFont
    {
        public string FontFamily;
        public float Size;
        public FontStyle Style;

        public static SerializableFont FromFont(Font font)
        {
            return font == null ? null : new SerializableFont { FontFamily = font.FontFamily.Name, Size = font.Size, Style = font.Style };
        }

        public static Font ToFont(SerializableFont font)
        {
            return font == null ? null : new Font(font.FontFamily, font.Size, font.Style);
        }
    }

    /// <summary>A pen as colour, width and dash style, for saving.</summary>
    public class SerializablePen
    {
        public string Color;
        public float Width;
        public DashStyle DashStyle;

        public static SerializablePen FromPen(Pen pen)
        {
            return pen == null ? null : new SerializablePen { Color = SerializableColor.ToString(pen.Color), Width = pen.Width, DashStyle = pen.DashStyle };
        }

        public static Pen ToPen(SerializablePen pen)
        {
            return pen == null ? null : new Pen(SerializableColor.FromString(pen.Color), pen.Width) { DashStyle = pen.DashStyle };
        }
    }
}
