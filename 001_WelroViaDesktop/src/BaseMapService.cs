using System.Globalization;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RevitLandscapePlugin.Core.Site;

namespace WelroVia.Desktop;

/// <summary>A downloaded base-map image on disk and the ground it covers.</summary>
public sealed class BaseMapImage
{
    public string Path { get; set; }
    public double WidthM { get; set; }
    public double HeightM { get; set; }
    public double MetersPerPixel { get; set; }
    public int WidthPx { get; set; }
    public int HeightPx { get; set; }
    /// <summary>What the user should know about the image (tiles that did not come), or null.</summary>
    public string? Note { get; set; }
}

/// <summary>
/// Fetches the XYZ tiles of a <see cref="TilePlan"/>, joins them into one image cropped to the
/// plan, and saves it in <see cref="OutputFolder"/>: the satellite ground of the map, the 3D view
/// and tree detection.
/// </summary>
public static class BaseMapService
{
    private static readonly HttpClient Http = NominatimGeocoder.CreateClient();

    /// <summary>Where downloaded base maps are kept; a ground outside it was chosen by the user.</summary>
    public static string OutputFolder()
    {
        var dir = System.IO.Path.Combine(AppState.DataFolder, "BaseMaps");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Downloads the plan's tiles from the URL template ({z} {x} {y}, and {key} filled from
    /// apiKey) and writes the cropped image. With stampCredit the provider's attribution is
    /// written into the image's corner. Throws when no tile at all could be had.
    /// </summary>
    public static async Task<BaseMapImage> DownloadAsync(TilePlan plan, BaseMapProvider provider, string urlTemplate,
        string? apiKey, IProgress<string>? progress, CancellationToken cancel = default, bool stampCredit = true)
    {
        var source = new BaseMapProvider { UrlTemplate = string.IsNullOrEmpty(urlTemplate) ? provider.UrlTemplate : urlTemplate };
        int n = 1 << plan.Zoom, size = plan.TileSize;
        var tiles = new List<(int X, int Y)>();
        for (int ty = plan.TileYMin; ty <= plan.TileYMax; ty++)
            for (int tx = plan.TileXMin; tx <= plan.TileXMax; tx++)
                tiles.Add((tx, ty));

        // Four requests at a time: the public tile servers throttle heavier use.
        var bytes = new Dictionary<(int X, int Y), byte[]>();
        using var gate = new SemaphoreSlim(4);
        int done = 0;
        string? lastError = null;
        await Task.WhenAll(tiles.Select(async t =>
        {
            await gate.WaitAsync(cancel);
            try
            {
                // Columns wrap around the antimeridian; rows outside the world stay empty.
                if (t.Y < 0 || t.Y >= n) return;
                var url = source.TileUrl(plan.Zoom, ((t.X % n) + n) % n, t.Y, apiKey);
                var data = await Http.GetByteArrayAsync(url, cancel);
                lock (bytes) bytes[t] = data;
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { lastError = ex.Message; }
            finally
            {
                gate.Release();
                progress?.Report(string.Format(CultureInfo.InvariantCulture, "Downloading the satellite image: {0} of {1} tiles",
                    Interlocked.Increment(ref done), tiles.Count));
            }
        }));
        if (bytes.Count == 0)
            throw new InvalidOperationException("No map tile could be downloaded" + (lastError != null ? ": " + lastError : "."));

        // The mosaic is cropped to the plan as it is assembled: tile (tx, ty) lands at its place
        // in the mosaic less the crop offset.
        int w = plan.WidthPx, h = plan.HeightPx, stride = w * 4;
        var pixels = new byte[stride * h];
        int missing = tiles.Count - bytes.Count;
        foreach (var ((tx, ty), data) in bytes)
        {
            BitmapSource tile;
            try
            {
                var frame = BitmapDecoder.Create(new MemoryStream(data), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
                tile = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
            }
            catch (Exception) { missing++; continue; }
            int tw = Math.Min(size, tile.PixelWidth), th = Math.Min(size, tile.PixelHeight);
            var tilePixels = new byte[tw * th * 4];
            tile.CopyPixels(new Int32Rect(0, 0, tw, th), tilePixels, tw * 4, 0);
            int left = (tx - plan.TileXMin) * size - plan.CropX, top = (ty - plan.TileYMin) * size - plan.CropY;
            for (int row = 0; row < th; row++)
            {
                int y = top + row;
                if (y < 0 || y >= h) continue;
                int x0 = Math.Max(0, left), x1 = Math.Min(w, left + tw);
                if (x1 <= x0) continue;
                Buffer.BlockCopy(tilePixels, (row * tw + (x0 - left)) * 4, pixels, y * stride + x0 * 4, (x1 - x0) * 4);
            }
        }
        BitmapSource image = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
        if (stampCredit && !string.IsNullOrEmpty(provider.Attribution)) image = Stamp(image, provider.Attribution);

        var path = System.IO.Path.Combine(OutputFolder(), string.Format(CultureInfo.InvariantCulture,
            "basemap-z{0}-{1:yyyyMMdd-HHmmss-fff}.jpg", plan.Zoom, DateTime.Now));
        var encoder = new JpegBitmapEncoder { QualityLevel = 90 };
        // JPEG holds no alpha: the image goes in as plain 24-bit colour.
        encoder.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(image, PixelFormats.Bgr24, null, 0)));
        using (var file = File.Create(path)) encoder.Save(file);
        progress?.Report("Satellite image saved.");

        return new BaseMapImage
        {
            Path = path,
            WidthM = plan.WidthM,
            HeightM = plan.HeightM,
            MetersPerPixel = plan.MetersPerPixel,
            WidthPx = w,
            HeightPx = h,
            Note = missing > 0 ? string.Format(CultureInfo.InvariantCulture, "{0} of {1} tiles missing", missing, tiles.Count) : null,
        };
    }

    /// <summary>The image with the credit written small in its bottom-right corner, on a dark band.</summary>
    private static BitmapSource Stamp(BitmapSource image, string credit)
    {
        var text = new FormattedText(credit, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), 11, Brushes.White, 1.0);
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawImage(image, new Rect(0, 0, image.PixelWidth, image.PixelHeight));
            var box = new Rect(Math.Max(0, image.PixelWidth - text.Width - 10), Math.Max(0, image.PixelHeight - text.Height - 4),
                Math.Min(image.PixelWidth, text.Width + 10), Math.Min(image.PixelHeight, text.Height + 4));
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(140, 0, 0, 0)), null, box);
            dc.DrawText(text, new Point(box.X + 5, box.Y + 2));
        }
        var target = new RenderTargetBitmap(image.PixelWidth, image.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        return target;
    }
}
