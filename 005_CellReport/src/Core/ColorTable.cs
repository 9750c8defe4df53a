/*
 * Maps a fixed set of colour names to RGB values for lookup by name, ignoring case. The static
 * constructor fills one dictionary keyed by the upper-cased name, and TryGetColor upper-cases its
 * input the same way before looking it up. A match always yields full opacity, and a miss leaves
 * every channel at zero. The table is built once per application domain and never changes
 * afterwards.
 */
using System.Collections.Generic;

namespace CellReport.Core
{
    /// <summary>
    /// Internal and static only, so this is reached through TryGetColor alone.
    /// </summary>
    internal class ColorTable
    {
        /// <summary>
        /// Holds the three channels only; alpha is not stored because every entry is opaque.
        /// </summary>
        class Color
        {
            public byte R { get; set; }
            public byte G { get; set; }
            public byte B { get; set; }
        }
        /// <summary>
        /// Keys are always upper case, and nothing writes to this dictionary after the static
        /// constructor.
        /// </summary>
        private static Dictionary<string, Color> _colors;
        /// <summary>
        /// Dictionary.Add throws on a repeated key, so a duplicate name here makes the type's
        /// initialization fail and every later use of ColorTable throw. Each name must therefore
        /// appear once after upper-casing.
        /// </summary>
        static ColorTable()
        {
            _colors = new Dictionary<string, Color>();
            // Every key goes through ToUpper so that lookups, which upper-case their input, match
            // regardless of how the caller spells the case.
            _colors.Add("Black".ToUpper(), new Color() { R = 0, G = 0, B = 0 });
            _colors.Add("Navy".ToUpper(), new Color() { R = 0, G = 0, B = 128 });
            _colors.Add("DarkBlue".ToUpper(), new Color() { R = 0, G = 0, B = 139 });
            _colors.Add("MediumBlue".ToUpper(), new Color() { R = 0, G = 0, B = 205 });
            _colors.Add("Blue".ToUpper(), new Color() { R = 0, G = 0, B = 255 });
            _colors.Add("DarkGreen".ToUpper(), new Color() { R = 0, G = 100, B = 0 });
            _colors.Add("Green".ToUpper(), new Color() { R = 0, G = 128, B = 0 });
            _colors.Add("Teal".ToUpper(), new Color() { R = 0, G = 128, B = 128 });
            _colors.Add("DarkCyan".ToUpper(), new Color() { R = 0, G = 139, B = 139 });
            _colors.Add("DeepSkyBlue".ToUpper(), new Color() { R = 0, G = 191, B = 255 });
            _colors.Add("DarkTurquoise".ToUpper(), new Color() { R = 0, G = 206, B = 209 });
            _colors.Add("MediumSpringGreen".ToUpper(), new Color() { R = 0, G = 250, B = 154 });
            _colors.Add("Lime".ToUpper(), new Color() { R = 0, G = 255, B = 0 });
            // The key is stored as spelled here.
            _colors.Add("SpringGreen".ToUpper(), new Color() { R = 0, G = 255, B = 127 });
            // Aqua and Cyan are separate keys with the same channel values, so either name
            // resolves to the same colour.
            _colors.Add("Aqua".ToUpper(), new Color() { R = 0, G = 255, B = 255 });
            _colors.Add("Cyan".ToUpper(), new Color() { R = 0, G = 255, B = 255 });
            _colors.Add("MidnightBlue".ToUpper(), new Color() { R = 25, G = 25, B = 112 });
            _colors.Add("DodgerBlue".ToUpper(), new Color() { R = 30, G = 144, B = 255 });
            _colors.Add("LightSeaGreen".ToUpper(), new Color() { R = 32, G = 178, B = 170 });
            _colors.Add("ForestGreen".ToUpper(), new Color() { R = 34, G = 139, B = 34 });
            _colors.Add("SeaGreen".ToUpper(), new Color() { R = 46, G = 139, B = 87 });
            _colors.Add("DarkSlateGray".ToUpper(), new Color() { R = 47, G = 79, B = 79 });
            _colors.Add("LimeGreen".ToUpper(), new Color() { R = 50, G = 205, B = 50 });
            _colors.Add("MediumSeaGreen".ToUpper(), new Color() { R = 60, G = 179, B = 113 });
            _colors.Add("Turquoise".ToUpper(), new Color() { R = 64, G = 224, B = 208 });
            _colors.Add("RoyalBlue".ToUpper(), new Color() { R = 65, G = 105, B = 225 });
            _colors.Add("SteelBlue".ToUpper(), new Color() { R = 70, G = 130, B = 180 });
            _colors.Add("DarkSlateBlue".ToUpper(), new Color() { R = 72, G = 61, B = 139 });
            _colors.Add("MediumTurquoise".ToUpper(), new Color() { R = 72, G = 209, B = 204 });
            _colors.Add("Indigo".ToUpper(), new Color() { R = 75, G = 0, B = 130 });
            _colors.Add("DarkOliveGreen".ToUpper(), new Color() { R = 85, G = 107, B = 47 });
            _colors.Add("CadetBlue".ToUpper(), new Color() { R = 95, G = 158, B = 160 });
            _colors.Add("CornflowerBlue".ToUpper(), new Color() { R = 100, G = 149, B = 237 });
            _colors.Add("MediumAquaMarine".ToUpper(), new Color() { R = 102, G = 205, B = 170 });
            _colors.Add("DimGray".ToUpper(), new Color() { R = 105, G = 105, B = 105 });
            _colors.Add("SlateBlue".ToUpper(), new Color() { R = 106, G = 90, B = 205 });
            _colors.Add("LightSlateGray".ToUpper(), new Color() { R = 119, G = 136, B = 153 });
            _colors.Add("MediumSlateBlue".ToUpper(), new Color() { R = 123, G = 104, B = 238 });
            _colors.Add("LawnGreen".ToUpper(), new Color() { R = 124, G = 252, B = 0 });
            _colors.Add("Chartreuse".ToUpper(), new Color() { R = 127, G = 255, B = 0 });
            _colors.Add("Aquamarine".ToUpper(), new Color() { R = 127, G = 255, B = 212 });
            _colors.Add("Maroon".ToUpper(), new Color() { R = 128, G = 0, B = 0 });
            _colors.Add("Purple".ToUpper(), new Color() { R = 128, G = 0, B = 128 });
            _colors.Add("Olive".ToUpper(), new Color() { R = 128, G = 128, B = 0 });
            _colors.Add("Gray".ToUpper(), new Color() { R = 128, G = 128, B = 128 });
            _colors.Add("SkyBlue".ToUpper(), new Color() { R = 135, G = 206, B = 235 });
            _colors.Add("LightSkyBlue".ToUpper(), new Color() { R = 135, G = 206, B = 250 });
            _colors.Add("BlueViolet".ToUpper(), new Color() { R = 138, G = 43, B = 226 });
            _colors.Add("DarkRed".ToUpper(), new Color() { R = 139, G = 0, B = 0 });
            _colors.Add("DarkMagenta".ToUpper(), new Color() { R = 139, G = 0, B = 139 });
            _colors.Add("SaddleBrown".ToUpper(), new Color() { R = 139, G = 69, B = 19 });
            _colors.Add("DarkSeaGreen".ToUpper(), new Color() { R = 143, G = 188, B = 143 });
            _colors.Add("LightGreen".ToUpper(), new Color() { R = 144, G = 238, B = 144 });
            _colors.Add("MediumPurple".ToUpper(), new Color() { R = 147, G = 112, B = 216 });
            _colors.Add("DarkViolet".ToUpper(), new Color() { R = 148, G = 0, B = 211 });
            _colors.Add("PaleGreen".ToUpper(), new Color() { R = 152, G = 251, B = 152 });
            _colors.Add("DarkOrchid".ToUpper(), new Color() { R = 153, G = 50, B = 204 });
            _colors.Add("YellowGreen".ToUpper(), new Color() { R = 154, G = 205, B = 50 });
            _colors.Add("Sienna".ToUpper(), new Color() { R = 160, G = 82, B = 45 });
            _colors.Add("Brown".ToUpper(), new Color() { R = 165, G = 42, B = 42 });
            _colors.Add("DarkGray".ToUpper(), new Color() { R = 169, G = 169, B = 169 });
            _colors.Add("LightBlue".ToUpper(), new Color() { R = 173, G = 216, B = 230 });
            _colors.Add("Silver".ToUpper(), new Color() { R = 192, G = 192, B = 192 });
            _colors.Add("Chocolate".ToUpper(), new Color() { R = 210, G = 105, B = 30 });
            _colors.Add("Tan".ToUpper(), new Color() { R = 210, G = 180, B = 140 });
            _colors.Add("LightGrey".ToUpper(), new Color() { R = 211, G = 211, B = 211 });
            _colors.Add("Plum".ToUpper(), new Color() { R = 221, G = 160, B = 221 });
            _colors.Add("Violet".ToUpper(), new Color() { R = 238, G = 130, B = 238 });
            _colors.Add("Azure".ToUpper(), new Color() { R = 240, G = 255, B = 255 });
            _colors.Add("Red".ToUpper(), new Color() { R = 255, G = 0, B = 0 });
            _colors.Add("Magenta".ToUpper(), new Color() { R = 255, G = 0, B = 255 });
            _colors.Add("Orange".ToUpper(), new Color() { R = 255, G = 165, B = 0 });
            _colors.Add("LightPink".ToUpper(), new Color() { R = 255, G = 182, B = 193 });
            _colors.Add("Pink".ToUpper(), new Color() { R = 255, G = 192, B = 203 });
            _colors.Add("Gold".ToUpper(), new Color() { R = 255, G = 215, B = 0 });
            _colors.Add("Snow".ToUpper(), new Color() { R = 255, G = 250, B = 250 });
            _colors.Add("Yellow".ToUpper(), new Color() { R = 255, G = 255, B = 0 });
            _colors.Add("LightYellow".ToUpper(), new Color() { R = 255, G = 255, B = 224 });
            _colors.Add("Ivory".ToUpper(), new Color() { R = 255, G = 255, B = 240 });
            _colors.Add("White".ToUpper(), new Color() { R = 255, G = 255, B = 255 });
        }
        /// <summary>
        /// strColor must not be null, because ToUpper is called on it before the lookup. The alpha
        /// output is not stored in the table; it is set here.
        /// </summary>
        public static bool TryGetColor(string strColor, out byte a, out byte r, out byte g, out byte b)
        {
            // All four outputs are zeroed first, so a caller gets 0,0,0,0 on a miss.
            a = r = g = b = 0;
            Color color = null;
            // Case is ignored because both sides are upper-cased: "navy", "Navy" and "NAVY" all
            // find the NAVY entry and give 0, 0, 128.
            if (_colors.TryGetValue(strColor.ToUpper(), out color))
            {
                r = color.R;
                g = color.G;
                b = color.B;
                // Alpha 255 means fully opaque, which every table entry is.
                a = 255;
                return true;
            }
            // An unknown name returns false with all outputs zero.
            return false;
        }
    }
}
