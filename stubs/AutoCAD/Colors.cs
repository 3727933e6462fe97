// Stand-in for AutoCAD Map 3D (the host program): colours. Not Autodesk's code.
namespace Autodesk.AutoCAD.Colors
{
    /// <summary>
    /// Only three methods are kept here. AutoCAD's ColorMethod also has ByBlock, ByPen, None and
    /// others, and gives these three the same numbers.
    /// </summary>
    public enum ColorMethod { ByLayer = 192, ByColor = 194, ByAci = 195 }

    public class Color
    {
        private Color(ColorMethod method, short index, byte red, byte green, byte blue)
        {
            ColorMethod = method; ColorIndex = index; Red = red; Green = green; Blue = blue;
        }

        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }

        public static Color FromRgb(byte red, byte green, byte blue) => new Color(ColorMethod.ByColor, 0, red, green, blue);

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex) =>
            colorMethod == ColorMethod.ByLayer ? new Color(ColorMethod.ByLayer, 256, 0, 0, 0) : new Color(colorMethod, colorIndex, 0, 0, 0);

        /// <summary>As the printed drawing writes it: BYLAYER, an ACI number, or r,g,b.</summary>
        public override string ToString()
        {
            switch (ColorMethod)
            {
                case ColorMethod.ByLayer: return "BYLAYER";
                case ColorMethod.ByColor: return Red + "," + Green + "," + Blue;
                default: return ColorIndex.ToString();
            }
        }

        internal static Color Parse(string text)
        {
            if (text.ToUpperInvariant() == "BYLAYER") return FromColorIndex(ColorMethod.ByLayer, 256);
            var parts = text.Split(',');
            if (parts.Length == 3) return FromRgb(byte.Parse(parts[0]), byte.Parse(parts[1]), byte.Parse(parts[2]));
            return FromColorIndex(ColorMethod.ByAci, short.Parse(text));
        }
    }
}
