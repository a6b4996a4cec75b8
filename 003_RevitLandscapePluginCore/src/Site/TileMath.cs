/*
 * Web Mercator math for fetching a map backdrop. Plan tries zoom levels from the most detailed
 * down. At each level it sizes a pixel window around the centre from the local meters per pixel.
 * It converts that window to an inclusive tile index range and to crop offsets into the stitched
 * tiles, and TilePlan holds the outcome. OffsetMeters gives a small-area flat approximation of the
 * east and north distance between two points.
 */
using System;

namespace RevitLandscapePlugin.Core.Site
{
  public sealed class TilePlan
  {
    public int Zoom { get; set; }
    public int TileSize { get; set; }
    public int TileXMin { get; set; }
    public int TileXMax { get; set; }
    public int TileYMin { get; set; }
    public int TileYMax { get; set; }
    public int CropX { get; set; }
    public int CropY { get; set; }
    public int WidthPx { get; set; }
    public int HeightPx { get; set; }
    public double MetersPerPixel { get; set; }
    /// <summary>
    /// Uses the resolution at the centre latitude only, so sizes are approximate away from the
    /// centre.
    /// </summary>
    public double WidthM { get { return WidthPx * MetersPerPixel; } }
    public double HeightM { get { return HeightPx * MetersPerPixel; } }
    /// <summary>
    /// The tile ranges are inclusive. X 10..12 with Y 5..6 gives 3 × 2 = 6 tiles.
    /// </summary>
    public int TileCount { get { return (TileXMax - TileXMin + 1) * (TileYMax - TileYMin + 1); } }
    public double CenterLat { get; set; }
    public double CenterLon { get; set; }
  }

  /// <summary>
  /// Web Mercator (the EPSG:3857 family used by XYZ tile servers) as pure math.
  /// </summary>
  public static class WebMercator
  {
    public const double EarthCircumferenceM = 40075016.68557849;
    public const double MaxLatitude = 85.05112878;
    private const double EarthRadiusM = 6378137.0;

    public static double MetersPerPixel(double lat, int zoom, int tileSize = 256)
    {
      // At latitude 0, zoom 0 and 256 px tiles this is about 156543 m per pixel. The value halves
      // with each zoom level and shrinks by cos(latitude).
      return EarthCircumferenceM * Math.Cos(Clamp(lat, -MaxLatitude, MaxLatitude) * Math.PI / 180)
          / (tileSize * Math.Pow(2, zoom));
    }

    public static (double X, double Y) GlobalPixel(double lat, double lon, int zoom, int tileSize = 256)
    {
      double n = tileSize * Math.Pow(2, zoom);
      // Clamping keeps tan and 1/cos finite, since y would go to infinity at the poles.
      double latRad = Clamp(lat, -MaxLatitude, MaxLatitude) * Math.PI / 180;
      double x = (lon + 180) / 360 * n;
      // y is 0 at the northern edge and grows southward.
      double y = (1 - Math.Log(Math.Tan(latRad) + 1 / Math.Cos(latRad)) / Math.PI) / 2 * n;
      return (x, y);
    }

    public static (double Lat, double Lon) LatLonOf(double x, double y, int zoom, int tileSize = 256)
    {
      double n = tileSize * Math.Pow(2, zoom);
      double lon = x / n * 360 - 180;
      // Inverse of GlobalPixel; its inputs are not clamped.
      double lat = Math.Atan(Math.Sinh(Math.PI * (1 - 2 * y / n))) * 180 / Math.PI;
      return (lat, lon);
    }

    /// <summary>
    /// Most detailed zoom whose tiling covers the rectangle, capped in both pixels and
    /// tiles so a huge study does not turn into thousands of requests.
    /// </summary>
    public static TilePlan Plan(double centerLat, double centerLon, double widthM, double heightM,
        int tileSize = 256, int maxZoom = 19, int maxPixels = 8000, int maxTiles = 1200)
    {
      if (widthM <= 0 || heightM <= 0) return null;

      // The first zoom that passes both caps is the most detailed one. Zoom 0 is never tried, and
      // null is returned if zoom 1 still fails.
      for (int zoom = maxZoom; zoom >= 1; zoom--)
      {
        double res = MetersPerPixel(centerLat, zoom, tileSize);
        // Ceiling rounds up so the window covers at least the requested size.
        int wPx = (int)Math.Ceiling(widthM / res);
        int hPx = (int)Math.Ceiling(heightM / res);
        if (Math.Max(wPx, hPx) > maxPixels) continue;

        var (gx, gy) = GlobalPixel(centerLat, centerLon, zoom, tileSize);
        // Rounds the window origin to whole pixels, so the window is centred to within half a
        // pixel.
        int left = (int)Math.Round(gx - wPx / 2.0);
        int top = (int)Math.Round(gy - hPx / 2.0);
        var plan = new TilePlan
        {
          Zoom = zoom, TileSize = tileSize,
          TileXMin = FloorDiv(left, tileSize),
          TileXMax = FloorDiv(left + wPx - 1, tileSize),
          TileYMin = FloorDiv(top, tileSize),
          TileYMax = FloorDiv(top + hPx - 1, tileSize),
          WidthPx = wPx, HeightPx = hPx,
          MetersPerPixel = res, CenterLat = centerLat, CenterLon = centerLon
        };
        // Offset of the window inside the mosaic that starts at tile TileXMin. With left = 1000
        // and 256 px tiles, TileXMin is 3 and CropX is 1000 − 768 = 232.
        plan.CropX = left - plan.TileXMin * tileSize;
        plan.CropY = top - plan.TileYMin * tileSize;
        if (plan.TileCount <= maxTiles) return plan;
      }
      return null;
    }

    /// <summary>
    /// Displacement east/north in meters from one location to another, shortest way around
    /// the antimeridian included.
    /// </summary>
    public static (double EastM, double NorthM) OffsetMeters(double fromLat, double fromLon,
        double toLat, double toLon)
    {
      // The mean latitude scales longitude, so error grows with distance.
      double lat0 = (fromLat + toLat) / 2 * Math.PI / 180;
      double dLon = toLon - fromLon;
      // Going from 179 to −179 gives dLon = −358, which becomes +2.
      if (dLon > 180) dLon -= 360;
      if (dLon < -180) dLon += 360;
      return (dLon * Math.PI / 180 * EarthRadiusM * Math.Cos(lat0),
          (toLat - fromLat) * Math.PI / 180 * EarthRadiusM);
    }

    private static int FloorDiv(int a, int b)
    {
      // Rounds toward minus infinity, so FloorDiv(−1, 256) is −1, whereas integer division would
      // give 0.
      return (int)Math.Floor((double)a / b);
    }

    private static double Clamp(double v, double lo, double hi)
    {
      return v < lo ? lo : (v > hi ? hi : v);
    }
  }
}
