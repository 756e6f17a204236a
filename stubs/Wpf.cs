// Stand-in for WPF's colours (System.Windows.Media), which are Windows-only:
// solid colour brushes and the named colours that the indicator uses, with their real values.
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
    }

    public abstract class Brush
    {
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        /// <summary>
        /// Color is read-only in this stub; in WPF a SolidColorBrush's Color can be set unless the
        /// brush is frozen.
        /// </summary>
        public Color Color { get; }
    }

    public static class Brushes
    {
        public static SolidColorBrush DodgerBlue { get; } = Solid(0x1E, 0x90, 0xFF);
        public static SolidColorBrush Red { get; } = Solid(0xFF, 0x00, 0x00);
        public static SolidColorBrush Goldenrod { get; } = Solid(0xDA, 0xA5, 0x20);
        public static SolidColorBrush Cyan { get; } = Solid(0x00, 0xFF, 0xFF);

        private static SolidColorBrush Solid(byte r, byte g, byte b)
        {
            return new SolidColorBrush(Color.FromArgb(0xFF, r, g, b));
        }
    }
}
