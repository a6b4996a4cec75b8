using System.IO;
using RevitLandscapePlugin.Core.Project;

namespace WelroVia.Desktop.Cloud;

/// <summary>
/// Right after an export: puts the project's numbers in a Farm of the signed-in account, as a Site, and uploads the
/// PDF there as a report. It opens no window; each step is written as a line to the log file.
/// </summary>
internal static class FarmPublish
{
	public static async Task Run(string projectPath, string pdfPath, string title, string logPath)
	{
		List<string> lines = [];
		// The whole file is rewritten on every step, so if a later call throws, the log still
		// holds every step before it.
		void say(string text)
		{
			lines.Add(text);
			File.WriteAllLines(logPath, lines);
		}

		CloudClient cloud = CloudClient.Current;
		if (!cloud.SignedIn)
		{
			say("not signed in: sign in in the Windows app first");
			return;
		}

		CloudMe me = await cloud.RefreshAsync();
		say("account: " + me.User?.Display + " on " + cloud.Server);
		WelroViaProject p = WelroViaProject.Load(projectPath);
		// Its Farm: the one with the project's name; if the account has none, one is created.
		CloudFarm farm = me.Farms.FirstOrDefault(f => f.Name == p.Name);
		if (farm == null)
		{
			farm = await cloud.CreateFarmAsync(p.Name, true);
			say("farm created: " + farm.Name);
		}
		else say("farm found: " + farm.Name);

		// Without a site named like the project, the farm's first site is used.
		CloudSite site = farm.Sites?.FirstOrDefault(s => s.Name == p.Name) ?? farm.Sites?.FirstOrDefault();
		if (site == null)
		{
			site = await cloud.CreateSiteAsync(farm.Id, p.Name, p.Site.Latitude, p.Site.Longitude);
			say("site created: " + site.Name);
		}

		// Link the project to that Site, upload its numbers, then the report.
		p.Cloud = new ProjectCloudLink { Server = cloud.Server, FarmId = farm.Id, FarmName = farm.Name, SiteId = site.Id, SiteName = site.Name, Version = site.ProjectVersion };
		// The site's current version goes up with the upload, and the version returned is stored
		// before saving locally.
		p.Cloud.Version = await cloud.PutProjectAsync(site.Id, site.ProjectVersion, p.ToJson());
		p.Save(projectPath);
		say($"project saved to the farm: version {p.Cloud.Version}");

		// The project is already saved by now, so a failed report upload leaves it linked and
		// uploaded.
		await cloud.UploadReportAsync(site.Id, pdfPath, title, "analysis");
		say($"report sent: {title} ({new FileInfo(pdfPath).Length / 1e6:0.0} MB)");
	}
}
