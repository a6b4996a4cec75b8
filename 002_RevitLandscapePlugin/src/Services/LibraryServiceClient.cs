using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RevitLandscapePlugin.Services;

/// <summary>Plant library service client: resolve, research, jobs, entries, sync and the key's own
/// details, plus a local queue for research requests made while the service is unreachable.</summary>
public sealed class LibraryServiceClient
{
    /// <summary>
    /// One HttpClient is shared by every instance. A request that outlasts the 60 s timeout fails
    /// with TaskCanceledException, and FlushQueue treats that as "unreachable".
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(60),
    };

    private readonly string _url, _key;

    public LibraryServiceClient()
    {
        var (url, key) = UiSettingsService.GetLibraryService();
        _url = url.TrimEnd('/');
        _key = key;
    }

    public bool HasKey => !string.IsNullOrWhiteSpace(_key);

    private async Task<JsonNode> Send(HttpMethod method, string path, object? body = null)
    {
        using var req = new HttpRequestMessage(method, _url + path);
        if (HasKey) req.Headers.Add("x-welrovia-key", _key);
        if (body != null) req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var res = await Http.SendAsync(req).ConfigureAwait(false);
        var raw = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
        JsonNode? node;
        // An empty body becomes an empty object, so a success with no content still returns a
        // node. A non-JSON body throws whatever the status code.
        try { node = string.IsNullOrWhiteSpace(raw) ? new JsonObject() : JsonNode.Parse(raw); }
        catch (JsonException) { throw new InvalidOperationException($"The library service answered {(int)res.StatusCode} with something that is not JSON."); }
        // The message comes from the reply's "error" field when there is one, otherwise from the
        // status code.
        if (!res.IsSuccessStatusCode) throw new InvalidOperationException(node?["error"]?.GetValue<string>() ?? $"Library service error {(int)res.StatusCode}");
        return node!;
    }

    public Task<JsonNode> Resolve(string name, string? cultivar, string? region) =>
        Send(HttpMethod.Get, $"/v1/resolve?q={Uri.EscapeDataString(name ?? "")}&cultivar={Uri.EscapeDataString(cultivar ?? "")}&region={Uri.EscapeDataString(region ?? "")}");
    public Task<JsonNode> Research(object body) => Send(HttpMethod.Post, "/v1/research", body);
    public Task<JsonNode> Job(long id) => Send(HttpMethod.Get, $"/v1/jobs/{id}");
    public Task<JsonNode> Entry(string id) => Send(HttpMethod.Get, $"/v1/entries/{Uri.EscapeDataString(id)}");

    /// <summary>The same record in the client format, as a JSON string.</summary>
    public async Task<string> EntryForClient(string id) =>
        (await Send(HttpMethod.Get, $"/v1/entries/{Uri.EscapeDataString(id)}?format=client").ConfigureAwait(false))
            .ToJsonString();

    /// <summary>Posts a sync request to the service and returns its reply.</summary>
    public Task<JsonNode> Sync(object body) => Send(HttpMethod.Post, "/v1/sync", body);

    /// <summary>Details of this key as the service sees it.</summary>
    public Task<JsonNode> Me() => Send(HttpMethod.Get, "/v1/me");

    // ---------- local queue for when the service is unreachable ----------

    private static string QueuePath => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RevitLandscapePlugin", "research-queue.json");

    public static List<Dictionary<string, string>> Queued()
    {
        try
        {
            // A missing or unreadable file reads as an empty queue. The next Enqueue or FlushQueue
            // then overwrites it.
            return System.IO.File.Exists(QueuePath)
                ? JsonSerializer.Deserialize<List<Dictionary<string, string>>>(System.IO.File.ReadAllText(QueuePath)) ?? new()
                : new();
        }
        catch (Exception) { return new(); }
    }

    public static void Enqueue(string name, string? cultivar, string? region)
    {
        var q = Queued();
        // Cultivar and region may be null and are stored as JSON null. The time is local, in
        // sortable "s" form without an offset.
        q.Add(new() { ["name"] = name, ["cultivar"] = cultivar!, ["region"] = region!, ["queued"] = DateTime.Now.ToString("s") });
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(QueuePath)!);
        System.IO.File.WriteAllText(QueuePath, JsonSerializer.Serialize(q));
    }

    /// <summary>Sends whatever accumulated while the service was away. Returns how many went through;
    /// requests that could not reach the service stay queued.</summary>
    public async Task<int> FlushQueue()
    {
        var q = Queued();
        int sent = 0;
        var left = new List<Dictionary<string, string>>();
        foreach (var r in q)
        {
            // Network failures, timeouts and error replies keep a request queued. Any other exception
            // leaves the loop before the file is rewritten, so the whole queue stays as it was.
            try { await Research(new { name = r["name"], cultivar = r.GetValueOrDefault("cultivar"), region = r.GetValueOrDefault("region") }).ConfigureAwait(false); sent++; }
            catch (HttpRequestException) { left.Add(r); }
            catch (InvalidOperationException) { left.Add(r); }
            catch (TaskCanceledException) { left.Add(r); }
        }
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(QueuePath)!);
        // Only the failed requests are written back. If all succeed, an empty list is written.
        System.IO.File.WriteAllText(QueuePath, JsonSerializer.Serialize(left));
        return sent;
    }
}
