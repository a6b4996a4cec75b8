using System.Diagnostics;
using System.Text.RegularExpressions;
using WelroVia.Desktop.Cloud;

namespace WelroVia.Tests;

/// <summary>Every cloud test class joins this collection, so one stand-in serves them all.</summary>
[CollectionDefinition("Cloud")]
public sealed class CloudCollection : ICollectionFixture<CloudStub> { }

/// <summary>
/// Starts the cloud stand-in (stubs/WelroViaCloud) at the loopback address this build of the
/// program was pointed at (WelroViaTestServer, stamped as the TestServer metadata), and reads the
/// sign-in codes it prints.
/// </summary>
public sealed class CloudStub : IDisposable
{
    private readonly Process _server;
    private readonly List<string> _lines = new();

    public CloudClient Client => CloudClient.Current;

    public CloudStub()
    {
        var url = new Uri(CloudClient.Current.Server);
        if (!url.IsLoopback)
            throw new InvalidOperationException("Build with WelroViaTestServer=http://127.0.0.1:<port> to test the cloud: this build talks to " + url);
        // bin/<Configuration>/<tfm>/ of the tests, five folders below the repository root.
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/', '\\'));
        var root = bin.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        var dll = Path.Combine(root, "stubs", "WelroViaCloud", "bin", bin.Parent!.Name, "net10.0", "WelroViaCloud.dll");
        _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {url.GetLeftPart(UriPartial.Authority)}")
        {
            RedirectStandardOutput = true, UseShellExecute = false,
            Environment = { ["WELROVIA_TEST_CODE"] = "+21699000001=246810;sync-owner@example.test=246810" }, // the self test's accounts and codes
        })!;
        _server.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
        _server.BeginOutputReadLine();
        using var http = new HttpClient();
        for (int i = 0; ; i++)
        {
            try { if (http.GetAsync(new Uri(url, "/health")).Result.IsSuccessStatusCode) break; }
            catch (AggregateException) when (i < 100) { }
            Thread.Sleep(100);
        }
    }

    /// <summary>Signs in as the stand-in's sign-in does: ask for a code, read it off its console, verify it.</summary>
    public async Task<CloudMe> SignInAsync(string email, string name)
    {
        await Client.StartAsync(email);
        string? code = null;
        for (int i = 0; code == null && i < 50; i++)
        {
            lock (_lines)
                code = _lines.Select(l => Regex.Match(l, "sign-in code for " + Regex.Escape(email) + ": (\\d+)"))
                             .LastOrDefault(m => m.Success)?.Groups[1].Value;
            if (code == null) await Task.Delay(100);
        }
        return await Client.VerifyAsync(email, code!, name);
    }

    public void Dispose()
    {
        _server.Kill(true);
        _server.Dispose();
    }
}
