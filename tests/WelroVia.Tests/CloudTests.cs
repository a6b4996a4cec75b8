using WelroVia.Desktop.Cloud;

namespace WelroVia.Tests;

[Collection("Cloud")]
public class CloudTests
{
    private readonly CloudStub _cloud;
    public CloudTests(CloudStub cloud) => _cloud = cloud;

    [Fact]
    public async Task Signed_in_user_makes_a_farm_and_a_site()
    {
        var me = await _cloud.SignInAsync("grower@example.test", "Grower");
        Assert.True(_cloud.Client.SignedIn);
        var farm = await _cloud.Client.CreateFarmAsync("Olive farm", true);
        var site = await _cloud.Client.CreateSiteAsync(farm.Id, "North block");
        var sites = await _cloud.Client.GetSitesAsync(farm.Id);
        Assert.Contains(sites, s => s.Id == site.Id && s.Name == "North block");
    }
}
