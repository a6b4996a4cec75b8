using RevitLandscapePlugin.Core.Project;
using WelroVia.Desktop;

namespace WelroVia.Tests;

public class SiteTests
{
    // One degree of latitude is 6,378,137 m x pi / 180 = 111,319.49 m on the WGS84 equatorial
    // radius; a degree of longitude at 34.74 N is that times cos 34.74 = 0.821746, 91,476.4 m.
    [Fact]
    public void A_site_point_and_its_latitude_and_longitude_turn_into_each_other()
    {
        var site = new ProjectSite { Latitude = 34.74, Longitude = 10.76 };

        var (lat, lon) = SiteGeo.ToLatLon(site, 100, 200);

        Assert.Equal(34.74 + 200 / 111319.49, lat, 8);     // 34.7417966
        Assert.Equal(10.76 + 100 / 91476.4, lon, 7);       // 10.7610932
        var (x, y) = SiteGeo.FromLatLon(site, lat, lon);
        Assert.Equal(100, x, 6);
        Assert.Equal(200, y, 6);
        // The first origin set on a project that already has plants shifts them by nothing.
        Assert.Equal((0.0, 0.0), SiteGeo.FromLatLon(new ProjectSite(), 34.74, 10.76));
    }

    [Fact]
    public void A_turned_site_and_the_antimeridian_keep_points_where_they_are()
    {
        // Turned 90 degrees clockwise, the site's +Y points east: 100 m up the site is 100 m east.
        var turned = new ProjectSite { Latitude = 34.74, Longitude = 10.76, TrueNorthRad = Math.PI / 2 };
        var (lat, lon) = SiteGeo.ToLatLon(turned, 0, 100);
        Assert.Equal(34.74, lat, 9);
        Assert.Equal(10.76 + 100 / 91476.4, lon, 7);

        // 0.002 degrees across 180 at the equator is 222.6 m east, not the long way round.
        var (x, y) = SiteGeo.FromLatLon(new ProjectSite { Latitude = 0, Longitude = 179.999 }, 0, -179.999);
        Assert.Equal(0.002 * 111319.49, x, 2);
        Assert.Equal(0, y, 6);
    }

    /// <summary>The place search's steps that never reach the network: typed coordinates are read
    /// as they stand, and text too short to look up is not found.</summary>
    [Fact]
    public async Task Typed_coordinates_need_no_network_and_blank_text_is_not_found()
    {
        Assert.Equal((34.7406, 10.7603), await new NominatimGeocoder().TryGeocodeAsync(" 34.7406, 10.7603 "));
        Assert.Equal((-33.9, 18.42), await new NominatimGeocoder().TryGeocodeAsync("-33.9;18.42"));
        Assert.Equal((0.0, 0.0), await new NominatimGeocoder().TryGeocodeAsync("   "));
        Assert.Equal((0.0, 0.0), await new PhotonGeocoder().TryGeocodeAsync(null!));
        Assert.Equal((0.0, 0.0), await new PlaceNameLookup().TryGeocodeAsync("S, Tunisia"));
    }
}
