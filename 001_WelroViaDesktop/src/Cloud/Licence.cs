using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace WelroVia.Desktop.Cloud
{
    /// <summary>
    /// The licence that lets this computer work on WelroVia. The server
    /// signs it for this device and this user; a signed copy is kept on
    /// disk and used while the server cannot be reached.
    /// </summary>
    public static class Licence
    {
        // The server's public key. It can only check a signature; a
        // licence signed with another key is rejected.
        //
        // A loopback URL as server signs with a key of its own instead,
        // which is fetched from that server's public-key endpoint; see
        // KeyFor.
        private const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\n"
            + "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEedxoSvlhLDZuC55fmJqewM6qPqNS\n"
            + "ERUwqNurEuHwP9D5GmX6qVQ98z9sjmkyGfHzFZVEelzd0V5IEweLgo37AQ==\n"
            + "-----END PUBLIC KEY-----";

        public const bool Open = true;

        public static LicenceState State { get; private set; }
        public static string? Plan { get; private set; }
        public static string? WorkspaceName { get; private set; }
        public static bool Watermark { get; private set; }
        public static DateTime? OfflineUntil { get; private set; }
        public static string? Message { get; private set; }

        // How many moves to another computer are left, set when a licence
        // fails because it is in use on another device.
        public static int? MovesLeft { get; private set; }

        public static event Action? Changed;

        public static bool CanWork => true;

        private static string FilePath =>
            Path.Combine(AppState.DataFolder, "licence.dat");
        private static string DevicePath =>
            Path.Combine(AppState.DataFolder, "device.json");

        /// <summary>
        /// Self-test only: read the saved licence on this computer without
        /// reaching the server.
        /// </summary>
        internal static LicenceState SelfTestOffline() => Offline(null);

        /// <summary>
        /// Self-test only: forget this computer's device key, as if WelroVia
        /// were opened on another computer.
        /// </summary>
        internal static void SelfTestNewComputer()
        {
            try { File.Delete(DevicePath); } catch { }
        }

        public static string DeviceKey
        {
            get
            {
                try
                {
                    if (File.Exists(DevicePath))
                    {
                        using var stored = JsonDocument.Parse(File.ReadAllText(DevicePath));
                        var key = stored.RootElement.GetProperty("key").GetString();
                        if (!string.IsNullOrEmpty(key) && key!.Length >= 16) return key!;
                    }
                    var fresh = Guid.NewGuid().ToString("N");
                    Directory.CreateDirectory(Path.GetDirectoryName(DevicePath)!);
                    File.WriteAllText(DevicePath, JsonSerializer.Serialize(new { key = fresh }));
                    return fresh;
                }
                catch
                {
                    return "computer-" + Environment.MachineName.PadRight(16, '0');
                }
            }
        }

        // --- the licence ------------------------------------------------

        /// <summary>
        /// The farm whose licence applies to the project being worked on:
        /// the project's own farm if the user owns or manages it, otherwise
        /// the user's own farm, otherwise any farm they manage.
        /// </summary>
        public static string? WorkspaceFor(string? projectFarmId)
        {
            var farms = CloudClient.Current.Me?.Farms ?? new();
            // The project's farm first; otherwise fall back to the owner's
            // farm, then any farm the user owns or manages.
            return farms.FirstOrDefault(f => f.Id == projectFarmId && CanManage(f))?.Id
                ?? farms.FirstOrDefault(f => f.Role == "owner")?.Id
                ?? farms.FirstOrDefault(CanManage)?.Id;
        }

        /// <summary>Checks the licence once: from the server, or from the
        /// copy signed last time if the server cannot be reached.</summary>
        public static async Task<LicenceState> CheckAsync(string? projectFarmId = null, bool move = false)
        {
            var cloud = CloudClient.Current;
            if (!cloud.SignedIn) return Set(LicenceState.SignIn, "Sign in to your WelroVia account to work.");

            try
            {
                if (cloud.Me == null) await cloud.RefreshAsync();
                var workspace = WorkspaceFor(projectFarmId);
                if (workspace == null)
                {
                    Plan = "free"; Watermark = true; WorkspaceName = null; OfflineUntil = null;
                    return Set(LicenceState.Active);
                }

                var licence = await cloud.ActivateLicenceAsync(workspace, DeviceKey, Environment.MachineName, move);
                if (!Accept(licence.Licence, licence.Signature, cloud.Server))
                    return Set(LicenceState.ReadOnly, "The licence from the server could not be checked.");

                Save(new Saved
                {
                    Licence = licence.Licence,
                    Signature = licence.Signature,
                    Server = cloud.Server,
                    SeenAt = DateTime.UtcNow.ToString("o")
                });
                return Set(LicenceState.Active);
            }
            catch (CloudException ex) when (ex.Status == 401)
            {
                return Set(LicenceState.SignIn, "Sign in to your WelroVia account to work.");
            }
            catch (CloudException ex) when (ex.Code == "other_device")
            {
                MovesLeft = ex.MovesLeft;
                return Set(LicenceState.NeedsMove, ex.Message);
            }
            catch (CloudException ex) when (ex.Code == "no_seat" || ex.Code == "moves_used")
            {
                return Set(LicenceState.NoSeat, ex.Message);
            }
            catch (CloudException ex) when (ex.Code == "not_desktop")
            {
                return Set(LicenceState.NotDesktop, ex.Message);
            }
            catch (CloudException ex) when (ex.Status == 503)
            {
                return Set(LicenceState.NotChecked);
            }
            catch (CloudException ex) when (ex.Status != 0)
            {
                // A real answer from the server, not a missing internet:
                // the saved licence is still read, but the server's answer
                // is what the user is shown.
                return Offline("The server answered: " + ex.Message);
            }
            catch (CloudException)                        // no answer, the saved copy applies
            {
                return Offline(null);
            }
            catch (HttpRequestException)
            {
                return Offline(null);
            }
            catch (TaskCanceledException)
            {
                return Offline(null);
            }
        }

        /// <summary>The offline window: the copy signed last time is used
        /// while the server cannot be reached.</summary>
        private static LicenceState Offline(string? why)
        {
            var saved = Load();
            if (saved == null ||
                !Accept(saved.Licence!, saved.Signature!, saved.Server!))
                return Set(LicenceState.ReadOnly, why ?? "WelroVia needs to reach its server once to check your licence. Connect to the internet.");

            var now = DateTime.UtcNow;
            // If the clock went backwards by more than an hour since the
            // last check, the computer's date was set earlier.
            if (DateTime.TryParse(saved.SeenAt, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var lastSeen)
                && now < lastSeen.ToUniversalTime().AddHours(-1))
                return Set(LicenceState.ReadOnly, "The computer's clock is earlier than the last check. Set the right date, or connect to the internet.");

            if (OfflineUntil.HasValue && now > OfflineUntil.Value)
                return Set(LicenceState.ReadOnly, "WelroVia has not reached its server for 14 days. Your farms stay open to look at; connect to the internet to work again.");

            saved.SeenAt = now.ToString("o");
            Save(saved);
            return Set(LicenceState.Offline);
        }

        /// <summary>Only what the server has signed is used; the signature
        /// is checked with the server's public key before anything in it
        /// is believed, so an edited copy on disk does nothing.</summary>
        private static bool Accept(string licence, string signature, string server)
        {
            try
            {
                var bytes = Convert.FromBase64String(licence);
                using (var key = ECDsa.Create())
                {
                    key.ImportFromPem(KeyFor(server));
                    if (!key.VerifyData(bytes, Convert.FromBase64String(signature),
                            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                        return false;
                }

                // The licence is tied to this computer and to this login;
                // any other is rejected even with a genuine signature.
                var data = JsonSerializer.Deserialize<Payload>(bytes,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (data == null || data.Device != DeviceKey) return false;
                var me = CloudClient.Current.Me?.User?.Id;
                if (me != null && data.User != me) return false;

                Plan = data.Plan;
                Watermark = data.Watermark;
                WorkspaceName = data.WorkspaceName;
                OfflineUntil = DateTime.TryParse(data.OfflineUntil, null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var until)
                    ? until.ToUniversalTime() : null;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The public key the licence from this server is checked with.
        /// For a remote server that is the baked-in one; for a server on
        /// this computer it is fetched from that server's public-key
        /// endpoint and remembered next to the licence, falling back to
        /// the remembered copy if the server cannot be reached.
        /// </summary>
        private static string KeyFor(string? server)
        {
            if (server != null && Uri.TryCreate(server, UriKind.Absolute, out var uri) && uri.IsLoopback)
            {
                var cached = Path.Combine(AppState.DataFolder, "licence-dev-key.pem");
                try
                {
                    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                    var pem = http.GetStringAsync(server!.TrimEnd('/') + "/v1/licence/public-key")
                        .GetAwaiter().GetResult();
                    File.WriteAllText(cached, pem);
                    return pem;
                }
                catch
                {
                    if (File.Exists(cached)) return File.ReadAllText(cached);
                }
            }
            return PublicKeyPem;
        }

        private static LicenceState Set(LicenceState state, string? message = null)
        {
            State = state; Message = message; Changed?.Invoke();
            return state;
        }

        private static Saved? Load()
        {
            try
            {
                // Encrypted for this Windows account; the signature is
                // still checked before the copy is believed.
                var bytes = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
                return JsonSerializer.Deserialize<Saved>(Encoding.UTF8.GetString(bytes));
            }
            catch { return null; }
        }

        private static void Save(Saved s)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(s)),
                    null, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(FilePath, bytes);
            }
            catch { }
        }

        /// <summary>Checks the licence when the app starts.</summary>
        public static async Task StartAsync(string? projectFarmId)
        {
            await CheckAsync(projectFarmId);
        }

        /// <summary>The licence is checked once a day while the app is
        /// open, so nobody has to restart to pick up a purchase or a
        /// renewal.</summary>
        public static void Watch(Func<string?> projectFarmId)
        {
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromHours(24)
            };
            timer.Tick += async (_, _) => await CheckAsync(projectFarmId());
            timer.Start();
        }

        internal static bool CanManage(CloudFarm f) => f.Role == "owner" || f.Role == "manager";

        // --- shapes -----------------------------------------------------

        private sealed class Saved
        {
            public string? Licence { get; set; }
            public string? Signature { get; set; }
            public string? Server { get; set; }
            public string? SeenAt { get; set; }
        }

        private sealed class Payload
        {
            public string? Workspace { get; set; }
            [JsonPropertyName("workspace_name")] public string? WorkspaceName { get; set; }
            public string? User { get; set; }
            public string? Device { get; set; }
            public string? Plan { get; set; }
            public bool Watermark { get; set; }
            [JsonPropertyName("offline_until")] public string? OfflineUntil { get; set; }
        }
    }
}
