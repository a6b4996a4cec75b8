// Stand-in for the WelroVia cloud server, which can't be had here: a small in-memory server that
// answers every path the desktop's CloudClient, Licence, MapTiles and TestAccess call, with the
// same JSON names (snake_case), so the program and its tests run against this machine.
// - Sign-in is a plain stand-in: /v1/auth/start prints a code on this server's console, and
//   /v1/auth/verify with that code gives a session token; WELROVIA_TEST_TOKEN, when set, is a
//   session from the start; WELROVIA_TEST_CODE, "<account>=<code>" pairs separated by ';' when
//   set, names codes those accounts (a number or an email) may always sign in with (the self
//   test's: +21699000001=246810;sync-owner@example.test=246810).
// - The licence endpoint always refuses (no seat); checkout and the billing portal answer unpaid;
//   the ERA5 climate archive answers "era5_off"; no satellite service stands behind /health.
// - Farms, sites, members, clients and their books, projects (a version each, 409 on a stale
//   If-Match), records, tasks, work, photos, trace lots, sensor keys and readings, presence: all
//   kept in memory until the process ends.
// Start: dotnet run --project stubs/WelroViaCloud --urls http://127.0.0.1:5199
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using WelroViaCloud;

// Builds one ASP.NET Core minimal-API app whose whole state sits in the single Cloud object S;
// handlers that take a body read it before entering lock (S), then do all their reading and
// changing of S under that lock. Open paths come first. Paths in the /v1 group pass a filter that
// turns the Bearer token into a User and keeps it in HttpContext.Items, where Me reads it back.
// FarmFor and SiteFor then give the farm or site with the caller's role, so one the caller cannot
// see answers 404, while a role that falls short mostly answers 403 through Denied.
var builder = WebApplication.CreateBuilder(args);
// Only the start, warnings and the printed sign-in codes: no line per request.
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
    o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
});
var app = builder.Build();
var S = new Cloud();
// The test harness's own session: the program on this machine sends WELROVIA_TEST_TOKEN as its
// token (CloudClient, loopback servers only), so the same variable opens that session here.
if (Environment.GetEnvironmentVariable("WELROVIA_TEST_TOKEN") is { Length: > 0 } testToken)
{
    var tester = new User { Name = "Test account", Email = "test@welrovia.test" };
    S.Users.Add(tester);
    S.Sessions[testToken] = tester.Id;
}
// The accounts that may sign in with a fixed code, and their codes: only when named at the start.
var fixedCodes = Environment.GetEnvironmentVariable("WELROVIA_TEST_CODE")?.Split(';').Select(pair => pair.Split('='));
// The key licences would be checked with; this stand-in never signs one.
var licenceKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

IResult Fail(int status, string error, string? code = null) => Results.Json(new { Error = error, Code = code }, statusCode: status);
IResult Denied() => Fail(403, "Your role on this farm does not allow this.");
IResult Missing(string what) => Fail(404, what + " not found.");
DateTime Today() => DateTime.UtcNow.Date;

static async Task<JsonObject> Body(HttpRequest r)
{
    try { return JsonNode.Parse(await new StreamReader(r.Body).ReadToEndAsync()) as JsonObject ?? new JsonObject(); }
    catch (JsonException) { return new JsonObject(); }
}
static string? Str(JsonObject b, string key) => b[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
static double? Num(JsonObject b, string key) => b[key] is JsonValue v && v.TryGetValue<double>(out var d) ? d : null;
static bool? Flag(JsonObject b, string key) => b[key] is JsonValue v && v.TryGetValue<bool>(out var x) ? x : null;
static List<string>? Strings(JsonObject b, string key) => (b[key] as JsonArray)?.Select(n => n?.ToString() ?? "").ToList();
static User Me(HttpContext c) => (User)c.Items["user"]!;
static string Target(JsonObject b) => Str(b, "email")?.Trim().ToLowerInvariant() ?? (Str(b, "phone") ?? "").Replace(" ", "");

// ---------------------------------------------------------------- views, as CloudClient reads them

object UserView(User u) => new { u.Id, u.Name, u.Display, u.Phone, u.Email };
object SiteView(Site s, string? role) => new
{
    s.Id, s.Name, s.FarmId, Role = role, s.Status, ProjectVersion = s.Version,
    ProjectUpdatedAt = s.ProjectAt is { } t ? Cloud.Iso(t) : null, s.Latitude, s.Longitude,
};
object FarmView(Farm f, User u)
{
    var role = Cloud.RoleOf(f, u);
    var team = Cloud.Manages(role);
    return new
    {
        f.Id, f.Name, Role = role, Locked = false,
        Sites = S.Sites.Where(s => s.FarmId == f.Id && S.Sees(u, s)).Select(s => SiteView(s, role)).ToList(),
        Members = team ? f.Members.Select(m => (m, u: S.UserById(m.UserId)))
            .Select(x => new { Id = x.m.UserId, x.u?.Name, x.u?.Phone, x.u?.Email, x.m.Role, x.m.Sites }).ToList() : null,
        Invites = team ? f.Invites.Select(i => new { i.Id, i.Target, i.Role }).ToList() : null,
    };
}
object MeView(User u) => new { User = UserView(u), Farms = S.Farms.Where(f => Cloud.RoleOf(f, u) != null).Select(f => FarmView(f, u)).ToList() };

// The farm and the caller's role in it; null farm when the caller is not a member.
(Farm? Farm, string? Role) FarmFor(User u, string id)
{
    var f = S.Farm(id);
    var role = f == null ? null : Cloud.RoleOf(f, u);
    return role == null ? (null, null) : (f, role);
}
(Site? Site, Farm? Farm, string? Role) SiteFor(User u, string id)
{
    var s = S.Site(id);
    if (s == null || !S.Sees(u, s)) return (null, null, null);
    var f = S.Farm(s.FarmId)!;
    return (s, f, Cloud.RoleOf(f, u));
}

// ---------------------------------------------------------------- open paths

app.MapGet("/health", () => "ok");
app.MapGet("/v1/maps/config", () => Results.Json(new Dictionary<string, object>
{
    // No licensed imagery behind the stand-in: the public endpoints the program starts with.
    ["licensed"] = false,
    ["imagery"] = "https://server.arcgisonline.com/ArcGIS/rest/services/World_Imagery/MapServer/tile/{z}/{y}/{x}?blankTile=false",
    ["imageryMaxZoom"] = 19,
    ["imageryAttribution"] = "Imagery © Esri, Maxar, Earthstar Geographics",
    ["streets"] = "https://tile.openstreetmap.org/{z}/{x}/{y}.png",
    ["streetsTileSize"] = 256,
    ["streetsMaxZoom"] = 19,
    ["streetsAttribution"] = "© OpenStreetMap contributors",
}));
app.MapGet("/v1/licence/public-key", () => Results.Text(licenceKey.ExportSubjectPublicKeyInfoPem(), "application/x-pem-file"));
app.MapGet("/developers/sensors", () => Results.Text(
    "Send readings with the key a farm gave you: POST /v1/readings, header X-Sensor-Key: <key>, body " +
    "{\"readings\":[{\"device\":\"probe-1\",\"kind\":\"soil_moisture\",\"depth_cm\":30,\"t\":\"2026-05-01T06:00\",\"value\":23.5}]}\n"));

app.MapPost("/v1/auth/start", async (HttpRequest r) =>
{
    var b = await Body(r);
    var target = Target(b);
    if (target.Length == 0) return Fail(400, "Give a phone number with its country code, or an email address.");
    var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("000000", CultureInfo.InvariantCulture);
    lock (S) S.Codes[target] = (code, DateTime.UtcNow.AddMinutes(10));
    Console.WriteLine($"sign-in code for {target}: {code}");
    return Results.Json(new { Channel = target.Contains('@') ? "email" : "whatsapp", Target = target });
});

app.MapPost("/v1/auth/verify", async (HttpRequest r) =>
{
    var b = await Body(r);
    var target = Target(b);
    lock (S)
    {
        bool named = fixedCodes?.Any(f => f is [var account, var code] && account == target && code == Str(b, "code")) == true;
        if (!named && (!S.Codes.TryGetValue(target, out var sent) || sent.Until < DateTime.UtcNow || sent.Code != Str(b, "code")))
            return Fail(401, "The code is not right or has run out. Ask for a new one.", "bad_code");
        S.Codes.Remove(target);
        var u = S.Users.FirstOrDefault(x => x.Is(target));
        if (u == null)
        {
            u = target.Contains('@') ? new User { Email = target } : new User { Phone = target };
            S.Users.Add(u);
        }
        u.Name ??= Str(b, "name");
        S.TakeInvites(u);
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        S.Sessions[token] = u.Id;
        return Results.Json(new { Token = token, User = UserView(u) });
    }
});

// The public page of a published lot, the address its QR code holds.
app.MapGet("/t/{siteId}/{lot}", (string siteId, string lot) =>
{
    // Routing leaves an escaped "/" of the lot's name escaped.
    lot = Uri.UnescapeDataString(lot);
    lock (S)
    {
        if (S.Site(siteId)?.Lots.TryGetValue(lot, out var t) != true) return Missing("Lot");
        t!.Views++;
        var html = new StringBuilder("<!doctype html><html><head><meta charset='utf-8'><title>")
            .Append(WebUtility.HtmlEncode(lot)).Append("</title></head><body><dl>");
        void Add(string name, JsonNode? value)
        {
            if (value is JsonArray list) { foreach (var x in list) Add(name, x); return; }
            if (value is JsonObject o) { foreach (var (k, v) in o) Add(k, v); return; }
            html.Append("<dt>").Append(WebUtility.HtmlEncode(name)).Append("</dt><dd>")
                .Append(WebUtility.HtmlEncode(value?.ToString() ?? "")).Append("</dd>");
        }
        foreach (var (k, v) in t.Json) Add(k, v);
        return Results.Content(html.Append("</dl></body></html>").ToString(), "text/html; charset=utf-8");
    }
});

// A sensor app sending readings with the key a farm gave it.
app.MapPost("/v1/readings", async (HttpRequest r) =>
{
    var b = await Body(r);
    var key = r.Headers["X-Sensor-Key"].ToString();
    lock (S)
    {
        var site = S.Sites.FirstOrDefault(s => s.Keys.Any(k => k.Key == key && !k.Revoked));
        if (site == null || key.Length == 0) return Fail(401, "Unknown or stopped key.");
        var k = site.Keys.First(x => x.Key == key);
        var n = 0;
        foreach (var x in (b["readings"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            if (Num(x, "value") is not { } value || Str(x, "t") is not { } t) continue;
            site.Readings.Add(new Reading
            {
                Rev = ++S.SensorRev, Source = Str(x, "source") ?? k.Name, Device = Str(x, "device"),
                Kind = Str(x, "kind"), DepthCm = Num(x, "depth_cm"), T = t, Value = value,
            });
            n++;
        }
        k.Readings += n;
        k.LastUsedAt = DateTime.UtcNow;
        return Results.Json(new { Accepted = n });
    }
});

// ---------------------------------------------------------------- signed-in paths

var api = app.MapGroup("/v1").AddEndpointFilter(async (ctx, next) =>
{
    var auth = ctx.HttpContext.Request.Headers.Authorization.ToString();
    User? u = null;
    lock (S)
        if (auth.StartsWith("Bearer ", StringComparison.Ordinal) && S.Sessions.TryGetValue(auth[7..], out var id))
            u = S.UserById(id);
    if (u == null) return Fail(401, "Sign in again: the session has ended.");
    ctx.HttpContext.Items["user"] = u;
    return await next(ctx);
});

api.MapPost("/auth/logout", (HttpContext c) =>
{
    lock (S) S.Sessions.Remove(c.Request.Headers.Authorization.ToString()[7..]);
    return Results.Json(new { });
});
api.MapGet("/me", (HttpContext c) => { lock (S) return Results.Json(MeView(Me(c))); });
api.MapPatch("/me", async (HttpContext c) =>
{
    var b = await Body(c.Request);
    lock (S)
    {
        if (Str(b, "name") is { Length: > 0 } name) Me(c).Name = name.Trim();
        return Results.Json(MeView(Me(c)));
    }
});

// ---------- farms, sites, team

api.MapPost("/farms", async (HttpContext c) =>
{
    var b = await Body(c.Request);
    if (Flag(b, "accept_terms") != true) return Fail(400, "Accept the terms of use to make a farm.", "terms");
    if (Str(b, "name") is not { Length: > 0 } name) return Fail(400, "Give the farm a name.");
    lock (S)
    {
        var f = new Farm { Name = name.Trim(), BrandName = name.Trim() };
        f.Members.Add(new Member { UserId = Me(c).Id, Role = "owner" });
        S.Farms.Add(f);
        return Results.Json(FarmView(f, Me(c)));
    }
});
api.MapGet("/farms/{id}", (HttpContext c, string id) =>
{
    lock (S) return FarmFor(Me(c), id) is ({ } f, _) ? Results.Json(FarmView(f, Me(c))) : Missing("Farm");
});
api.MapPost("/farms/{id}/sites", async (HttpContext c, string id) =>
{
    var b = await Body(c.Request);
    lock (S)
    {
        var (f, role) = FarmFor(Me(c), id);
        if (f == null) return Missing("Farm");
        if (!Cloud.Manages(role)) return Denied();
        if (Str(b, "name") is not { Length: > 0 } name) return Fail(400, "Give the site a name.");
        var s = new Site { FarmId = f.Id, Name = name.Trim(), Latitude = Num(b, "lat"), Longitude = Num(b, "lon") };
        S.Sites.Add(s);
        return Results.Json(SiteView(s, role));
    }
});
api.MapPost("/farms/{id}/members", async (HttpContext c, string id) =>
{
    var b = await Body(c.Request);
    lock (S)
    {
        var (f, role) = FarmFor(Me(c), id);
        if (f == null) return Missing("Farm");
        var give = Str(b, "role") ?? "worker";
        if (!Cloud.Manages(role) || give == "owner" || (give == "manager" && role != "owner")) return Denied();
        var target = Target(b);
        if (target.Length == 0) return Fail(400, "Give the phone number or the email address.");
        var sites = Strings(b, "sites");
        var known = S.Users.FirstOrDefault(u => u.Is(target));
        if (known != null && Cloud.RoleOf(f, known) == null) f.Members.Add(new Member { UserId = known.Id, Role = give, Sites = sites });
        else if (known == null && f.Invites.All(i => i.Target != target)) f.Invites.Add(new Invite { Target = target, Role = give, Sites = sites });
        return Results.Json(FarmView(f, Me(c)));
    }
});
api.MapPatch("/farms/{id}/members/{userId}", async (HttpContext c, string id, string userId) =>
{
    var b = await Body(c.Request);
    lock (S)
    {
        var (f, role) = FarmFor(Me(c), id);
        if (f == null) return Missing("Farm");
        var m = f.Members.FirstOrDefault(x => x.UserId == userId);
        if (m == null) return Missing("Member");
        var give = Str(b, "role") ?? m.Role;
        // The owner changes anyone else; a manager only those below manager, never to manager.
        if (!Cloud.Manages(role) || m.Role == "owner" || give == "owner"
            || (role == "manager" && (m.Role == "manager" || give == "manager"))) return Denied();
        m.Role = give;
        if (b.ContainsKey("sites")) m.Sites = Strings(b, "sites");
        return Results.Json(FarmView(f, Me(c)));
    }
});
api.MapDelete("/farms/{id}/members/{userId}", (HttpContext c, string id, string userId) =>
{
    lock (S)
    {
        var (f, role) = FarmFor(Me(c), id);
        if (f == null) return Missing("Farm");
        var m = f.Members.FirstOrDefault(x => x.UserId == userId);
        if (m == null) return Missing("Member");
        var leaving = userId == Me(c).Id;
        if (m.Role == "owner") return Fail(409, "The owner hands the farm over before leaving it.");
        if (!leaving && (!Cloud.Manages(role) || (role == "manager" && m.Role == "manager"))) return Denied();
        f.Members.Remove(m);
        return Results.Json(new { });
    }
});
api.MapDelete("/farms/{id}/invites/{inviteId}", (HttpContext c, string id, string inviteId) =>
{
    lock (S)
    {
        var (f, role) = FarmFor(Me(c), id);
        if (f == null) return Missing("Farm");
        if (!Cloud.Manages(role)) return Denied();
        f.Invites.RemoveAll(i => i.Id == inviteId);
        return Results.Json(FarmView(f, Me(c)));
    }
});
api.MapPost("/farms/{id}/transfer", async (HttpContext c, string id) =>
{
    var b = await Body(c.Request);
    lock (S)
    {
        var (f, role) = FarmFor(Me(c), id);
        if (f == null) return Missing("Farm");
        if (role != "owner") return Denied();
        var heir = f.Members.FirstOrDefault(m => m.UserId == Str(b, "user_id") && m.Role != "owner");
        if (heir == null) return Missing("Member");
        f.Members.First(m => m.UserId == Me(c).Id).Role = "manager";
        heir.Role = "owner";
        heir.Sites = null;
        return Results.Json(FarmView(f, Me(c)));
    }
});
api.MapPut("/farms/{id}/template", async (HttpContext c, string id) =>
{
    var json = await new StreamReader(c.Request.Body).ReadToEndAsync();
    lock (S)
    {
        var (f, role) = FarmFor(Me(c), id);
        if (f == null) return Missing("Farm");
        if (!Cloud.Manages(role)) return Denied();
        f.Template = json;
        return Results.Json(new { });
    }
});
api.MapGet("/farms/{id}/overview", (HttpContext c, string id) =>
{
    lock (S)
    {
        var (f, role) = FarmFor(Me(c), id);
        if (f == null) return Missing("Farm");
        if (!Cloud.Manages(role)) return Denied();
        var today = Today();
        S.Bill(f, today);
        var sites = S.Sites.Where(s => s.FarmId == f.Id).ToList();
        return Results.Json(new
        {
            f.Id, f.Name, Role = role,
            Sites = sites.Select(s =>
            {
                var open = s.Tasks.Values.Where(t => t.Json["deleted"]?.GetValue<bool>() != true && Str(t.Json, "status") != "done").ToList();
                var owner = f.Owners.FirstOrDefault(o => o.Id == s.OwnerId);
                var books = owner == null ? null : f.Invoices.Where(i => i.OwnerId == owner.Id && i.Counts).ToList();
                var last = s.Records.Values.Concat(s.Tasks.Values).Select(i => (DateTime?)i.At).Append(s.ProjectAt).Max();
                return new
                {
                    s.Id, s.Name, s.Status, ProjectVersion = s.Version, s.Latitude, s.Longitude, s.Slots,
                    OpenTasks = open.Count,
                    LateTasks = open.Count(t => Str(t.Json, "due_date") is { } d && Cloud.Date(d) < today),
                    LastActivity = last is { } l ? Cloud.Iso(l) : null,
                    OwnerId = owner?.Id, OwnerName = owner?.FullName, Paused = owner?.PausedAt != null,
                    PayStatus = books == null ? null
                        : books.Any(i => i.Status(today) == "overdue") ? "overdue" : books.Any(i => i.Due > 0) ? "due" : "paid",
                };
            }).ToList(),
            // No plan is bought on the stand-in: the free plan, with nothing enforced.
            Entitlements = new
            {
                Plan = "free", NeedsChoice = false, Enforced = false,
                Usage = new
                {
                    ActiveFarms = sites.Count(s => s.Status != "archived"),
                    Slots = sites.Where(s => s.Status != "archived").Sum(s => s.Slots),
                    MobileAccounts = f.Members.Count(m => m.Role != "owner"),
                },
            },
        });
    }
});
api.MapPost("/farms/{id}/active", async (HttpContext c, string id) =>
{
    var b = await Body(c.Request);
    lock (S)
    {
        var (f, role) = FarmFor(Me(c), id);
        if (f == null) return Missing("Farm");
        if (!Cloud.Manages(role)) return Denied();
        var keep = Strings(b, "site_ids") ?? new();
        foreach (var s in S.Sites.Where(s => s.FarmId == f.Id && s.Status != "archived" && !keep.Contains(s.Id))) s.Status = "archived";
        return Results.Json(new { });
    }
});

api.MapGet("/sites/{id}", (HttpContext c, string id) =>
{
    lock (S) return SiteFor(Me(c), id) is ({ } s, _, var role) ? Results.Json(SiteView(s, role)) : Missing("Site");
});
api.MapPatch("/sites/{id}", async (HttpContext c, string id) =>
{
    var b = await Body(c.Request);
    lock (S)
    {
        var (s, _, role) = SiteFor(Me(c), id);
        if (s == null) return Missing("Site");
        if (!Cloud.Manages(role)) return Denied();
        if (Str(b, "name") is { Length: > 0 } name) s.Name = name.Trim();
        return Results.Json(SiteView(s, role));
    }
});
api.MapDelete("/sites/{id}", (HttpContext c, string id) =>
{
    lock (S)
    {
        var (s, _, role) = SiteFor(Me(c), id);
        if (s == null) return Missing("Site");
        if (role != "owner") return Denied();
        if (s.Status != "archived") return Fail(409, "Archive the farm before deleting it.");
        S.Sites.Remove(s);
        return Results.Json(new { });
    }
});
api.MapPost("/sites/{id}/status", async (HttpContext c, string id) =>
{
    var b = await Body(c.Request);
    lock (S)
    {
        var (s, _, role) = SiteFor(Me(c), id);
        if (s == null) return Missing("Site");
        if (!Cloud.Manages(role)) return Denied();
        if (Str(b, "status") is not ("active" or "draft" or "archived")) return Fail(400, "Unknown status.");
        s.Status = Str(b, "status")!;
        return Results.Json(SiteView(s, role));
    }
});
api.MapPost("/sites/{id}/duplicate", async (HttpContext c, string id) =>
{
    var b = await Body(c.Request);
    lock (S)
    {
        var (s, _, role) = SiteFor(Me(c), id);
        if (s == null) return Missing("Site");
        if (!Cloud.Manages(role)) return Denied();
        var copy = new Site
        {
            FarmId = s.FarmId, Name = Str(b, "name") ?? s.Name + " (copy)", Latitude = s.Latitude, Longitude = s.Longitude,
            Project = s.Project, Version = s.Project == null ? 0 : 1, ProjectAt = s.Project == null ? null : DateTime.UtcNow,
        };
        S.Sites.Add(copy);
        return Results.Json(SiteView(copy, role));
    }
});
api.MapPost("/sites/{id}/establish", async (HttpContext c, string id) =>
{
    var b = await Body(c.Request);
    lock (S)
    {
        var (s, _, role) = SiteFor(Me(c), id);
        if (s == null) return Missing("Site");
        if (!Cloud.Manages(role)) return Denied();
        s.Established = b.ToJsonString();
        int Count(string name) => b.FirstOrDefault(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)).Value is JsonArray a ? a.Count : 0;
        return Results.Json(new { Zones = Count("zones"), Plants = Count("plants") });
    }
});

// ---------- the project, one version after another

api.MapGet("/sites/{id}/project", (HttpContext c, string id) =>
{
    lock (S)
    {
        var (s, _, _) = SiteFor(Me(c), id);
        if (s == null) return Missing("Site");
        c.Response.Headers["x-project-version"] = s.Version.ToString(CultureInfo.InvariantCulture);
        return Results.Text(s.Project ?? "", "application/json");
    }
});
api.MapPut("/sites/{id}/project", async (HttpContext c, string id) =>
{
    var json = await new StreamReader(c.Request.Body).ReadToEndAsync();
    lock (S)
    {
        var (s, _, role) = SiteFor(Me(c), id);
        if (s == null) return Missing("Site");
        if (!Cloud.Manages(role)) return Denied();
        if (s.Status == "archived") return Fail(403, "This farm is archived: restore it in My Farms to change it.", "archived");
        // A base version below 0 saves over whatever is there.
        if (!int.TryParse(c.Request.Headers.IfMatch.ToString().Trim('"'), NumberStyles.Integer, CultureInfo.InvariantCulture, out var based))
            return Fail(428, "The version this save is based on is missing (If-Match).");
        if (based >= 0 && based != s.Version)
            return Results.Json(new { Error = $"Someone saved this site since: it is at version {s.Version}.", CurrentVersion = s.Version }, statusCode: 409);
        s.Project = json;
        s.Version++;
        s.ProjectAt = DateTime.UtcNow;
        return Results.Json(new { s.Version });
    }
});

// ---------- records, tasks, work, people, stock

IResult Upsert(Dictionary<string, Item> into, JsonArray? items, User by, bool authored)
{
    var now = DateTime.UtcNow;
    foreach (var x in (items ?? new JsonArray()).OfType<JsonObject>())
    {
        var id = Str(x, "id") ?? Cloud.NewId();
        if (!into.TryGetValue(id, out var item)) into[id] = item = new Item { Json = new JsonObject { ["id"] = id } };
        foreach (var (k, v) in x) item.Json[k] = v?.DeepClone();
        if (authored && !x.ContainsKey("author")) { item.Json["author"] = by.Display; item.Json["author_id"] = by.Id; }
        item.Json["updated_at"] = Cloud.Iso(now);
        item.At = now;
    }
    return Results.Json(new { Saved = items?.Count ?? 0 });
}

api.MapPost("/sites/{id}/records", async (HttpContext c, string id) =>
{
    var b = await Body(c.Request);
    lock (S)
    {
        var (s, _, role) = SiteFor(Me(c), id);
        if (s == null) return Missing("Site");
        return Cloud.Writes(role) ? Upsert(s.Records, b["items"] as JsonArray, Me(c), true) : Denied();
    }
});
api.MapGet("/sites/{id}/records", (HttpContext c, string id, string? zone_id, string? since) =>
{
    lock (S)
    {
        var (s, _, _) = SiteFor(Me(c), id);
        if (s == null) return Missing("Site");
        if (since != null)
        {
            var from = Cloud.Date(since);
            return Results.Json(new { Records = s.Records.Values.Where(r => r.At > from).OrderBy(r => r.At).Select(r => r.Json).ToList(), ServerTime = Cloud.Iso(DateTime.UtcNow) });
        }
        return Results.Json(new
        {
            Records = s.Records.Values.Where(r => r.Json["deleted"]?.GetValue<bool>() != true && (zone_id == null || Str(r.Json, "zone_id") == zone_id))
                .OrderByDescending(r => Str(r.Json, "date"), StringComparer.Ordinal).ThenByDescending(r => r.At).Select(r => r.Json).ToList(),
        });
    }
});
api.MapDelete("/sites/{id}/records/{recordId}", (HttpContext c, string id, string recordId) =>
{
    lock (S)
    {
        var (s, _, role) = SiteFor(Me(c), id);
        if (s == null || !s.Records.TryGetValue(recordId, out var r)) return Missing("Record");
        if (!Cloud.Writes(role)) return Denied();
        // Kept as deleted, so the phones that hold it learn of it at their next read.
        r.Json["deleted"] = true;
        r.At = DateTime.UtcNow;
        r.Json["updated_at"] = Cloud.Iso(r.At);
        return Results.Json(new { });
    }
});
api.MapGet("/sites/{id}/plants/{plantId:int}", (HttpContext c, string id, int plantId) =>
{
    lock (S)
    {
        var (s, _, _) = SiteFor(Me(c), id);
        if (s == null) return Missing("Site");
        bool Live(Item i) => i.Json["deleted"]?.GetValue<bool>() != true;
        var records = s.Records.Values.Where(r => Live(r) && r.Json["plant_id"]?.GetValue<double>() == plantId)
            .OrderByDescending(r => Str(r.Json, "date"), StringComparer.Ordinal).ToList();
        double Kg(Item r) => r.Json["data"]?["kg"] is JsonValue v ? (v.TryGetValue<double>(out var d) ? d
            : double.TryParse(v.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0) : 0;
        return Results.Json(new
        {
            Records = records.Select(r => r.Json).ToList(),
            // An issue stays open until a record marks it resolved.
            OpenIssues = records.Where(r => Str(r.Json, "type") == "issue" && r.Json["data"]?["resolved"]?.ToString() is not ("true" or "yes"))
                .Select(r => r.Json).ToList(),
            OpenTasks = s.Tasks.Values.Where(t => Live(t) && Str(t.Json, "status") != "done"
                    && (t.Json["plant_ids"] as JsonArray)?.Any(p => p?.GetValue<double>() == plantId) == true)
                .Select(TaskView).ToList(),
            Photos = s.Photos.Where(p => p.PlantId == plantId).Select(PhotoView).ToList(),
            HarvestKgByYear = records.Where(r => Str(r.Json, "type") == "harvest" && Str(r.Json, "date") is { Length: >= 4 })
                .GroupBy(r => Str(r.Json, "date")![..4]).ToDictionary(g => g.Key, g => g.Sum(Kg)),
        });
    }
});

// A task as the program reads it: the account it is given to, by id and by name.
JsonObject TaskView(Item t)
{
    var json = t.Json.DeepClone().AsObject();
    var to = Str(t.Json, "assignee");
    json["assignee_id"] = string.IsNullOrEmpty(to) ? null : to;
    json["assignee"] = string.IsNullOrEmpty(to) ? null : S.UserById(to)?.Display;
    json["status"] ??= "open";
    return json;
}
api.MapPost("/sites/{id}/tasks", async (HttpContext c, string id) =>
{
    var b = await Body(c.Request);
    lock (S)
    {
        var (s, _, role) = SiteFor(Me(c), id);
        if (s == null) return Missing("Site");
        return Cloud.Manages(role) || role == "supervisor" ? Upsert(s.Tasks, b["items"] as JsonArray, Me(c), false) : Denied();
    }
});
api.MapGet("/sites/{id}/tasks", (HttpContext c, string id, string? since) =>
{
    lock (S)
    {
        var (s, _, _) = SiteFor(Me(c), id);
        if (s == null) return Missing("Site");
        var from = Cloud.Date(since ?? "1970-01-01");
        return Results.Json(new { Tasks = s.Tasks.Values.Where(t => t.At > from).Select(TaskView).ToList() });
    }
});

// Live work as a phone sends it: its kind, its state ("done" once over) and when it began.
api.MapPost("/sites/{id}/work", async (HttpContext c, string id) =>
{
    var b = await Body(c.Request);
    lock (S)
    {
        var (s, _, role) = SiteFor(Me(c), id);
        if (s == null) return Missing("Site");
        if (!Cloud.Writes(role)) return Denied();
        var w = new JsonObject { ["id"] = Str(b, "id") ?? Cloud.NewId() };
        foreach (var (k, v) in b) w[k] = v?.DeepClone();
        w["type"] ??= Str(b, "kind");
        w["status"] ??= Str(b, "done");
        w["started_at"] ??= Str(b, "for_") ?? Cloud.Iso(DateTime.UtcNow);
        if (Str(w, "status") == "done") w["finished_at"] ??= Str(b, "last_seen") ?? Cloud.Iso(DateTime.UtcNow);
        w["author"] ??= Me(c).Display;
        return Upsert(s.Work, new JsonArray(w), Me(c), false);
    }
});
api.MapGet("/sites/{id}/work", (HttpContext c, string id, string? from) =>
{
    lock (S)
    {
        var (s, _, _) = SiteFor(Me(c), id);
        if (s == null) return Missing("Site");
        var since = Cloud.Date(from ?? "1970-01-01");
        return Results.Json(new { Work = s.Work.Values.Where(w => Cloud.Date(Str(w.Json, "started_at")) >= since || w.At >= since).Select(w => w.Json).ToList() });
    }
});

api.MapGet("/farms/{id}/people", (HttpContext c, string id) =>
{
    lock (S)
    {
        var (f, role) = FarmFor(Me(c), id);
        if (f == null) return Missing("Farm");
        return Cloud.Manages(role) || role == "supervisor" ? Results.Json(new { People = f.People.Values.Select(p => p.Json).ToList() }) : Denied();
    }
});
api.MapPost("/farms/{id}/people", async (HttpContext c, string id) =>
{
    var b = await Body(c.Request);
    lock (S)
    {
        var (f, role) = FarmFor(Me(c), id);
        if (f == null) return Missing("Farm");
        return Cloud.Manages(role) || role == "supervisor" ? Upsert(f.People, b["items"] as JsonArray, Me(c), false) : Denied();
    }
});
api.MapPost("/farms/{id}/inventory", async (HttpContext c, string id) =>
{
    var b = await Body(c.Request);
    lock (S)
    {
        var (f, role) = FarmFor(Me(c), id);
        if (f == null) return Missing("Farm");
        return Cloud.Manages(role) ? Upsert(f.Stock, new JsonArray(b.DeepClone()), Me(c), false) : Denied();
    }
});
api.MapGet("/farms/{id}/moves", (HttpContext c, string id, string? since) =>
{
    lock (S)
    {
        var (f, role) = FarmFor(Me(c), id);
        if (f == null) return Missing("Farm");
        var from = Cloud.Date(since ?? "1970-01-01");
        return Cloud.Manages(role) ? Results.Json(new { Moves = f.Moves.Where(m => m.At > from).Select(m => m.Json).ToList() }) : Denied();
    }
});

// ---------- photos and reports

object PhotoView(Photo p) => new { p.Id, Url = "/v1/photos/" + p.Id, p.PlantId, p.RecordId, p.Caption, p.TakenAt, p.Author };
api.MapPost("/sites/{id}/photos", async (HttpContext c, string id, string? plant_id, string? caption, string? taken_at, string? record_id) =>
{
    using var bytes = new MemoryStream();
    await c.Request.Body.CopyToAsync(bytes);
    lock (S)
    {
        var (s, _, role) = SiteFor(Me(c), id);
        if (s == null) return Missing("Site");
        if (!Cloud.Writes(role)) return Denied();
        var p = new Photo
        {
            Id = c.Request.Query["id"].ToString() is { Length: > 0 } given ? given : Cloud.NewId(),
            PlantId = int.TryParse(plant_id, out var plant) ? plant : null, RecordId = record_id,
            Caption = caption, TakenAt = taken_at, Author = Me(c).Display,
            ContentType = c.Request.ContentType ?? "image/jpeg", Bytes = bytes.ToArray(),
        };
        s.Photos.RemoveAll(x => x.Id == p.Id);
        s.Photos.Add(p);
        return Results.Json(PhotoView(p));
    }
});
api.MapGet("/sites/{id}/photos", (HttpContext c, string id, string? record_id) =>
{
    lock (S)
    {
        var (s, _, _) = SiteFor(Me(c), id);
        if (s == null) return Missing("Site");
        return Results.Json(new { Photos = s.Photos.Where(p => record_id == null || p.RecordId == record_id).Select(PhotoView).ToList() });
    }
});
api.MapGet("/photos/{photoId}", (HttpContext c, string photoId) =>
{
    lock (S)
    {
        var s = S.Sites.FirstOrDefault(x => x.Photos.Any(p => p.Id == photoId));
        if (s == null || !S.Sees(Me(c), s)) return Missing("Photo");
        var p = s.Photos.First(x => x.Id == photoId);
        return Results.Bytes(p.Bytes, p.ContentType);
    }
});
api.MapPost("/sites/{id}/reports", async (HttpContext c, string id, string? title, string? kind) =>
{
    using var bytes = new MemoryStream();
    await c.Request.Body.CopyToAsync(bytes);
    lock (S)
    {
        var (s, _, role) = SiteFor(Me(c), id);
        if (s == null) return Missing("Site");
        if (!Cloud.Manages(role)) return Denied();
        var r = new Report { Title = title ?? "Report", Kind = kind, CreatedAt = DateTime.UtcNow, Pdf = bytes.ToArray() };
        s.Reports.Add(r);
        return Results.Json(new { r.Id, r.Title });
    }
});
api.MapPost("/reports/{reportId}/share", async (HttpContext c, string reportId) =>
{
    var b = await Body(c.Request);
    lock (S)
    {
        var s = S.Sites.FirstOrDefault(x => x.Reports.Any(r => r.Id == reportId));
        if (s == null || !S.Sees(Me(c), s)) return Missing("Report");
        if (!Cloud.Manages(Cloud.RoleOf(S.Farm(s.FarmId)!, Me(c)))) return Denied();
        var r = s.Reports.First(x => x.Id == reportId);
        var shared = Flag(b, "shared") == true;
        r.SharedAt = shared ? DateTime.UtcNow : null;
        r.ShareNote = shared && !string.IsNullOrWhiteSpace(Str(b, "note")) ? Str(b, "note") : null;
        return Results.Json(new { });
    }
});

// ---------- presence

api.MapPost("/sites/{id}/presence", async (HttpContext c, string id) =>
{
    var b = await Body(c.Request);
    lock (S)
    {
        var (s, _, _) = SiteFor(Me(c), id);
        if (s == null) return Missing("Site");
        var me = (Me(c).Id, Str(b, "device_name") ?? "");
        if (Flag(b, "closing") == true) s.Presence.Remove(me); else s.Presence[me] = DateTime.UtcNow;
        // Seen within the last ten minutes: the program says it is here every three.
        var others = s.Presence.Where(p => p.Key != me && p.Value > DateTime.UtcNow.AddMinutes(-10))
            .Select(p => new { Person = S.UserById(p.Key.User)?.Display, Device = p.Key.Device }).ToList();
        return Results.Json(new { Others = others });
    }
});

// ---------- the satellite reading: no satellite service stands behind the stand-in

api.MapGet("/sites/{id}/health", (HttpContext c, string id) =>
{
    lock (S)
    {
        var (s, _, _) = SiteFor(Me(c), id);
        if (s == null) return Missing("Site");
        return Results.Json(new
        {
            Status = s.HealthFailed ? "failed" : "none", Failed = s.HealthFailed,
            Zones = Array.Empty<object>(), Alerts = Array.Empty<object>(), Flags = Array.Empty<object>(),
            Attribution = "No satellite images on this stand-in server",
        });
    }
});
api.MapPost("/sites/{id}/health/refresh", (HttpContext c, string id) =>
{
    lock (S)
    {
        var (s, _, _) = SiteFor(Me(c), id);
        if (s == null) return Missing("Site");
        s.HealthFailed = true;
        return Results.Json(new { Status = "failed" });
    }
});
api.MapPost("/sites/{id}/health/alerts/{alertId}/{act}", (HttpContext c, string id) =>
{
    lock (S) return SiteFor(Me(c), id).Site == null ? Missing("Site") : Missing("Alert");
});

// ---------- published lots

api.MapPost("/sites/{id}/trace", async (HttpContext c, string id) =>
{
    var b = await Body(c.Request);
    lock (S)
    {
        var (s, _, role) = SiteFor(Me(c), id);
        if (s == null) return Missing("Site");
        if (!Cloud.Manages(role)) return Denied();
        if (Str(b, "lot") is not { Length: > 0 } lot) return Fail(400, "The lot has no name.");
        s.Lots[lot] = new TraceLot { Json = b };
        return Results.Json(new { Url = $"{c.Request.Scheme}://{c.Request.Host}/t/{s.Id}/{Uri.EscapeDataString(lot)}" });
    }
});
api.MapGet("/sites/{id}/trace", (HttpContext c, string id) =>
{
    lock (S)
    {
        var (s, _, _) = SiteFor(Me(c), id);
        if (s == null) return Missing("Site");
        return Results.Json(new
        {
            Lots = s.Lots.Select(l => new { Lot = l.Key, Url = $"{c.Request.Scheme}://{c.Request.Host}/t/{s.Id}/{Uri.EscapeDataString(l.Key)}", l.Value.Views }).ToList(),
        });
    }
});
api.MapDelete("/sites/{id}/trace/{lot}", (HttpContext c, string id, string lot) =>
{
    lock (S)
    {
        var (s, _, role) = SiteFor(Me(c), id);
        if (s == null) return Missing("Site");
        if (!Cloud.Manages(role)) return Denied();
        return s.Lots.Remove(Uri.UnescapeDataString(lot)) ? Results.Json(new { }) : Missing("Lot");
    }
});

// ---------- sensor keys and readings

object KeyView(SensorKey k, bool withKey) => new
{
    k.Id, k.Name, Hint = "…" + k.Key[^4..], Key = withKey ? k.Key : null,
    LastUsedAt = k.LastUsedAt is { } t ? Cloud.Iso(t) : null, k.Readings, k.Revoked,
};
api.MapGet("/sites/{id}/sensor-keys", (HttpContext c, string id) =>
{
    lock (S)
    {
        var (s, _, role) = SiteFor(Me(c), id);
        if (s == null) return Missing("Site");
        return Cloud.Manages(role) ? Results.Json(new { Keys = s.Keys.Select(k => KeyView(k, false)).ToList() }) : Denied();
    }
});
api.MapPost("/sites/{id}/sensor-keys", async (HttpContext c, string id) =>
{
    var b = await Body(c.Request);
    lock (S)
    {
        var (s, _, role) = SiteFor(Me(c), id);
        if (s == null) return Missing("Site");
        if (!Cloud.Manages(role)) return Denied();
        var k = new SensorKey { Name = Str(b, "name") ?? "Sensor app" };
        s.Keys.Add(k);
        return Results.Json(KeyView(k, true));
    }
});
api.MapDelete("/sites/{id}/sensor-keys/{keyId}", (HttpContext c, string id, string keyId) =>
{
    lock (S)
    {
        var (s, _, role) = SiteFor(Me(c), id);
        if (s == null) return Missing("Site");
        if (!Cloud.Manages(role)) return Denied();
        if (s.Keys.FirstOrDefault(k => k.Id == keyId) is not { } key) return Missing("Key");
        key.Revoked = true;
        return Results.Json(new { });
    }
});
api.MapGet("/sites/{id}/sensor-readings", (HttpContext c, string id, long? after) =>
{
    lock (S)
    {
        var (s, _, _) = SiteFor(Me(c), id);
        if (s == null) return Missing("Site");
        var newer = s.Readings.Where(r => r.Rev > (after ?? 0)).OrderBy(r => r.Rev).ToList();
        var page = newer.Take(500).ToList();
        return Results.Json(new
        {
            Readings = page.Select(r => new { r.Source, r.Device, r.Kind, r.DepthCm, r.T, r.Value }).ToList(),
            Next = page.Count > 0 ? page[^1].Rev : after ?? 0,
            More = newer.Count > page.Count,
        });
    }
});

// ---------- licence, seats and purchases: refused and unpaid

api.MapPost("/farms/{id}/licence", (HttpContext c, string id) =>
{
    lock (S)
        return FarmFor(Me(c), id).Farm == null ? Missing("Farm")
            : Fail(402, "No Windows seat of this workspace's licence is free for this computer.", "no_seat");
});
api.MapGet("/farms/{id}/devices", (HttpContext c, string id) =>
{
    lock (S)
        return FarmFor(Me(c), id).Farm == null ? Missing("Farm")
            : Results.Json(new { Seats = 0, SeatsUsed = 0, Enforced = true, Devices = Array.Empty<object>() });
});
api.MapDelete("/farms/{id}/devices/{deviceId}", () => Missing("Computer"));
api.MapPost("/farms/{id}/checkout", () => Fail(402, "Payments are not taken here: the workspace stays unpaid.", "unpaid"));
api.MapPost("/farms/{id}/portal", () => Fail(402, "No subscription: the workspace is unpaid.", "unpaid"));
api.MapGet("/climate/era5", () => Fail(503, "This server does not serve ERA5 climate.", "era5_off"));

// ---------- clients, agreements, invoices, payments, branding

object OwnerRow(Farm f, Owner o, DateTime today) => new
{
    o.Id, o.FullName, PausedAt = o.PausedAt is { } p ? Cloud.Iso(p) : null, Balances = Cloud.Balances(f, o.Id, today),
};
// The client's account: the one that signs in with their phone or email.
User? AccountOf(Owner o) => S.Users.FirstOrDefault(u => u.Is((o.Phone ?? "").Replace(" ", "")) || u.Is(o.Email ?? ""));
string InviteStatus(Owner o) => !o.Invited ? "not_invited" : AccountOf(o) != null ? "active" : "invited";
void Log(Owner o, string text, User by) => o.Activity.Add((text, DateTime.UtcNow, by.Display));

api.MapGet("/farms/{id}/owners", (HttpContext c, string id) =>
{
    lock (S)
    {
        var (f, role) = FarmFor(Me(c), id);
        if (f == null) return Missing("Farm");
        if (!Cloud.Manages(role)) return Denied();
        S.Bill(f, Today());
        return Results.Json(new { Owners = f.Owners.Select(o => OwnerRow(f, o, Today())).ToList() });
    }
});
api.MapGet("/farms/{id}/owners/{ownerId}", (HttpContext c, string id, string ownerId) =>
{
    lock (S)
    {
        var (f, role) = FarmFor(Me(c), id);
        if (f == null) return Missing("Farm");
        if (!Cloud.Manages(role)) return Denied();
        if (f.Owners.FirstOrDefault(x => x.Id == ownerId) is not { } o) return Missing("Client");
        var today = Today();
        S.Bill(f, today);
        var sites = S.Sites.Where(s => s.OwnerId == o.Id).ToList();
        return Results.Json(new
        {
            o.Id, o.FullName, o.Phone, o.Email, o.Language, o.Address, o.TaxId, o.Notes,
            InviteStatus = InviteStatus(o), PausedAt = o.PausedAt is { } p ? Cloud.Iso(p) : null,
            Balances = Cloud.Balances(f, o.Id, today),
            Farms = sites.Select(s => new { s.Id, s.Name }).ToList(),
            Agreements = f.Agreements.Where(a => a.OwnerId == o.Id).Select(a => new
            {
                a.Id, a.Type, a.Amount, a.Currency, a.StartDate, a.EndDate, a.BillingDay, a.Services, a.Active,
            }).ToList(),
            Invoices = f.Invoices.Where(i => i.OwnerId == o.Id).OrderByDescending(i => i.IssueDate, StringComparer.Ordinal).Select(i => new
            {
                i.Id, i.Number, i.IssueDate, i.DueDate, i.Currency, i.Total, i.Paid, i.Due, Status = i.Status(today), i.Note,
                Lines = i.Lines.Select(l => new { l.Desc, l.Qty, l.UnitPrice }).ToList(),
            }).ToList(),
            Payments = f.Payments.Where(x => x.OwnerId == o.Id).OrderByDescending(x => x.Date, StringComparer.Ordinal).Select(x => new
            {
                x.Id, x.Number, x.Date, x.Currency, x.Amount, x.Method, x.Reference, x.Credit, x.Note,
                Allocations = x.Allocations.Select(a => new { Number = a.Invoice, a.Amount }).ToList(),
            }).ToList(),
            Reports = sites.SelectMany(s => s.Reports.Select(r => new
            {
                r.Id, r.Title, SiteName = s.Name, CreatedAt = Cloud.Iso(r.CreatedAt),
                SharedAt = r.SharedAt is { } t ? Cloud.Iso(t) : null, r.ShareNote,
            })).ToList(),
            Activity = o.Activity.OrderByDescending(a => a.At).Select(a => new { a.Text, At = Cloud.Iso(a.At), a.By }).ToList(),
        });
    }
});
// A new client (POST) or a change to one (PATCH): the fields sent are set.
async Task<IResult> SaveOwner(HttpContext c, string id, string? ownerId)
{
    var b = await Body(c.Request);
    lock (S)
    {
        var (f, role) = FarmFor(Me(c), id);
        if (f == null) return Missing("Farm");
        if (!Cloud.Manages(role)) return Denied();
        var o = ownerId == null ? new Owner() : f.Owners.FirstOrDefault(x => x.Id == ownerId);
        if (o == null) return Missing("Client");
        if (ownerId == null && string.IsNullOrWhiteSpace(Str(b, "full_name"))) return Fail(400, "Give the client's name.");
        if (Str(b, "full_name") is { Length: > 0 } name) o.FullName = name.Trim();
        if (b.ContainsKey("phone")) o.Phone = Str(b, "phone");
        if (b.ContainsKey("email")) o.Email = Str(b, "email") is { Length: > 0 } e ? e.Trim().ToLowerInvariant() : null;
        if (b.ContainsKey("language")) o.Language = Str(b, "language");
        if (b.ContainsKey("address")) o.Address = Str(b, "address");
        if (b.ContainsKey("tax_id")) o.TaxId = Str(b, "tax_id");
        if (b.ContainsKey("notes")) o.Notes = Str(b, "notes");
        if (ownerId == null) { f.Owners.Add(o); Log(o, "Client added", Me(c)); }
        return Results.Json(OwnerRow(f, o, Today()));
    }
}
api.MapPost("/farms/{id}/owners", (HttpContext c, string id) => SaveOwner(c, id, null));
api.MapPatch("/farms/{id}/owners/{ownerId}", (HttpContext c, string id, string ownerId) => SaveOwner(c, id, ownerId));
api.MapPost("/farms/{id}/owners/{ownerId}/invite", (HttpContext c, string id, string ownerId) =>
{
    lock (S)
    {
        var (f, role) = FarmFor(Me(c), id);
        if (f == null) return Missing("Farm");
        if (!Cloud.Manages(role)) return Denied();
        if (f.Owners.FirstOrDefault(x => x.Id == ownerId) is not { } o) return Missing("Client");
        o.Invited = true;
        Log(o, "Invited to the phone app", Me(c));
        return Results.Json(new { InviteStatus = InviteStatus(o) });
    }
});
api.MapPost("/farms/{id}/owners/{ownerId}/pause", async (HttpContext c, string id, string ownerId) =>
{
    var b = await Body(c.Request);
    lock (S)
    {
        var (f, role) = FarmFor(Me(c), id);
        if (f == null) return Missing("Farm");
        if (!Cloud.Manages(role)) return Denied();
        if (f.Owners.FirstOrDefault(x => x.Id == ownerId) is not { } o) return Missing("Client");
        var paused = Flag(b, "paused") == true;
        o.PausedAt = paused ? DateTime.UtcNow : null;
        o.PauseNote = paused ? Str(b, "note") : null;
        Log(o, paused ? "Service paused" : "Service resumed", Me(c));
        return Results.Json(new { });
    }
});
api.MapPost("/sites/{id}/owner", async (HttpContext c, string id) =>
{
    var b = await Body(c.Request);
    lock (S)
    {
        var (s, f, role) = SiteFor(Me(c), id);
        if (s == null) return Missing("Site");
        if (!Cloud.Manages(role)) return Denied();
        var ownerId = Str(b, "owner_id");
        var o = f!.Owners.FirstOrDefault(x => x.Id == ownerId);
        if (!string.IsNullOrEmpty(ownerId) && o == null) return Missing("Client");
        s.OwnerId = o?.Id;
        if (o != null) Log(o, "Farm linked: " + s.Name, Me(c));
        return Results.Json(new { });
    }
});
// The farm goes to the client's own account; the workspace keeps an archived copy of the plan.
api.MapPost("/sites/{id}/move-out", async (HttpContext c, string id) =>
{
    var b = await Body(c.Request);
    lock (S)
    {
        var (s, f, role) = SiteFor(Me(c), id);
        if (s == null) return Missing("Site");
        if (!Cloud.Manages(role)) return Denied();
        if (f!.Owners.FirstOrDefault(x => x.Id == s.OwnerId) is not { } o) return Fail(409, "Set the farm's client first.");
        if (string.IsNullOrEmpty(o.Phone) && string.IsNullOrEmpty(o.Email)) return Fail(409, "The client has no phone or email to sign in with.");
        var user = AccountOf(o);
        if (user == null) S.Users.Add(user = new User { Name = o.FullName, Phone = o.Phone?.Replace(" ", ""), Email = o.Email });
        var home = S.Farms.FirstOrDefault(x => Cloud.RoleOf(x, user) == "owner");
        if (home == null)
        {
            S.Farms.Add(home = new Farm { Name = o.FullName + "'s farm", BrandName = o.FullName });
            home.Members.Add(new Member { UserId = user.Id, Role = "owner" });
        }
        S.Sites.Add(new Site
        {
            FarmId = f.Id, Name = s.Name, Status = "archived", Latitude = s.Latitude, Longitude = s.Longitude,
            Project = s.Project, Version = s.Version, ProjectAt = s.ProjectAt,
        });
        s.FarmId = home.Id;
        s.OwnerId = null;
        // Held back: the plan stays with the workspace until its books are settled.
        if (Flag(b, "release_plan") != true) { s.Project = null; s.Version = 0; s.ProjectAt = null; }
        Log(o, "Farm moved to the client's account: " + s.Name, Me(c));
        return Results.Json(new { });
    }
});

async Task<IResult> SaveAgreement(HttpContext c, string id, string? agreementId)
{
    var b = await Body(c.Request);
    lock (S)
    {
        var (f, role) = FarmFor(Me(c), id);
        if (f == null) return Missing("Farm");
        if (!Cloud.Manages(role)) return Denied();
        var a = agreementId == null ? new Agreement() : f.Agreements.FirstOrDefault(x => x.Id == agreementId);
        if (a == null) return Missing("Agreement");
        var owner = f.Owners.FirstOrDefault(o => o.Id == (Str(b, "owner_id") ?? a.OwnerId));
        if (owner == null) return Missing("Client");
        if ((Num(b, "amount") ?? a.Amount) <= 0) return Fail(400, "Give the amount.");
        // The form sends the whole agreement: what it leaves out is cleared.
        a.OwnerId = owner.Id;
        a.Type = Str(b, "type") ?? a.Type;
        a.Amount = Num(b, "amount") ?? a.Amount;
        a.Currency = Str(b, "currency") ?? a.Currency;
        a.StartDate = Str(b, "start_date") ?? a.StartDate ?? Cloud.Day(Today());
        a.EndDate = Str(b, "end_date");
        a.BillingDay = Num(b, "billing_day") ?? 1;
        a.Services = Str(b, "services");
        a.Active = Flag(b, "active") ?? true;
        if (agreementId == null) f.Agreements.Add(a);
        Log(owner, "Agreement saved", Me(c));
        S.Bill(f, Today());
        return Results.Json(new { a.Id });
    }
}
api.MapPost("/farms/{id}/agreements", (HttpContext c, string id) => SaveAgreement(c, id, null));
api.MapPatch("/farms/{id}/agreements/{agreementId}", (HttpContext c, string id, string agreementId) => SaveAgreement(c, id, agreementId));

api.MapPost("/farms/{id}/invoices", async (HttpContext c, string id) =>
{
    var b = await Body(c.Request);
    lock (S)
    {
        var (f, role) = FarmFor(Me(c), id);
        if (f == null) return Missing("Farm");
        if (!Cloud.Manages(role)) return Denied();
        if (f.Owners.FirstOrDefault(o => o.Id == Str(b, "owner_id")) is not { } owner) return Missing("Client");
        var today = Cloud.Day(Today());
        var inv = S.NewInvoice(f, owner.Id, Str(b, "currency") ?? "TND", Str(b, "issue_date") ?? today,
            Str(b, "due_date") ?? today, Str(b, "status") == "draft" ? "draft" : "sent");
        inv.Note = Str(b, "note");
        foreach (var l in (b["lines"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            inv.Lines.Add((Str(l, "desc") ?? "", Num(l, "qty") ?? 1, Num(l, "unit_price") ?? 0));
        Log(owner, "Invoice " + inv.Number, Me(c));
        S.Bill(f, Today());
        return Results.Json(new { inv.Id, inv.Number });
    }
});
api.MapPost("/farms/{id}/invoices/{invoiceId}/status", async (HttpContext c, string id, string invoiceId) =>
{
    var b = await Body(c.Request);
    lock (S)
    {
        var (f, role) = FarmFor(Me(c), id);
        if (f == null) return Missing("Farm");
        if (!Cloud.Manages(role)) return Denied();
        if (f.Invoices.FirstOrDefault(i => i.Id == invoiceId) is not { } inv) return Missing("Invoice");
        // Only a draft is issued, and a paid invoice is not cancelled.
        var to = Str(b, "status");
        if (to == "sent" && inv.State == "draft") inv.State = "sent";
        else if (to == "void" && inv.State != "void" && inv.Status(Today()) != "paid") inv.State = "void";
        else return Fail(409, "The invoice cannot change to that status.");
        S.Bill(f, Today());
        return Results.Json(new { });
    }
});
api.MapPost("/farms/{id}/payments", async (HttpContext c, string id) =>
{
    var b = await Body(c.Request);
    lock (S)
    {
        var (f, role) = FarmFor(Me(c), id);
        if (f == null) return Missing("Farm");
        if (!Cloud.Manages(role)) return Denied();
        if (f.Owners.FirstOrDefault(o => o.Id == Str(b, "owner_id")) is not { } owner) return Missing("Client");
        if (Num(b, "amount") is not > 0) return Fail(400, "Give the amount received.");
        var p = new Payment
        {
            Number = "R-" + (++f.ReceiptNumbers).ToString("0000", CultureInfo.InvariantCulture), OwnerId = owner.Id,
            Amount = Num(b, "amount")!.Value, Currency = Str(b, "currency") ?? "TND", Date = Str(b, "date") ?? Cloud.Day(Today()),
            Method = Str(b, "method"), Reference = Str(b, "reference"), Note = Str(b, "note"),
        };
        f.Payments.Add(p);
        Log(owner, "Payment " + p.Number, Me(c));
        S.Bill(f, Today());
        return Results.Json(new { p.Id, p.Number });
    }
});
api.MapDelete("/farms/{id}/payments/{paymentId}", (HttpContext c, string id, string paymentId) =>
{
    lock (S)
    {
        var (f, role) = FarmFor(Me(c), id);
        if (f == null) return Missing("Farm");
        if (!Cloud.Manages(role)) return Denied();
        if (f.Payments.RemoveAll(p => p.Id == paymentId) == 0) return Missing("Payment");
        S.Bill(f, Today());
        return Results.Json(new { });
    }
});
api.MapGet("/farms/{id}/branding", (HttpContext c, string id) =>
{
    lock (S)
        return FarmFor(Me(c), id) is ({ } f, _) ? Results.Json(new { Name = f.BrandName ?? f.Name, Contact = f.BrandContact, Logo = f.BrandLogo }) : Missing("Farm");
});
api.MapPatch("/farms/{id}/branding", async (HttpContext c, string id) =>
{
    var b = await Body(c.Request);
    lock (S)
    {
        var (f, role) = FarmFor(Me(c), id);
        if (f == null) return Missing("Farm");
        if (!Cloud.Manages(role)) return Denied();
        if (b.ContainsKey("name")) f.BrandName = Str(b, "name");
        if (b.ContainsKey("contact")) f.BrandContact = Str(b, "contact");
        if (b.ContainsKey("logo")) f.BrandLogo = Str(b, "logo");
        return Results.Json(new { });
    }
});
api.MapGet("/farms/{id}/billing", (HttpContext c, string id) =>
{
    lock (S)
    {
        var (f, role) = FarmFor(Me(c), id);
        if (f == null) return Missing("Farm");
        if (!Cloud.Manages(role)) return Denied();
        var today = Today();
        S.Bill(f, today);
        string? Name(string ownerId) => f.Owners.FirstOrDefault(o => o.Id == ownerId)?.FullName;
        var unpaid = f.Invoices.Where(i => i.Counts && i.Due > 0).ToList();
        return Results.Json(new
        {
            Overdue = unpaid.Where(i => i.Status(today) == "overdue").Select(i => new
            {
                Owner = Name(i.OwnerId), i.Number, i.Currency, i.Due, DaysLate = (int)(today - Cloud.Date(i.DueDate)).TotalDays,
            }).ToList(),
            // Unpaid amounts by days since they were invoiced.
            Aging = unpaid.GroupBy(i => i.Currency).Select(g => new
            {
                Currency = g.Key,
                D030 = g.Where(i => (today - Cloud.Date(i.IssueDate)).TotalDays <= 30).Sum(i => i.Due),
                D3160 = g.Where(i => (today - Cloud.Date(i.IssueDate)).TotalDays is > 30 and <= 60).Sum(i => i.Due),
                D60Plus = g.Where(i => (today - Cloud.Date(i.IssueDate)).TotalDays > 60).Sum(i => i.Due),
            }).ToList(),
            Income = f.Payments.GroupBy(p => (Month: p.Date.Length >= 7 ? p.Date[..7] : p.Date, p.OwnerId, p.Currency))
                .OrderByDescending(g => g.Key.Month, StringComparer.Ordinal)
                .Select(g => new { g.Key.Month, Owner = Name(g.Key.OwnerId), g.Key.Currency, Amount = g.Sum(p => p.Amount) }).ToList(),
        });
    }
});

app.Run();
