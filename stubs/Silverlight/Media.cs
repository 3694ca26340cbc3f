// Stand-in for the Silverlight plug-in runtime (not Silverlight itself): colours, brushes and images; no drawing.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Markup;

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }

        /// <summary>Parses "#AARRGGBB", "#RRGGBB" or a name of Colors.</summary>
        internal static Color Parse(string text)
        {
            text = text.Trim();
            if (!text.StartsWith("#"))
            {
                var named = typeof(Colors).GetProperty(text);
                if (named == null) throw new FormatException("Unknown color: " + text);
                return (Color)named.GetValue(null, null);
            }
            uint v = uint.Parse(text.Substring(1), NumberStyles.HexNumber);
            if (text.Length == 7) v |= 0xFF000000;
            return FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        }

        public override string ToString()
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B);
        }
    }

    public static class Colors
    {
        public static Color Black { get { return Color.FromArgb(255, 0, 0, 0); } }
        public static Color Blue { get { return Color.FromArgb(255, 0, 0, 255); } }
        public static Color Brown { get { return Color.FromArgb(255, 165, 42, 42); } }
        public static Color Gray { get { return Color.FromArgb(255, 128, 128, 128); } }
        public static Color Green { get { return Color.FromArgb(255, 0, 128, 0); } }
        public static Color Transparent { get { return Color.FromArgb(0, 255, 255, 255); } }
        public static Color White { get { return Color.FromArgb(255, 255, 255, 255); } }
    }

    public abstract class Brush : DependencyObject { }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush() { }
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get; set; }
    }

    public sealed class GradientStop : DependencyObject
    {
        public Color Color { get; set; }
        public double Offset { get; set; }
    }

    public sealed class GradientStopCollection : List<GradientStop> { }

    [ContentProperty("GradientStops")]
    public sealed class RadialGradientBrush : Brush
    {
        public RadialGradientBrush() { GradientStops = new GradientStopCollection(); }
        public GradientStopCollection GradientStops { get; set; }
    }

    public abstract class ImageSource : DependencyObject { }
}

namespace System.Windows.Media.Imaging
{
    public sealed class BitmapImage : ImageSource
    {
        /// <summary>The image's bytes; nothing is decoded.</summary>
        internal byte[] Data { get; private set; }

        /// <summary>
        /// The stream is read from its current position to the end and its bytes are kept as they
        /// are. Nothing is decoded, and this class raises neither ImageOpened nor ImageFailed,
        /// unlike Silverlight's BitmapImage, which decodes the picture and reports failure.
        /// </summary>
        public void SetSource(Stream streamSource)
        {
            var copy = new MemoryStream();
            streamSource.CopyTo(copy);
            Data = copy.ToArray();
        }
    }
}
