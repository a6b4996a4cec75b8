using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RevitLandscapePlugin.Core.Animation;

namespace RevitLandscapePlugin.Services;

/// <summary>
/// Supplies smoothed 3D text while keeping outline fonts out of the WebView2 process.
///
/// WebView2 hosts a Chromium browser process inside the Revit process. If it loads an
/// outline @font-face, GDI activates that font inside Revit too — and, on this machine,
/// does so through a path that hangs and brings down the session. The atlas is therefore
/// rasterised natively once, and only the glyph masks are handed over as plain pixels.
/// </summary>
public static class SmoothFontService
{
    /// <summary>Render size of the atlas; the rig scales it down, never up.</summary>
    private const double EmSize = 64;
    private const int Pad = 6;

    public static void Install()
    {
        try
        {
            var typeface = new Typeface(new FontFamily("Consolas"), FontStyles.Normal,
                FontWeights.Normal, FontStretches.Normal);
            // If Consolas has no glyph typeface, this returns without calling SetAtlas at all.
            if (!typeface.TryGetGlyphTypeface(out var glyph)) return;

            // Every cell is sized from the advance of "M", so all masks share one width and
            // height. For example, an advance of 35.2 gives 36 + 2·6 = 48 px.
            var probe = Text("M", typeface);
            double advance = probe.WidthIncludingTrailingWhitespace;
            int width = (int)Math.Ceiling(advance) + Pad * 2;
            int height = (int)Math.Ceiling(probe.Height) + Pad * 2;

            var atlas = new Dictionary<char, byte[]>();
            var characters = new List<char>();
            // Printable ASCII without the space, which would be an empty mask, plus the degree
            // sign.
            for (int code = 0x21; code <= 0x7E; code++) characters.Add((char)code);
            characters.Add('°');

            foreach (var c in characters)
                atlas[c] = Mask(Text(c.ToString(), typeface), width, height);

            // The baseline is offset by Pad because glyphs are drawn at (Pad, Pad). Cap height is
            // converted from em units to pixels at EmSize.
            BitmapFont.SetAtlas(atlas, width, height, Pad, Pad + probe.Baseline,
                glyph.CapsHeight * EmSize, advance);
        }
        catch (Exception)
        {
            // The rig keeps drawing with its bitmap font; the scene is unchanged, just the
            // labels stay on the stroke-only outline glyphs.
            BitmapFont.SetAtlas(null, 0, 0, 0, 0, 0, 0);
        }
    }

    private static FormattedText Text(string s, Typeface typeface) => new(s,
        CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface,
        EmSize, Brushes.Black, 1.0);

    /// <summary>
    /// Rasterises one glyph and keeps its coverage as a single byte per pixel — the
    /// smallest form that still carries the sub-pixel edges. Four bytes per pixel would
    /// make the atlas four times larger for nothing, since the colour is always the rig's own.
    /// </summary>
    private static byte[] Mask(FormattedText text, int width, int height)
    {
        var visual = new DrawingVisual();
        using (var ctx = visual.RenderOpen()) ctx.DrawText(text, new Point(Pad, Pad));

        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);

        // Pbgra32 uses four bytes per pixel in B, G, R, A order, hence the width * 4 stride and
        // the alpha at offset 3.
        var pixels = new byte[width * height * 4];
        bitmap.CopyPixels(pixels, width * 4, 0);

        // Glyphs are drawn black, so each pixel's alpha *is* its coverage.
        var mask = new byte[width * height];
        for (int i = 0; i < mask.Length; i++) mask[i] = pixels[i * 4 + 3];
        return mask;
    }
}
