namespace RevitLandscapePlugin.Core.Project;

using System;

/// <summary>
/// Site metres and latitude/longitude, both ways. The site origin (0, 0) stands at the site's
/// latitude and longitude; the site's +Y axis is turned <see cref="ProjectSite.TrueNorthRad"/>
/// clockwise from true north. A flat approximation on the WGS84 equatorial radius, the same as
/// the base-map tiles use: good to centimetres over a farm.
/// </summary>
public static class SiteGeo
{
    private const double EarthRadiusM = 6378137.0;

    /// <summary>A site point (metres east-ish, north-ish in the site frame) as latitude and longitude.</summary>
    public static (double lat, double lon) ToLatLon(ProjectSite? site, double x, double y)
    {
        double lat0 = site?.Latitude ?? 0, lon0 = site?.Longitude ?? 0;
        double a = site?.TrueNorthRad ?? 0;
        double east = x * Math.Cos(a) + y * Math.Sin(a);
        double north = -x * Math.Sin(a) + y * Math.Cos(a);
        double lat = lat0 + north / EarthRadiusM * 180 / Math.PI;
        double lon = lon0 + east / (EarthRadiusM * Math.Cos(lat0 * Math.PI / 180)) * 180 / Math.PI;
        return (lat, lon);
    }

    /// <summary>A latitude and longitude as a site point in metres; the inverse of <see cref="ToLatLon"/>.</summary>
    public static (double X, double Y) FromLatLon(ProjectSite? site, double lat, double lon)
    {
        // A site without an origin yet has nothing to measure from: the point stands at (0, 0).
        if (site?.Latitude is not { } lat0 || site.Longitude is not { } lon0) return (0, 0);
        double a = site.TrueNorthRad;
        double dLon = lon - lon0;
        // The shortest way round the antimeridian.
        if (dLon > 180) dLon -= 360;
        if (dLon < -180) dLon += 360;
        double north = (lat - lat0) * Math.PI / 180 * EarthRadiusM;
        double east = dLon * Math.PI / 180 * EarthRadiusM * Math.Cos(lat0 * Math.PI / 180);
        return (east * Math.Cos(a) - north * Math.Sin(a), east * Math.Sin(a) + north * Math.Cos(a));
    }
}
