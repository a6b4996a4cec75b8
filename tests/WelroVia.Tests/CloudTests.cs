/*
 * Tests of CloudClient against the loopback server that CloudStub starts, covering sign-in, farms,
 * sites and versioned projects, records, members, invoices, the licence and the shipped terms.
 * Every test runs over one CloudStub instance and over CloudClient.Current, so the session is
 * shared. A test that needs a particular session signs in through the fixture or signs out first,
 * rather than relying on what ran before it. New accounts get unique addresses, so tests never
 * meet each other's accounts on the long-lived server. Internal types are reached by reflection.
 */
using System.Reflection;
using System.Text.Json;
using RevitLandscapePlugin.Core.Project;
using WelroVia.Desktop;
using WelroVia.Desktop.Cloud;

namespace WelroVia.Tests;

/// <summary>Sign in, My Farms and the licence (J34–J36), through CloudClient against the stand-in.</summary>
[Collection("Cloud")]
public class CloudTests
{
    /// <summary>
    /// xUnit injects the one CloudStub of the "Cloud" collection, so the server process and its
    /// captured console lines outlive each test.
    /// </summary>
    private readonly CloudStub _cloud;
    public CloudTests(CloudStub cloud) => _cloud = cloud;

    /// <summary>
    /// This is the process-wide CloudClient.Current, so a sign-in here replaces the session every
    /// later test sees.
    /// </summary>
    private CloudClient Client => _cloud.Client;
    private static string NewEmail(string who) => $"{who}-{Guid.NewGuid():N}@example.test";

    [Fact]
    public async Task Signing_in_with_the_code_opens_a_session_and_signing_out_ends_it()
    {
        var email = NewEmail("amel");
        var me = await _cloud.SignInAsync(email, "Amel");
        Assert.True(Client.SignedIn);
        Assert.Equal(email, me.User!.Email);
        Assert.Equal("Amel", Client.Me!.User!.Name);
        Assert.Equal("Amel B.", (await Client.RenameMeAsync("Amel B.")).User!.Name);

        await Client.SignOutAsync();
        Assert.False(Client.SignedIn);
        Assert.Null(Client.Me);
        // A signed-out client still reaches the server, and the refusal comes back as a
        // CloudException that carries the HTTP status.
        var refused = await Assert.ThrowsAsync<CloudException>(Client.RefreshAsync);
        Assert.Equal(401, refused.Status);
    }

    [Fact]
    public async Task A_wrong_code_for_another_account_leaves_the_open_session()
    {
        var email = NewEmail("owner");
        await _cloud.SignInAsync(email, "Owner");
        var other = NewEmail("other");
        // StartAsync reports how the code is sent and to whom: an e-mail address gives ("email",
        // address), and starting another account's sign-in leaves the current session open.
        Assert.Equal(("email", other), await Client.StartAsync(other));

        // A failed verify raises 401 with the code "bad_code" but does not drop the session, as
        // the two checks below confirm.
        var refused = await Assert.ThrowsAsync<CloudException>(() => Client.VerifyAsync(other, "not-it", null));
        Assert.Equal(401, refused.Status);
        Assert.Equal("bad_code", refused.Code);
        Assert.True(Client.SignedIn);
        Assert.Equal(email, (await Client.RefreshAsync()).User!.Email);
    }

    [Fact]
    public async Task The_self_test_signs_in_with_the_fixed_codes_its_accounts_were_given_at_the_stand_in_start()
    {
        // CloudStub starts the stand-in naming the accounts and codes the self test signs in with
        // (MainWindow.CloudAndCrops.cs; FarmSelfTest.SyncTest and SelfTest.CropHealthLive)
        await Client.StartAsync("+21699000001");
        // These accounts take the fixed code from the WELROVIA_TEST_CODE variable CloudStub sets,
        // so no console reading is needed.
        Assert.Equal("+21699000001", (await Client.VerifyAsync("+21699000001", "246810", "Self Test")).User!.Phone);
        await Client.StartAsync("sync-owner@example.test");
        Assert.Equal("sync-owner@example.test", (await Client.VerifyAsync("sync-owner@example.test", "246810", "Owner")).User!.Email);
        // the fixed codes are those accounts' only
        await Client.StartAsync("+21699000002");
        // A number not listed in that variable gets no fixed code, so the same digits are refused
        // with 401.
        var refused = await Assert.ThrowsAsync<CloudException>(() => Client.VerifyAsync("+21699000002", "246810", null));
        Assert.Equal(401, refused.Status);
    }

    [Fact]
    public async Task A_project_saved_to_a_farm_site_reads_back_and_a_stale_save_is_refused()
    {
        await _cloud.SignInAsync(NewEmail("grower"), "Grower");
        var farm = await Client.CreateFarmAsync("Olive farm", true);
        var site = await Client.CreateSiteAsync(farm.Id, "North block", 34.74, 10.76);
        // A site with no project yet reads back as an empty text with version 0.
        Assert.Equal(("", 0), await Client.GetProjectAsync(site.Id));

        var project = AppState.NewProject("North block");
        project.Plants.Add(new ProjectPlant { Id = 1, SpeciesId = "olive_chemlali", XMeters = 3, YMeters = 4 });
        // The second argument is the version this save is based on: 0 on a fresh site, and the
        // server answers with the new version, 1.
        Assert.Equal(1, await Client.PutProjectAsync(site.Id, 0, project.ToJson()));
        var (json, version) = await Client.GetProjectAsync(site.Id);
        Assert.Equal(1, version);
        var back = WelroViaProject.FromJson(json!);
        Assert.Equal("North block", back.Name);
        Assert.Equal(3, back.Plants.Single().XMeters);

        // A second copy still based on version 0 is refused with the version the server holds ...
        project.Plants.Add(new ProjectPlant { Id = 2, SpeciesId = "olive_chemlali" });
        // Saving again on base 0 while the server holds 1 is a conflict: 409, with CurrentVersion
        // telling the caller which version won.
        var stale = await Assert.ThrowsAsync<CloudException>(() => Client.PutProjectAsync(site.Id, 0, project.ToJson()));
        Assert.Equal(409, stale.Status);
        Assert.Equal(1, stale.CurrentVersion);
        // ... and "Save anyway" sends -1, which wins.
        Assert.Equal(2, await Client.PutProjectAsync(site.Id, -1, project.ToJson()));
        // The forced save counts as a real new version, so the site list shows 2 as well.
        Assert.Equal(2, (await Client.GetSitesAsync(farm.Id)).Single(s => s.Id == site.Id).ProjectVersion);
    }

    [Fact]
    public async Task Publishing_a_report_puts_the_project_on_a_farm_of_its_name_and_links_it()
    {
        // FarmPublish is internal to the program: reached as the self test's export reaches it.
        var publish = typeof(CloudClient).Assembly.GetType("WelroVia.Desktop.Cloud.FarmPublish")!.GetMethod("Run")!;
        // Run is static, so the target is null, and the string[] is passed as the argument array,
        // one string per parameter: project file, PDF, report title and log path.
        Task Publish(params string[] args) => (Task)publish.Invoke(null, args)!;
        var folder = Directory.CreateTempSubdirectory("welrovia-publish-").FullName;
        string file = Path.Combine(folder, "study.welrovia"), pdf = Path.Combine(folder, "report.pdf"), log = Path.Combine(folder, "publish.txt");
        var name = "Publish farm " + Guid.NewGuid().ToString("N")[..6];
        var project = AppState.NewProject(name);
        project.Site = new ProjectSite { Latitude = 36.8, Longitude = 10.2 };
        project.Save(file);
        // 250,000 zero bytes are enough for the size the log reports as "0.3 MB".
        File.WriteAllBytes(pdf, new byte[250_000]);

        await Client.SignOutAsync();
        // When signed out, the publish writes one line to the log and returns rather than
        // throwing.
        await Publish(file, pdf, "Full report", log);
        Assert.Equal(new[] { "not signed in: sign in in the Windows app first" }, File.ReadAllLines(log));

        await _cloud.SignInAsync(NewEmail("publisher"), "Publisher");
        await Publish(file, pdf, "Full report", log);
        // On success the log gets five lines, and the farm and site take the project's name
        // because the file has no cloud link yet.
        Assert.Equal(new[]
        {
            "account: Publisher on " + Client.Server, "farm created: " + name, "site created: " + name,
            "project saved to the farm: version 1", "report sent: Full report (0.3 MB)",
        }, File.ReadAllLines(log));
        // Publishing writes the link back into the project file, so reloading the file shows the
        // farm, site and version the server now holds.
        var link = WelroViaProject.Load(file).Cloud!;
        var site = Assert.Single(await Client.GetSitesAsync(link.FarmId!));
        Assert.Equal((name, name, site.Id, 1, 1), (link.FarmName, link.SiteName, link.SiteId, link.Version, site.ProjectVersion));
    }

    [Fact]
    public async Task Records_go_to_their_parcel_and_tree_histories_and_a_deleted_one_leaves_them()
    {
        await _cloud.SignInAsync(NewEmail("keeper"), "Keeper");
        var farm = await Client.CreateFarmAsync("Record farm", true);
        // Unlike CreateSiteAsync, this returns only the new site's id.
        var siteId = await Client.AddSiteAsync(farm.Id, "Grove");
        // With no plant id and a parcel key, the record goes to that parcel's history.
        await Client.SaveRecordAsync(siteId, null, "soil_test", "2025-03-01", new() { ["ph"] = 7.8 }, "parcel-1");
        // With plant 12 and no parcel key, the record goes to that tree's history instead.
        await Client.SaveRecordAsync(siteId, 12, "pruning", "2025-02-10", new() { ["note"] = "light" });

        var parcel = Assert.Single(await Client.ParcelRecordsAsync(siteId, "parcel-1"));
        Assert.Equal("7.8", parcel.Text("ph"));
        // Parcel histories are kept per key, so another parcel of the same site stays empty.
        Assert.Empty(await Client.ParcelRecordsAsync(siteId, "parcel-2"));
        var tree = Assert.Single((await Client.PlantAsync(siteId, 12)).Records);
        // The record's author is the signed-in user's name, not a value sent with the record.
        Assert.Equal(("pruning", "light", "Keeper"), (tree.Type, tree.Text("note"), tree.Author));

        // Records are deleted by their own id, and the parcel history then reads back empty.
        await Client.DeleteRecordAsync(siteId, parcel.Id);
        Assert.Empty(await Client.ParcelRecordsAsync(siteId, "parcel-1"));
    }

    [Fact]
    public async Task A_member_change_keeps_the_member_s_sites_unless_it_sets_them()
    {
        var owner = NewEmail("owner");
        await _cloud.SignInAsync(owner, "Owner");
        var farm = await Client.CreateFarmAsync("Team farm", true);
        var north = await Client.CreateSiteAsync(farm.Id, "North");
        await Client.CreateSiteAsync(farm.Id, "South");
        var worker = NewEmail("worker");
        // The site list limits the invited worker to North and keeps South hidden from them.
        var invited = await Client.InviteAsync(farm.Id, worker, "worker", new() { north.Id });
        Assert.Equal(("worker", worker), (invited.Invites!.Single().Role, invited.Invites!.Single().Target));

        // The invite is taken when the worker signs in: one farm, and only the site given.
        var seen = (await _cloud.SignInAsync(worker, "Worker")).Farms.Single();
        Assert.Equal(("Team farm", "worker"), (seen.Name, seen.Role));
        Assert.Equal(new[] { "North" }, seen.Sites.Select(s => s.Name));
        // The worker's id is kept before the owner signs back in, because Client.Me then changes
        // to the owner.
        var workerId = Client.Me!.User!.Id;

        await _cloud.SignInAsync(owner, "Owner");
        // With setSites false the null list is ignored, so the role changes while the worker keeps
        // North.
        var kept = await Client.UpdateMemberAsync(farm.Id, workerId, "supervisor", null, setSites: false);
        var member = kept.Members!.Single(m => m.Id == workerId);
        Assert.Equal("supervisor", member.Role);
        Assert.Equal(new[] { north.Id }, member.Sites);
        // With setSites true the null list is applied, and the member's Sites reads back null
        // instead of North.
        var opened = await Client.UpdateMemberAsync(farm.Id, workerId, "supervisor", null, setSites: true);
        Assert.Null(opened.Members!.Single(m => m.Id == workerId).Sites);
    }

    [Fact]
    public async Task A_client_invoice_and_payment_read_back_with_what_is_left_to_pay()
    {
        await _cloud.SignInAsync(NewEmail("agronomist"), "Agronomist");
        var farm = await Client.CreateFarmAsync("Advice farm", true);
        // The bodies ClientsWindow sends.
        var client = await Client.SaveOwnerAsync(farm.Id, null, new { full_name = "Sami Ben Ali", phone = "+216 20 000 000", email = "", language = "fr", address = "", tax_id = "", notes = "" });
        // The single line is 2 × 150 = 300 in TND.
        await Client.CreateInvoiceAsync(farm.Id, new { owner_id = client.Id, currency = "TND", status = "sent", issue_date = "2025-03-01", due_date = "2099-03-16", lines = new[] { new { desc = "Pruning visit", qty = 2.0, unit_price = 150.0 } } });
        await Client.AddPaymentAsync(farm.Id, new { owner_id = client.Id, amount = 200.0, currency = "TND", date = "2025-03-05", method = "cash", reference = "", note = "" });

        var detail = await Client.OwnerAsync(farm.Id, client.Id);
        Assert.Equal("Sami Ben Ali", detail.FullName);
        var invoice = Assert.Single(detail.Invoices);
        Assert.Equal(("Pruning visit", 2.0, 150.0), (invoice.Lines[0].Desc, invoice.Lines[0].Qty, invoice.Lines[0].UnitPrice));
        // Of 300 owed, 200 is paid and 100 is left, so the status becomes partially paid.
        Assert.Equal((300.0, 200.0, 100.0, "partially_paid"), (invoice.Total, invoice.Paid, invoice.Due, invoice.Status));
        // The whole payment of 200 is allocated to that one invoice.
        Assert.Equal(200.0, Assert.Single(detail.Payments).Allocations.Single().Amount);
        // Outstanding balances are kept per currency, and TND has 300 − 200 = 100 left.
        Assert.Equal(100.0, detail.Balances.Single(b => b.Currency == "TND").Outstanding);
    }

    [Fact]
    public async Task The_licence_server_refuses_a_seat_for_the_new_farm()
    {
        await _cloud.SignInAsync(NewEmail("licensee"), "Licensee");
        var farm = await Client.CreateFarmAsync("Paid farm", true);
        // The session is reloaded so that it includes the farm just created before the licence is
        // checked.
        await Client.RefreshAsync();

        // CheckAsync returns the state and also leaves it, with its message, in the static Licence
        // members read below.
        Assert.Equal(LicenceState.NoSeat, await Licence.CheckAsync(farm.Id));
        Assert.Equal(LicenceState.NoSeat, Licence.State);
        Assert.Equal("No Windows seat of this workspace's licence is free for this computer.", Licence.Message);
    }

    [Fact]
    public async Task The_licence_follows_the_session_and_the_farms_the_user_runs()
    {
        await Client.SignOutAsync();
        // With no session, the check asks for a sign-in.
        Assert.Equal(LicenceState.SignIn, await Licence.CheckAsync());

        // A worker on someone else's farm has no workspace of their own: the free plan, watermarked.
        var owner = NewEmail("owner");
        await _cloud.SignInAsync(owner, "Owner");
        var theirs = await Client.CreateFarmAsync("Their farm", true);
        var worker = NewEmail("worker");
        await Client.InviteAsync(theirs.Id, worker, "worker", null);
        await _cloud.SignInAsync(worker, "Worker");
        // A farm the user only works on maps to none of their own workspaces.
        Assert.Null(Licence.WorkspaceFor(theirs.Id));
        Assert.Equal(LicenceState.Active, await Licence.CheckAsync(theirs.Id));
        Assert.Equal(("free", true), (Licence.Plan, Licence.Watermark));

        // Once they own a farm, that farm's licence applies even to the project of the other farm.
        var mine = await Client.CreateFarmAsync("My farm", true);
        await Client.RefreshAsync();
        // After the reload the user's own farm becomes the workspace even for the other farm's
        // project.
        Assert.Equal(mine.Id, Licence.WorkspaceFor(theirs.Id));
        // That workspace's licence has no free seat here, as in the previous test, so the check
        // gives NoSeat.
        Assert.Equal(LicenceState.NoSeat, await Licence.CheckAsync(theirs.Id));
    }

    [Fact]
    public void The_terms_a_new_farm_accepts_are_the_shipped_document_in_three_languages()
    {
        // TermsDocument is internal to the program: reached as TermsWindow reaches it, by its Load.
        var terms = typeof(CloudClient).Assembly.GetType("WelroVia.Desktop.Legal.TermsDocument")!;
        // Load is non-public, static and takes no arguments, so it is invoked with a null target
        // and null arguments.
        var doc = terms.GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;
        using var shipped = JsonDocument.Parse(File.ReadAllText(Path.Combine(Root(), "001_WelroViaDesktop", "Resources", "welrovia-terms.json")));
        // The loaded document is serialised back to JSON so that it can be compared with the
        // shipped file property by property.
        using var loaded = JsonDocument.Parse(JsonSerializer.Serialize(doc, doc.GetType()));

        // The static Version property must match the file's "version".
        Assert.Equal(shipped.RootElement.GetProperty("version").GetString(), terms.GetProperty("Version")!.GetValue(null));
        foreach (var lang in new[] { "en", "fr", "ar" })
        {
            var text = loaded.RootElement.GetProperty(lang);
            Assert.False(string.IsNullOrWhiteSpace(text.GetProperty("accept").GetString()));
            // Each language must have the same number of sections as the shipped file, plus a
            // non-empty acceptance text.
            Assert.Equal(shipped.RootElement.GetProperty(lang).GetProperty("sections").GetArrayLength(), text.GetProperty("sections").GetArrayLength());
        }
    }

    private static string Root()
    {
        // The search starts at the test output folder and climbs until a folder holds
        // WelroVia.sln.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "WelroVia.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
