using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RevitLandscapePlugin.Core.Animation
{
    /// <summary>
    /// The text of the plan images: a 5 x 7 pixel font for printable ASCII and the degree sign,
    /// drawn at whole-pixel scales. A glyph takes 5 x scale px and a gap of scale px follows it, so
    /// a line of n characters is n x 6 x scale - scale px wide. When a smoothed glyph atlas has been
    /// handed over (<see cref="SetAtlas"/>) the same boxes are filled from its coverage masks
    /// instead, so layouts do not move.
    /// </summary>
    public static class BitmapFont
    {
        public const int GlyphWidth = 5;
        public const int GlyphHeight = 7;

        /// <summary>One row of hex pairs per glyph, top row first, bit 4 the left column; ASCII 32 to
        /// 126, then the degree sign.</summary>
        private static readonly string[] Rows =
        {
            "00000000000000", "04040404040004", "0A0A0A00000000", "0A0A1F0A1F0A0A", "040F140E051E04", "18190204081303", "0C12140815120D", "04040800000000",
            "02040808080402", "08040202020408", "0004150E150400", "0004041F040400", "000000000C0408", "0000001F000000", "00000000000C0C", "00010204081000",
            "0E11131519110E", "040C040404040E", "0E11010204081F", "1F02040201110E", "02060A121F0202", "1F101E0101110E", "0608101E11110E", "1F010204080808",
            "0E11110E11110E", "0E11110F01020C", "000C0C000C0C00", "000C0C000C0408", "02040810080402", "00001F001F0000", "08040201020408", "0E110102040004",
            "0E11010D15150E", "0E11111F111111", "1E11111E11111E", "0E11101010110E", "1C12111111121C", "1F10101E10101F", "1F10101E101010", "0E11101711110F",
            "1111111F111111", "0E04040404040E", "0702020202120C", "11121418141211", "1010101010101F", "111B1515111111", "11111915131111", "0E11111111110E",
            "1E11111E101010", "0E11111115120D", "1E11111E141211", "0F10100E01011E", "1F040404040404", "1111111111110E", "11111111110A04", "1111111515150A",
            "11110A040A1111", "11110A04040404", "1F01020408101F", "0E08080808080E", "00100804020100", "0E02020202020E", "040A1100000000", "0000000000001F",
            "08040200000000", "00000E010F110F", "1010161911111E", "00000E1010110E", "01010D1311110F", "00000E111F100E", "0609081C080808", "000F11110F010E",
            "10101619111111", "04000C0404040E", "0200060202120C", "10101214181412", "0C04040404040E", "00001A15151111", "00001619111111", "00000E1111110E",
            "001E11111E1010", "000D13110F0101", "00001619101010", "00000E100E011E", "08081C08080906", "0000111111130D", "00001111110A04", "0000111115150A",
            "0000110A040A11", "001111110F010E", "00001F0204081F", "02040408040402", "04040404040404", "08040402040408", "00000815020000", "0C12120C000000",
        };

        private static Dictionary<char, byte[]> _atlas;
        private static int _atlasWidth, _atlasHeight, _atlasPad;
        private static double _atlasBaseline, _atlasCapHeight, _atlasAdvance;
        private static readonly object AtlasLock = new object();

        /// <summary>
        /// Hands over smoothed glyph masks: one byte of coverage per pixel, width x height, each
        /// glyph drawn at (pad, pad) with its baseline at row baseline; capHeight and advance are
        /// in mask pixels. A null atlas goes back to the bitmap glyphs.
        /// </summary>
        public static void SetAtlas(Dictionary<char, byte[]> atlas, int width, int height, int pad,
            double baseline, double capHeight, double advance)
        {
            lock (AtlasLock)
            {
                bool usable = atlas != null && atlas.Count > 0 && width > 0 && height > 0 && capHeight > 0;
                _atlas = usable ? new Dictionary<char, byte[]>(atlas) : null;
                _atlasWidth = usable ? width : 0;
                _atlasHeight = usable ? height : 0;
                _atlasPad = usable ? pad : 0;
                _atlasBaseline = usable ? baseline : 0;
                _atlasCapHeight = usable ? capHeight : 0;
                _atlasAdvance = usable ? advance : 0;
            }
        }

        /// <summary>Width in layout pixels of the text at the scale, after <see cref="Clean"/>.</summary>
        public static int Measure(string text, int scale = 1)
        {
            int n = Clean(text).Length;
            return n == 0 ? 0 : n * (GlyphWidth + 1) * scale - scale;
        }

        /// <summary>Distance in layout pixels from one line of text to the next.</summary>
        public static int LineHeight(int scale) => (GlyphHeight + 3) * scale;

        /// <summary>
        /// The text with every character the font lacks replaced: accents are dropped, dashes and
        /// bullets become "-", the multiplication sign "x", superscript digits plain digits, and
        /// anything else "?". Null gives an empty string.
        /// </summary>
        public static string Clean(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var sb = new StringBuilder(text.Length);
            foreach (char raw in text.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(raw) == UnicodeCategory.NonSpacingMark) continue;
                char c = raw;
                switch (c)
                {
                    case '\u2013': case '\u2014': case '\u2212': case '\u00b7': case '\u2022': c = '-'; break;
                    case '\u00d7': c = 'x'; break;
                    case '\u00b2': c = '2'; break;
                    case '\u00b3': c = '3'; break;
                    case '\u00b5': c = 'u'; break;
                    case '\u2018': case '\u2019': c = '\''; break;
                    case '\u201c': case '\u201d': c = '"'; break;
                    case '\u00a0': case '\u202f': case '\t': case '\n': case '\r': c = ' '; break;
                }
                sb.Append(IndexOf(c) >= 0 ? c : '?');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Draws the text with its top-left corner at (x, y) in layout units; the image's Zoom
        /// scales it like every other drawing call. Returns the width drawn, as Measure gives it.
        /// </summary>
        public static int Draw(RgbImage img, string text, int x, int y, Rgb c, int scale)
        {
            string t = Clean(text);
            if (t.Length == 0) return 0;
            scale = Math.Max(1, scale);
            Dictionary<char, byte[]> atlas;
            lock (AtlasLock) atlas = _atlas;
            for (int i = 0; i < t.Length; i++)
            {
                int gx = x + i * (GlyphWidth + 1) * scale;
                if (t[i] == ' ') continue;
                if (atlas != null && atlas.TryGetValue(t[i], out var mask)) DrawMask(img, mask, gx, y, c, scale);
                else DrawBits(img, IndexOf(t[i]), gx, y, c, scale);
            }
            return Measure(t, scale);
        }

        private static int IndexOf(char c)
        {
            if (c >= ' ' && c <= '~') return c - ' ';
            return c == '\u00b0' ? Rows.Length - 1 : -1;
        }

        private static void DrawBits(RgbImage img, int index, int x, int y, Rgb c, int scale)
        {
            if (index < 0) return;
            string rows = Rows[index];
            for (int row = 0; row < GlyphHeight; row++)
            {
                int bits = Convert.ToInt32(rows.Substring(row * 2, 2), 16);
                for (int col = 0; col < GlyphWidth; col++)
                    if ((bits & (1 << (GlyphWidth - 1 - col))) != 0)
                        img.FillRect(x + col * scale, y + row * scale, x + (col + 1) * scale, y + (row + 1) * scale, c);
            }
        }

        /// <summary>
        /// Fills the glyph's box from the atlas mask: the cap height is fitted to the 7 rows of the
        /// bitmap glyph, the baseline sits on its bottom row, and each output pixel takes the mean
        /// coverage of the mask pixels under it as its opacity.
        /// </summary>
        private static void DrawMask(RgbImage img, byte[] mask, int x, int y, Rgb c, int scale)
        {
            int w, h, pad; double baseline, cap, advance;
            lock (AtlasLock) { w = _atlasWidth; h = _atlasHeight; pad = _atlasPad; baseline = _atlasBaseline; cap = _atlasCapHeight; advance = _atlasAdvance; }
            if (mask == null || mask.Length < w * h) return;
            // Output pixels per mask pixel.
            double f = GlyphHeight * scale * img.Zoom / cap;
            // The advance is centred in the glyph box, so a wider or narrower face stays in its cell.
            double left = x * img.Zoom + (GlyphWidth * scale * img.Zoom - advance * f) / 2 - pad * f;
            double top = (y + GlyphHeight * scale) * img.Zoom - baseline * f;
            int x0 = (int)Math.Floor(left), x1 = (int)Math.Ceiling(left + w * f);
            int y0 = (int)Math.Floor(top), y1 = (int)Math.Ceiling(top + h * f);
            for (int py = y0; py < y1; py++)
                for (int px = x0; px < x1; px++)
                {
                    // The mask pixels that fall under this output pixel.
                    int mx0 = Math.Max(0, (int)Math.Floor((px - left) / f)), mx1 = Math.Min(w, (int)Math.Ceiling((px + 1 - left) / f));
                    int my0 = Math.Max(0, (int)Math.Floor((py - top) / f)), my1 = Math.Min(h, (int)Math.Ceiling((py + 1 - top) / f));
                    if (mx1 <= mx0 || my1 <= my0) continue;
                    int sum = 0;
                    for (int my = my0; my < my1; my++)
                        for (int mx = mx0; mx < mx1; mx++) sum += mask[my * w + mx];
                    double alpha = sum / (255.0 * (mx1 - mx0) * (my1 - my0));
                    if (alpha > 0.02) img.Set(px, py, c, alpha);
                }
        }
    }
}
