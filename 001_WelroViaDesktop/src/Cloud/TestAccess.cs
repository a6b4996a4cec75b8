/*
 * Decides whether the test version may open by refreshing the signed-in cloud account and, when
 * that fails with no server response, falling back to a stamp kept on this PC and protected for
 * the current Windows user. CheckAsync sets Admin and Until and rewrites the stamp after each
 * successful refresh. GateAsync runs it at startup with messages and sign-in retries, and Watch
 * repeats it hourly on an open window.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Cloud;

/// <summary>
/// Access for the test version. The server says whether access is required and until
/// when; a protected stamp kept on this PC lets the app open offline for a few days.
/// </summary>
internal static class TestAccess
{
    /// <summary>
    /// Open lets the app run, Ended and NeedsConnection stop it with a message in GateAsync, and
    /// SignIn leads to the sign-in window and another check.
    /// </summary>
    public enum Result { Open, Ended, NeedsConnection, SignIn }

    /// <summary>
    /// Counted from the stamp's CheckedAt, so a stamp last checked online at noon opens offline
    /// until noon three days later.
    /// </summary>
    private const int OfflineDays = 3;   // offline use the app keeps on its own
    /// <summary>
    /// With SeenAt at 10:00, an offline check at 09:30 still passes, but one at 08:59 returns
    /// NeedsConnection.
    /// </summary>
    private const int SeenHours = 1;     // how far the clock may go back before a stamp is distrusted

    private sealed class Stamp
    {
        public DateTime? Until { get; set; }
        public DateTime CheckedAt { get; set; }
        public DateTime SeenAt { get; set; }
    }

    private static string FilePath => Path.Combine(AppState.DataFolder, "test-access.dat");

    public static DateTime? Until { get; private set; }
    public static bool Admin { get; private set; }
    public static string UntilText =>
        Until.HasValue ? Until.Value.ToLocalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : "";
    /// <summary>
    /// Rounds partial days up and never goes below zero, so 1.2 days left shows 2 and a passed date
    /// shows 0.
    /// </summary>
    public static int? DaysLeft => Until.HasValue && !Admin
        ? (int)Math.Max(0, Math.Ceiling((Until.Value - DateTime.UtcNow).TotalDays)) : null;

    /// <summary>
    /// A missing file, a file that cannot be unprotected, or bad JSON all give null, which
    /// CheckAsync treats as having no stamp.
    /// </summary>
    private static Stamp Read()
    {
        try
        {
            return JsonSerializer.Deserialize<Stamp>(
                Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser)));
        }
        catch (Exception) { return null; }
    }

    private static void Write(Stamp s)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllBytes(FilePath,
                ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(s)), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception) { }
    }

    public static async Task<Result> CheckAsync()
    {
        var cloud = CloudClient.Current;
        if (!cloud.SignedIn) return Result.SignIn;
        var now = DateTime.UtcNow;

        try
        {
            // A CloudException from the refresh goes to the first catch whose filter matches: 401
            // asks for sign-in, another non-zero status needs a connection, and status 0 falls to
            // the stored stamp.
            var account = (await cloud.RefreshAsync()).Access;
            if (account == null || !account.Required) return Result.NeedsConnection;   // not a test server
            Admin = account.Admin;
            Until = DateTime.TryParse(account.Until, null, System.Globalization.DateTimeStyles.RoundtripKind, out var u)
                ? (DateTime?)u.ToUniversalTime() : null;

            if (!account.Active)
            {
                // A stamp dated a day earlier makes later offline checks return Ended instead of
                // opening from an older stamp.
                Write(new Stamp { Until = now.AddDays(-1), CheckedAt = now, SeenAt = now });
                return Result.Ended;
            }
            Write(new Stamp { Until = Until, CheckedAt = now, SeenAt = now });
            return Result.Open;
        }
        catch (CloudException ce) when (ce.Status == 401) { return Result.SignIn; }
        catch (CloudException ce) when (ce.Status != 0) { return Result.NeedsConnection; }   // the server answered with an error
        catch (CloudException)
        {
            // The clock-back test runs before the end-date test, because a clock turned back could
            // make the end date look unreached.
            var s = Read();
            if (s == null) return Result.NeedsConnection;                  // offline with no stamp
            Until = s.Until;
            if (now < s.SeenAt.AddHours(-SeenHours)) return Result.NeedsConnection;   // the clock was turned back
            if (s.Until.HasValue && now >= s.Until.Value)                  // the test ran out between checks
            {
                return Result.Ended;
            }
            if (now > s.CheckedAt.AddDays(OfflineDays))                    // kept too long offline
            {
                return Result.NeedsConnection;
            }
            // Moving SeenAt forward on each offline open raises the clock-back limit, while
            // CheckedAt stays at the last online check so the offline limit still applies.
            s.SeenAt = now;
            Write(s);
            return Result.Open;
        }
    }

    /// <summary>
    /// Each sign-in the user completes leads to another check, and after three rounds without Open
    /// the gate refuses.
    /// </summary>
    public static async Task<bool> GateAsync()
    {
        for (var tries = 0; tries < 3; tries++)
        {
            switch (await CheckAsync())
            {
                case Result.Open: return true;
                case Result.Ended:
                    CzAsk.Tell(null, "WelroVia test version", "Your test period has ended. Your data is kept. Ask the person who gave you access to extend it.");
                    return false;
                case Result.NeedsConnection:
                    CzAsk.Tell(null, "WelroVia test version", "The test version needs an internet connection to check your access. Connect and open it again.");
                    return false;
                default:
                {
                    var sign = new SignInWindow();
                    if (sign.ShowDialog() != true) return false;
                    break;
                }
            }
        }
        return false;
    }

    public static void Watch(System.Windows.Window window)
    {
        // The timer ticks on the window's dispatcher thread, so the message and Close run on the
        // UI thread.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        timer.Tick += async (s, e) =>
        {
            if (await CheckAsync() != Result.Ended) return;
            timer.Stop();
            CzAsk.Tell(window, "WelroVia test version", "Your test period has ended, so the app will close. Your data is kept. Ask the person who gave you access to extend it.");
            window.Close();
        };
        timer.Start();
    }
}
