using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelroVia.Desktop.Cloud;

/// <summary>
/// The WelroVia cloud, seen from the desktop. One per process, shared through
/// <see cref="Current"/> — the session is a convenience, so it is restored from
/// disk at startup and losing it is never an error worth surfacing.
/// </summary>
public sealed class CloudClient
{
    private const string DefaultServer = "https://landscape-cloud.example";

    /// <summary>
    /// Shared by every request and reply: Era5Json goes to "era5_json", nulls are left out of
    /// bodies, and replies match names in any case.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// One client for the whole process, so every call shares its connections and its 60 second
    /// limit.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>Photos are megabytes; the 60 second ceiling above is for small talk.</summary>
    private static readonly HttpClient UploadHttp = new() { Timeout = TimeSpan.FromMinutes(20) };

    /// <summary>
    /// Filled on first use of the class, from disk and the environment; Load never touches the
    /// network.
    /// </summary>
    public static CloudClient Current { get; } = Load();

    public string Server { get; private set; } = DefaultServer;
    private string? _token;

    private static string SettingsPath => Path.Combine(AppState.DataFolder, "cloud.json");

    /// <summary>
    /// The server address stamped into this build when it was published, or the
    /// default one when none was.
    /// </summary>
    private static string TestServer()
    {
        // Only an entry keyed "TestServer" with a non-empty value counts.
        foreach (var a in typeof(CloudClient).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false))
            if (a is System.Reflection.AssemblyMetadataAttribute m && m.Key == "TestServer" && !string.IsNullOrEmpty(m.Value))
                return m.Value;
        return DefaultServer;
    }

    /// <summary>
    /// Only says a token is held, not that the server still accepts it.
    /// </summary>
    public bool SignedIn => _token is not null;
    /// <summary>
    /// Null until RefreshAsync succeeds, and cleared again on sign-out or a rejected session.
    /// </summary>
    public CloudMe? Me { get; private set; }

    // ---------- session ----------

    private sealed class Settings
    {
        public string? Server { get; set; }
        public string? Token { get; set; }
    }

    private static CloudClient Load()
    {
        // The address stamped into the build, or the default, is where the server starts.
        var c = new CloudClient { Server = TestServer() };
        try
        {
            if (File.Exists(SettingsPath))
            {
                var s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsPath));
                // A leftover dev address must not point a shipped install at itself.
                if (c.Server is null && (s?.Server ?? "").StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase))
                    s = null;
                c.Server = c.Server ?? s?.Server;
                // The token is sealed to the current Windows user, so a settings file copied to
                // another account fails to unprotect and ends in the catch below as a signed-out
                // session.
                if (!string.IsNullOrEmpty(s?.Token))
                    c._token = Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                        Convert.FromBase64String(s.Token), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
            }
        }
        catch (Exception) { c._token = null; /* a broken store just means signing in again */ }

        c.Server = (c.Server ?? DefaultServer).TrimEnd('/');
        // A local development server is spun up fresh for tests, so its session
        // would be a separate world. The harness keeps one of its own and points
        // the app at it explicitly; never a real server.
        if (new Uri(c.Server).IsLoopback && Environment.GetEnvironmentVariable("WELROVIA_TEST_TOKEN") is { } t)
            c._token = t;
        return c;
    }

    private void Store()
    {
        // A session against a loopback server is never written, and signing out of one leaves the
        // file from a real server as it was.
        if (new Uri(Server).IsLoopback) return; // never let a test session own the install
        var token = _token is null ? null
            : Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
                Encoding.UTF8.GetBytes(_token), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        // Written with default options, not Json, so the names stay "Server" and "Token"; Load
        // reads with default options too, and both sides must change together.
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new Settings { Server = Server, Token = token }));
    }

    // ---------- transport ----------

    private HttpRequestMessage Request(HttpMethod method, string path, object? body = null)
    {
        // The path must begin with "/" and name a place on this server, because the bearer token
        // goes with every request built here.
        var req = new HttpRequestMessage(method, Server + path);
        if (_token is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        // Any non-null body is sent, so new { } goes out as "{}" with a JSON content type rather
        // than as no body.
        if (body is not null) req.Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
        return req;
    }

    private async Task<HttpResponseMessage> Send(HttpRequestMessage request, HttpClient? client = null)
    {
        HttpResponseMessage res;
        // Status 0 stands for no answer at all, from a network failure or a timeout; Era5JsonAsync
        // relies on that to fall back to local data.
        try { res = await (client ?? Http).SendAsync(request); }
        catch (HttpRequestException ex) { throw new CloudException("The WelroVia cloud cannot be reached (" + ex.Message + "). Check the internet connection.", 0); }
        catch (TaskCanceledException) { throw new CloudException("The WelroVia cloud did not answer in time. Try again.", 0); }

        // A successful response goes back open, and the caller disposes it.
        if (res.IsSuccessStatusCode) return res;

        // Stays the HTTP reason phrase when the body is not JSON or has no "error" field.
        var message = res.ReasonPhrase;
        int? current = null; int? movesLeft = null; string? code = null;
        try
        {
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            if (doc.RootElement.TryGetProperty("error", out var e)) message = e.GetString();
            if (doc.RootElement.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String) code = c.GetString();
            // Carried on the exception so that a 409 from PutProjectAsync can say which version
            // the server holds.
            if (doc.RootElement.TryGetProperty("current_version", out var v) && v.ValueKind == JsonValueKind.Number) current = v.GetInt32();
            if (doc.RootElement.TryGetProperty("moves_left", out var m) && m.ValueKind == JsonValueKind.Number) movesLeft = m.GetInt32();
        }
        catch (JsonException) { /* plain-text error */ }

        // A rejected session behind an ordinary screen: the next sign in may well
        // be someone else, so the old one goes before the message is shown.
        if (res.StatusCode == HttpStatusCode.Unauthorized && request.RequestUri!.AbsolutePath != "/v1/auth/verify")
        {
            // Stored straight away, so a restart does not bring the rejected session back.
            _token = null;
            Me = null;
            Store();
        }
        throw new CloudException(message, (int)res.StatusCode, current) { Code = code, MovesLeft = movesLeft };
    }

    private async Task<T> Call<T>(HttpMethod method, string path, object? body = null)
    {
        using var res = await Send(Request(method, path, body));
        // Callers assume a non-null result; a body of "null" would give null here anyway.
        return JsonSerializer.Deserialize<T>(await res.Content.ReadAsStringAsync(), Json)!;
    }

    // ---------- auth ----------

    private static object Target(string phoneOrEmail) =>
        phoneOrEmail.Contains('@') ? new { email = phoneOrEmail.Trim() } : new { phone = phoneOrEmail.Trim() };

    /// <summary>Ask for a code. Returns where it was sent, for the dialog to show.</summary>
    public async Task<(string Channel, string Target)> StartAsync(string phoneOrEmail)
    {
        var j = await Call<JsonElement>(HttpMethod.Post, "/v1/auth/start", Target(phoneOrEmail));
        // GetProperty throws if the server leaves out either field.
        return (j.GetProperty("channel").GetString()!, j.GetProperty("target").GetString()!);
    }

    public async Task<CloudMe> VerifyAsync(string phoneOrEmail, string code, string? name)
    {
        // The same "@" rule as Target picks email or phone; a null name is left out of the body by
        // the Json options.
        var body = phoneOrEmail.Contains('@')
            ? (object)new { email = phoneOrEmail.Trim(), code = code.Trim(), name, device = "WelroVia for Windows" }
            : new { phone = phoneOrEmail.Trim(), code = code.Trim(), name, device = "WelroVia for Windows" };
        var j = await Call<JsonElement>(HttpMethod.Post, "/v1/auth/verify", body);
        // Stored before the profile is fetched, so if RefreshAsync fails the session is still
        // kept.
        _token = j.GetProperty("token").GetString();
        Store();
        return await RefreshAsync();
    }

    public async Task<CloudMe> RefreshAsync()
    {
        Me = await Call<CloudMe>(HttpMethod.Get, "/v1/me");
        return Me;
    }

    public async Task SignOutAsync()
    {
        // The local session is dropped whatever the server says, even when it cannot be reached.
        try { if (_token is not null) await Send(Request(HttpMethod.Post, "/v1/auth/logout")); }
        catch (CloudException) { /* going anyway */ }
        _token = null;
        Me = null;
        Store();
    }

    // ---------- account ----------

    public Task<CloudMe> RenameMeAsync(string name) => Call<CloudMe>(new HttpMethod("PATCH"), "/v1/me", new { name });

    public Task<CloudFarm> CreateFarmAsync(string name, bool acceptTerms) =>
        Call<CloudFarm>(HttpMethod.Post, "/v1/farms", new { name, accept_terms = acceptTerms, terms_version = Legal.TermsDocument.Version });

    public Task<CloudFarm> FarmAsync(string farmId) => Call<CloudFarm>(HttpMethod.Get, "/v1/farms/" + farmId);

    public Task<CloudSite> CreateSiteAsync(string farmId, string name, double? lat = null, double? lon = null) =>
        Call<CloudSite>(HttpMethod.Post, $"/v1/farms/{farmId}/sites", new { name, lat, lon });

    /// <summary>A new site of the farm, placed nowhere yet; its id.</summary>
    public async Task<string> AddSiteAsync(string farmId, string name) => (await CreateSiteAsync(farmId, name)).Id;

    public Task<CloudSite> GetSiteAsync(string siteId) => Call<CloudSite>(HttpMethod.Get, "/v1/sites/" + siteId);

    /// <summary>The sites of a farm the caller sees.</summary>
    public async Task<List<CloudSite>> GetSitesAsync(string farmId) => (await FarmAsync(farmId)).Sites;

    /// <summary>
    /// Keeps the plan as the farm's template: the farm's new sites start from it. Sent as the
    /// project file's own JSON, like PutProjectAsync.
    /// </summary>
    public async Task PutTemplateAsync(string farmId, RevitLandscapePlugin.Core.Project.WelroViaProject project)
    {
        var req = Request(HttpMethod.Put, $"/v1/farms/{farmId}/template");
        req.Content = new StringContent(project.ToJson(), Encoding.UTF8, "application/json");
        using var res = await Send(req);
    }

    /// <summary>
    /// Lays the plan out on a new site: its zones and plants become the site's rows, which the
    /// phones work on. The project itself is saved apart, with PutProjectAsync.
    /// </summary>
    public async Task EstablishAsync(CloudSite site, RevitLandscapePlugin.Core.Project.WelroViaProject project)
    {
        var req = Request(HttpMethod.Post, $"/v1/sites/{site.Id}/establish");
        req.Content = new StringContent(project.ToJson(), Encoding.UTF8, "application/json");
        using var res = await Send(req);
    }

    /// <summary>
    /// A null sites list is left out of the body altogether, not sent as null.
    /// </summary>
    public Task<CloudFarm> InviteAsync(string farmId, string phoneOrEmail, string role, List<string>? sites) =>
        Call<CloudFarm>(HttpMethod.Post, $"/v1/farms/{farmId}/members",
            phoneOrEmail.Contains('@')
                ? new { email = phoneOrEmail.Trim(), role, sites }
                : new { phone = phoneOrEmail.Trim(), role, sites });

    // A body for sites alone must say so; a null value in a member body would be
    // read as a deliberate instruction to take site access away.
    private sealed class SitesBody
    {
        public string Role { get; set; } = "";
        /// <summary>
        /// Overrides the WhenWritingNull default, so Sites = null is sent as
        /// {"role":"x","sites":null}; the anonymous { role } body leaves "sites" out.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)] public List<string>? Sites { get; set; }
    }

    public Task<CloudFarm> UpdateMemberAsync(string farmId, string userId, string role, List<string>? sites, bool setSites) =>
        Call<CloudFarm>(new HttpMethod("PATCH"), $"/v1/farms/{farmId}/members/{userId}",
            setSites ? new SitesBody { Role = role, Sites = sites } : (object)new { role });

    // ---------- cloud site content ----------

    public async Task UploadReportAsync(string siteId, string pdfPath, string title, string kind)
    {
        // Only the title is escaped, so kind must already be safe to put in a URL.
        var req = Request(HttpMethod.Post, $"/v1/sites/{siteId}/reports?title={Uri.EscapeDataString(title)}&kind={kind}");
        // The stream has to stay open until Send finishes reading it; the await using closes it
        // only after the upload.
        await using var file = File.OpenRead(pdfPath);
        req.Content = new StreamContent(file);
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
        await Send(req, UploadHttp);
    }

    public Task<CloudOverview> OverviewAsync(string farmId) => Call<CloudOverview>(HttpMethod.Get, $"/v1/farms/{farmId}/overview");
    public Task RenameSiteAsync(string siteId, string name) => Send(Request(new HttpMethod("PATCH"), "/v1/sites/" + siteId, new { name }));
    public Task SetSiteStatusAsync(string siteId, string status) => Send(Request(HttpMethod.Post, $"/v1/sites/{siteId}/status", new { status }));
    public Task DuplicateSiteAsync(string siteId, string name) => Send(Request(HttpMethod.Post, $"/v1/sites/{siteId}/duplicate", new { name }));
    public Task DeleteSiteAsync(string siteId) => Send(Request(HttpMethod.Delete, "/v1/sites/" + siteId));
    public Task ChooseActiveAsync(string farmId, List<string> siteIds) =>
        Send(Request(HttpMethod.Post, $"/v1/farms/{farmId}/active", new { site_ids = siteIds }));

    // ---------- owners and agreements ----------

    private sealed class OwnerList { public List<CloudOwner> Owners { get; set; } = new(); }

    public async Task<List<CloudOwner>> OwnersAsync(string farmId) =>
        (await Call<OwnerList>(HttpMethod.Get, $"/v1/farms/{farmId}/owners")).Owners;
    public Task<CloudOwnerDetail> OwnerAsync(string farmId, string id) =>
        Call<CloudOwnerDetail>(HttpMethod.Get, $"/v1/farms/{farmId}/owners/{id}");
    /// <summary>
    /// No id creates a new owner; an id updates that one.
    /// </summary>
    public Task<CloudOwner> SaveOwnerAsync(string farmId, string? id, object body) =>
        id is null ? Call<CloudOwner>(HttpMethod.Post, $"/v1/farms/{farmId}/owners", body)
                   : Call<CloudOwner>(new HttpMethod("PATCH"), $"/v1/farms/{farmId}/owners/{id}", body);
    public Task InviteOwnerAsync(string farmId, string id) => Send(Request(HttpMethod.Post, $"/v1/farms/{farmId}/owners/{id}/invite", new { }));
    public Task PauseOwnerAsync(string farmId, string id, bool paused, string? note) =>
        Send(Request(HttpMethod.Post, $"/v1/farms/{farmId}/owners/{id}/pause", new { paused, note }));
    public Task LinkOwnerAsync(string siteId, string ownerId) =>
        Send(Request(HttpMethod.Post, $"/v1/sites/{siteId}/owner", new { owner_id = ownerId ?? string.Empty }));
    public Task MoveOutAsync(string siteId, bool releasePlan) => Send(Request(HttpMethod.Post, $"/v1/sites/{siteId}/move-out", new { release_plan = releasePlan }));

    public Task SaveAgreementAsync(string farmId, string? id, object body) =>
        Send(Request(id is null ? HttpMethod.Post : new HttpMethod("PATCH"), $"/v1/farms/{farmId}/agreements" + (id is null ? string.Empty : $"/{id}"), body));
    public Task CreateInvoiceAsync(string farmId, object body) => Send(Request(HttpMethod.Post, $"/v1/farms/{farmId}/invoices", body));
    public Task SetInvoiceStatusAsync(string farmId, string id, string status) => Send(Request(HttpMethod.Post, $"/v1/farms/{farmId}/invoices/{id}/status", new { status }));
    public Task AddPaymentAsync(string farmId, object body) => Send(Request(HttpMethod.Post, $"/v1/farms/{farmId}/payments", body));
    public Task DeletePaymentAsync(string farmId, string id) => Send(Request(HttpMethod.Delete, $"/v1/farms/{farmId}/payments/{id}"));

    // ---------- reports, brand, plans ----------

    public Task ShareReportAsync(string reportId, bool shared, string? note) => Send(Request(HttpMethod.Post, $"/v1/reports/{reportId}/share", new { shared, note }));

    public Task<CloudBranding> BrandingAsync(string farmId) => Call<CloudBranding>(HttpMethod.Get, $"/v1/farms/{farmId}/branding");
    public Task SaveBrandingAsync(string farmId, object body) => Send(Request(new HttpMethod("PATCH"), $"/v1/farms/{farmId}/branding", body));
    public Task<CloudBillingOverview> BillingAsync(string farmId) => Call<CloudBillingOverview>(HttpMethod.Get, $"/v1/farms/{farmId}/billing");

    // ---------- sensors ----------

    public async Task<List<CloudSensorKey>> SensorKeysAsync(string siteId) =>
        (await Call<CloudSensorKeys>(HttpMethod.Get, $"/v1/sites/{siteId}/sensor-keys")).Keys;
    public Task<CloudSensorKey> CreateSensorKeyAsync(string siteId, string name) => Call<CloudSensorKey>(HttpMethod.Post, $"/v1/sites/{siteId}/sensor-keys", new { name });
    public Task RevokeSensorKeyAsync(string siteId, string keyId) => Send(Request(HttpMethod.Delete, $"/v1/sites/{siteId}/sensor-keys/{keyId}"));
    public Task<CloudSensorPage> SensorReadingsAsync(string siteId, long after) => Call<CloudSensorPage>(HttpMethod.Get, $"/v1/sites/{siteId}/sensor-readings?after={after}");

    /// <summary>The guide to sending sensor readings to a site.</summary>
    public string SensorGuideUrl => Server + "/developers/sensors";

    /// <summary>
    /// The servers' view of an activation: the farm, what can still be done, and
    /// how many of its paid computers may run WelroVia.
    /// </summary>
    public Task<CloudLicence> ActivateLicenceAsync(string farmId, string deviceKey, string deviceName, bool move) =>
        Call<CloudLicence>(HttpMethod.Post, $"/v1/farms/{farmId}/licence",
            new { device_key = deviceKey, device_name = deviceName, move });

    public Task<CloudDevices> DevicesAsync(string farmId) => Call<CloudDevices>(HttpMethod.Get, $"/v1/farms/{farmId}/devices");
    public Task ReleaseDeviceAsync(string farmId, string deviceId) => Send(Request(HttpMethod.Delete, $"/v1/farms/{farmId}/devices/{deviceId}"));

    public Task<CloudPresence> PresenceAsync(string siteId, string deviceName, bool closing = false) =>
        Call<CloudPresence>(HttpMethod.Post, $"/v1/sites/{siteId}/presence", new { device_name = deviceName, closing });

    /// <summary>
    /// ERA5 climate from the shared archive. The server fetches a site once and
    /// keeps it, so most calls are instant; the first one for a given location may
    /// wait on Copernicus, which can take minutes, so the client keeps asking until
    /// it is ready rather than timing out on a true answer.
    /// Null when there is no cloud, and throws with a readable reason otherwise.
    /// </summary>
    public async Task<string?> Era5JsonAsync(double latitude, double longitude)
    {
        if (!SignedIn) return null;
        // Invariant culture keeps "." as the decimal mark in every locale; "0.####" keeps at most
        // four decimals, so 51.123456 becomes "51.1235".
        var path = string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "/v1/climate/era5?lat={0:0.####}&lon={1:0.####}", latitude, longitude);
        // About 20 minutes in all, 10 seconds apart, so at most around 120 tries.
        var until = DateTime.UtcNow.AddMinutes(20);
        while (true)
        {
            try
            {
                using var res = await Send(Request(HttpMethod.Get, path));
                // 202 means the server is still preparing the data; any other success is the
                // finished JSON.
                if (res.StatusCode != HttpStatusCode.Accepted) return await res.Content.ReadAsStringAsync();
            }
            // "era5_off": this server is not set up to serve climate; a signed out
            // session is no asset either. Local ERA5 then is the intended route.
            catch (CloudException ex) when (ex.Code == "era5_off" || ex.Status == 401 || ex.Status == 0)
            { return null; }
            catch (CloudException ex) { throw new InvalidOperationException(ex.Message); }
            // Checked only after a 202, so the last try may start just before the limit and run
            // its own 60 seconds.
            if (DateTime.UtcNow > until)
                throw new InvalidOperationException("Copernicus is still preparing the climate of this site. Try again in a while: it is kept once ready.");
            await Task.Delay(TimeSpan.FromSeconds(10));
        }
    }

    public async Task<string> PortalAsync(string farmId)
    {
        var j = await Call<JsonElement>(HttpMethod.Post, $"/v1/farms/{farmId}/portal", new { });
        return j.GetProperty("url").GetString()!;
    }

    public async Task<string> CheckoutAsync(string farmId, string item)
    {
        var j = await Call<JsonElement>(HttpMethod.Post, $"/v1/farms/{farmId}/checkout",
            new { item, accept_terms = true, terms_version = Legal.TermsDocument.Version });
        return j.GetProperty("url").GetString()!;
    }

    /// <summary>
    /// A protected water health conclusion, already published by the server. The
    /// optional detail tells why it refuses: measurements withheld for privacy,
    /// data still arriving, too few dates, or nothing published at all.
    /// </summary>
    public Task<CloudHealth> HealthAsync(string siteId) => Call<CloudHealth>(HttpMethod.Get, $"/v1/sites/{siteId}/health");

    /// <summary>Acknowledge an alert with a note.</summary>
    public async Task InspectAlertAsync(string siteId, string alertId, string title, string note) =>
        await Send(Request(HttpMethod.Post, $"/v1/sites/{siteId}/health/alerts/{alertId}/inspect",
            new { title, note }));

    /// <summary>Dismiss one alert.</summary>
    public async Task DismissAlertAsync(string siteId, string alertId) =>
        await Send(Request(HttpMethod.Post, $"/v1/sites/{siteId}/health/alerts/{alertId}/dismiss", new { }));

    /// <summary>
    /// Ask for a conclusion to be written. The returned status says what the
    /// server actually did.
    /// </summary>
    public async Task<string> RefreshHealthAsync(string siteId) =>
        (await Call<CloudHealthRefresh>(HttpMethod.Post, $"/v1/sites/{siteId}/health/refresh", new { })).Status;

    // ---------- trace publication ----------

    public async Task<string> PublishTraceAsync(string siteId, RevitLandscapePlugin.Core.Management.TraceLot lot) =>
        (await Call<CloudTraceUrl>(HttpMethod.Post, $"/v1/sites/{siteId}/trace", lot)).Url;

    public async Task<List<CloudTraceLot>> TraceListAsync(string siteId) =>
        (await Call<CloudTraceList>(HttpMethod.Get, $"/v1/sites/{siteId}/trace")).Lots;

    /// <summary>
    /// Escaped so the lot name stays a single path segment even when it holds a "/".
    /// </summary>
    public Task UnpublishTraceAsync(string siteId, string lot) =>
        Send(Request(HttpMethod.Delete, $"/v1/sites/{siteId}/trace/{Uri.EscapeDataString(lot)}"));

    /// <summary>
    /// Hand the farm to a member. The server already refuses anyone else, so a
    /// refusal here is normal and worth showing as it stands.
    /// </summary>
    public Task<CloudFarm> TransferFarmAsync(string farmId, string userId) =>
        Call<CloudFarm>(HttpMethod.Post, $"/v1/farms/{farmId}/transfer", new { user_id = userId });

    /// <summary>Remove a member from the farm.</summary>
    public async Task RemoveMemberAsync(string farmId, string userId) =>
        await Send(Request(HttpMethod.Delete, $"/v1/farms/{farmId}/members/{userId}"));

    /// <summary>Cancel an invite that nobody has opened yet.</summary>
    public Task<CloudFarm> CancelInviteAsync(string farmId, string inviteId) =>
        Call<CloudFarm>(HttpMethod.Delete, $"/v1/farms/{farmId}/invites/{inviteId}");

    /// <summary>
    /// The whole project as the cloud holds it, with its current version. A site
    /// never pushed has version 0 and no body: its data is already rows on the
    /// server, and the change feed below is what keeps it current.
    /// </summary>
    public async Task<(string? Json, int Version)> GetProjectAsync(string siteId)
    {
        using var res = await Send(Request(HttpMethod.Get, $"/v1/sites/{siteId}/project"));
        // A missing header counts as version 0; a header that is not a number makes int.Parse
        // throw.
        var version = int.Parse(res.Headers.TryGetValues("x-project-version", out var v) ? (v.FirstOrDefault() ?? "0") : "0");
        // For version 0 the body may be empty, and the caller then gets an empty string.
        return (await res.Content.ReadAsStringAsync(), version);
    }

    /// <summary>
    /// Save the project, conditional on the version the caller last read.
    /// 409 when it has moved on; <see cref="CloudException.CurrentVersion"/> says to what.
    /// </summary>
    public async Task<int> PutProjectAsync(string siteId, int baseVersion, string json)
    {
        var req = Request(HttpMethod.Put, $"/v1/sites/{siteId}/project");
        // A bare number is not a valid entity tag, so the header is added without validation.
        req.Headers.TryAddWithoutValidation("If-Match", baseVersion.ToString(System.Globalization.CultureInfo.InvariantCulture));
        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using var res = await Send(req);
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
        // The new version, for the caller to pass as baseVersion next time.
        return doc.RootElement.GetProperty("version").GetInt32();
    }

    public Task<CloudPlantPage> PlantAsync(string siteId, int plantId) =>
        Call<CloudPlantPage>(HttpMethod.Get, $"/v1/sites/{siteId}/plants/{plantId}");

    /// <summary>
    /// One field visit, a disease, a product use, written to the site's records.
    /// </summary>
    public async Task SaveRecordAsync(string siteId, int? plantId, string type, string date,
                                      Dictionary<string, object?> data, string? zoneId = null)
    {
        // Every call makes a fresh record id, so sending the same visit twice stores two records.
        await Send(Request(HttpMethod.Post, $"/v1/sites/{siteId}/records", new
        {
            items = new[]
            {
                new { id = Guid.NewGuid().ToString(), plant_id = plantId, zone_id = zoneId, type, date, data },
            },
        }));
    }

    /// <summary>
    /// Records laid on one parcel of a site. The parcel id is what is stable, the
    /// name is not.
    /// </summary>
    public async Task<List<CloudRecord>> ParcelRecordsAsync(string siteId, string parcelId) =>
        (await Call<RecordList>(HttpMethod.Get, $"/v1/sites/{siteId}/records?zone_id={Uri.EscapeDataString(parcelId)}")).Records;

    private sealed class RecordList { public List<CloudRecord> Records { get; set; } = new(); }

    /// <summary>
    /// Records the farm added or changed since <paramref name="since"/>, with the
    /// moment the cloud gave them. Hand that moment back next time.
    /// </summary>
    public async Task<(List<CloudRecord> Records, string? ServerTime)> RecordsSinceAsync(string siteId, string? since)
    {
        // With no moment yet, everything since 1970 comes back, that is the whole history.
        var j = await Call<RecordSince>(HttpMethod.Get, $"/v1/sites/{siteId}/records?since={Uri.EscapeDataString(since ?? "1970-01-01")}");
        return (j.Records, j.ServerTime);
    }

    private sealed class RecordSince { public List<CloudRecord> Records { get; set; } = new(); public string? ServerTime { get; set; } }

    private sealed class TaskList { public List<CloudTask> Tasks { get; set; } = new(); }

    // The farm's people and the hours they keep.
    private sealed class PeopleList { public List<CloudPerson> People { get; set; } = new(); }
    public async Task<List<CloudPerson>> PeopleAsync(string farmId) =>
        (await Call<PeopleList>(HttpMethod.Get, $"/v1/farms/{farmId}/people")).People;
    /// <summary>
    /// Materialised once, so the serializer sees a plain array.
    /// </summary>
    public async Task SavePeopleAsync(string farmId, IEnumerable<object> people) =>
        await Send(Request(HttpMethod.Post, $"/v1/farms/{farmId}/people", new { items = people.ToArray() }));

    private sealed class WorkList { public List<CloudWork> Work { get; set; } = new(); }
    public async Task<List<CloudWork>> WorkSinceAsync(string siteId, DateTime fromUtc) =>
        (await Call<WorkList>(HttpMethod.Get, $"/v1/sites/{siteId}/work?from=" +
            Uri.EscapeDataString(fromUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture)))).Work;
    public async Task SaveWorkAsync(string siteId, object work) => await Send(Request(HttpMethod.Post, $"/v1/sites/{siteId}/work", work));

    public async Task SaveRecordsAsync(string siteId, IEnumerable<object> records)
    {
        await Send(Request(HttpMethod.Post, $"/v1/sites/{siteId}/records", new { items = records.ToArray() }));
    }

    private sealed class MoveList { public List<CloudMove> Moves { get; set; } = new(); }

    public async Task<List<CloudTask>> AllTasksAsync(string siteId) =>
        (await Call<TaskList>(HttpMethod.Get, $"/v1/sites/{siteId}/tasks?since=1970-01-01")).Tasks;

    public async Task<List<CloudMove>> MovesSinceAsync(string farmId, string? since) =>
        (await Call<MoveList>(HttpMethod.Get, $"/v1/farms/{farmId}/moves?since=" + Uri.EscapeDataString(since ?? "1970-01-01"))).Moves;

    public async Task SaveTasksAsync(string siteId, IEnumerable<object> tasks) =>
        await Send(Request(HttpMethod.Post, $"/v1/sites/{siteId}/tasks", new { items = tasks.ToArray() }));
    public async Task SaveItemAsync(string farmId, object item) => await Send(Request(HttpMethod.Post, $"/v1/farms/{farmId}/inventory", item));
    public async Task DeleteRecordAsync(string siteId, string recordId) =>
        await Send(Request(HttpMethod.Delete, $"/v1/sites/{siteId}/records/{recordId}"));

    /// <summary>
    /// A photo, raw bytes rather than multipart: the cloud stores the file where it
    /// arrives and the desktop already has one in hand from the chooser.
    /// </summary>
    public async Task<CloudPhoto> AddPhotoAsync(string siteId, int? plantId, string file, string? caption)
    {
        var ext = Path.GetExtension(file).ToLowerInvariant();
        // Any extension not listed here is labelled image/jpeg.
        var mime = ext == ".png" ? "image/png" : ext == ".webp" ? "image/webp" : ext == ".heic" ? "image/heic" : "image/jpeg";
        // The moment the picture was taken is taken from the file itself, so the
        // cloud can keep it beside the date the picture arrived on.
        var qs = $"?id={Guid.NewGuid()}" + (plantId is null ? string.Empty : $"&plant_id={plantId}")
            + (string.IsNullOrWhiteSpace(caption) ? string.Empty : "&caption=" + Uri.EscapeDataString(caption))
            + "&taken_at=" + Uri.EscapeDataString(File.GetLastWriteTime(file).ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
        var req = Request(HttpMethod.Post, $"/v1/sites/{siteId}/photos{qs}");
        // The whole file is read into memory before sending.
        req.Content = new ByteArrayContent(File.ReadAllBytes(file));
        req.Content.Headers.ContentType = new MediaTypeHeaderValue(mime);
        using var res = await Send(req);
        return JsonSerializer.Deserialize<CloudPhoto>(await res.Content.ReadAsStringAsync(), Json)!;
    }

    private sealed class PhotoList { public List<CloudPhoto> Photos { get; set; } = new(); }

    public async Task<List<CloudPhoto>> PhotosAsync(string siteId, string? recordId = null) =>
        (await Call<PhotoList>(HttpMethod.Get, $"/v1/sites/{siteId}/photos" + (recordId is null ? string.Empty : "?record_id=" + Uri.EscapeDataString(recordId)))).Photos;

    public async Task<byte[]> PhotoBytesAsync(string url) =>
        await (await Send(Request(HttpMethod.Get, url))).Content.ReadAsByteArrayAsync();
}
