using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;
using RevitLandscapePlugin.Services;

namespace WelroVia.Desktop;

/// <summary>
/// The whole-app theme switch. Three choices — dark, light, follow Windows —
/// and a live one: swapping the palette resource restyles open windows,
/// and their frames are restyled with it.
/// </summary>
public static class AppTheme
{
    const string LightUri = "pack://application:,,,/WelroVia.Ui;component/Themes/WelroVia.Light.xaml";
    const string DarkUri = "pack://application:,,,/WelroVia.Ui;component/Themes/WelroVia.Dark.xaml";

    /// <summary>dark | light, plus system: follow Windows, including a
    /// change made in Windows settings while the app is open.</summary>
    public static string Mode { get; private set; } = "system";
    public static bool IsDark { get; private set; }

    /// <summary>Fired when the resolved mode flips, after resources swap
    /// and frames restyle — views that bake theme colours into drawings
    /// and code-behind boxes repaint here.</summary>
    public static event System.Action? Changed;

    public static void Install(Application app, string? forcedMode = null)
    {
        // A forced mode is used but not persisted.
        Mode = forcedMode ?? UiSettingsService.GetAppTheme();
        // The palette goes first among the merged dictionaries.
        app.Resources.MergedDictionaries.Insert(0, new ResourceDictionary
            { Source = new Uri(Resolve() ? DarkUri : LightUri) });
        // Follow the OS while the app is open.
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            // Only general preference changes matter, and only when
            // following Windows.
            if (e.Category != UserPreferenceCategory.General || Mode != "system")
                return;
            // SystemEvents raises this off the UI thread, so resources are touched only through
            // the dispatcher.
            app.Dispatcher.Invoke(Apply);
        };
    }

    /// <summary>Set and persist — the settings menu calls this.</summary>
    public static void Set(string mode)
    {
        Mode = mode;
        UiSettingsService.SetAppTheme(mode);
        Apply();
    }

    static bool Resolve()
    {
        // && binds tighter than ||. Any mode other than "dark" or "system" resolves to light. This
        // also updates IsDark.
        return IsDark = Mode == "dark" || Mode == "system" && WindowsUsesDarkApps();
    }

    /// <summary>
    /// Swap the palette dictionary when its source changed, then restyle
    /// the chrome every open window owns.
    /// </summary>
    static void Apply()
    {
        var app = Application.Current;
        // Read before Resolve overwrites IsDark.
        var wasDark = IsDark;
        var dark = Resolve();
        var merged = app.Resources.MergedDictionaries;
        // The palette is always merged first (Install inserts it at 0).
        var want = new Uri(dark ? DarkUri : LightUri);
        if (merged.Count > 0 && merged[0].Source != want)
            merged[0] = new ResourceDictionary { Source = want };
        foreach (Window w in app.Windows) StyleFrame(w);
        // Fires only on a real flip. For example, going from system to dark while already dark
        // does not fire.
        if (wasDark != dark) Changed?.Invoke();
    }

    /// <summary>Whether the Windows apps theme is dark — read from the
    /// personalise setting.</summary>
    public static bool WindowsUsesDarkApps()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // Only an int 0 means dark. A missing key or another type reads as light.
            return (k?.GetValue("AppsUseLightTheme") as int?) is 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>DWM attribute for a dark title bar and caption buttons.</summary>
    const int DwmUseImmersiveDarkMode = 20;
    /// <summary>Win11 22H2: 1 None, 2 Mica, 3 Acrylic, 4 MicaAlt — per
    /// window.</summary>
    const int DwmSystemBackdropType = 38;
    const int DwmBackdropMica = 2;
    /// <summary>Windows that opted into the Mica ground; membership is set
    /// before the window shows, so every restyle reads the same set.</summary>
    static readonly System.Collections.Generic.HashSet<Window> MicaWindows = new();

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute,
                                            ref int value, int size);

    public static void StyleFrame(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // Mica needs Windows 11 22H2 or later and a transparent client;
        // everything else keeps the opaque app backdrop behind it.
        if (MicaWindows.Contains(window) && hwnd != IntPtr.Zero
            && Environment.OSVersion.Version.Build >= 22621)
        {
            window.Background = System.Windows.Media.Brushes.Transparent;
            if (HwndSource.FromHwnd(hwnd)?.CompositionTarget is { } target)
                target.BackgroundColor =
                    System.Windows.Media.Colors.Transparent;
        }
        else
        {
            // A resource reference, so the backdrop follows the theme.
            window.SetResourceReference(
                System.Windows.Controls.Control.BackgroundProperty, "CZ.Brush.AppBackdrop");
        }
        // Before the handle exists only the WPF background is set; SourceInitialized restyles
        // later.
        if (hwnd == IntPtr.Zero) return;
        // A missing dwmapi entry point throws here, and the returned HRESULTs are ignored.
        try
        {
            int dark = IsDark ? 1 : 0;
            DwmSetWindowAttribute(hwnd, DwmUseImmersiveDarkMode, ref dark,
                                  sizeof(int));
            // Sent for every window. Only windows with a transparent client show it.
            var backdrop = DwmBackdropMica;
            DwmSetWindowAttribute(hwnd, DwmSystemBackdropType, ref backdrop,
                                  sizeof(int));
        }
        catch (Exception)
        {
            // Never a reason to fail to open a window.
        }
    }

    /// <summary>
    /// Ask for DWM's Mica ground for a window. The opt-in is two things,
    /// both required — a transparent client and the backdrop attribute.
    /// </summary>
    public static void UseMicaGround(Window window)
    {
        // Added before the first StyleFrame so that call already sees the opt-in. Closed drops the
        // reference.
        MicaWindows.Add(window);
        window.Closed += (_, _) => MicaWindows.Remove(window);
        // The handle exists only after SourceInitialized; style again then.
        window.SourceInitialized += (_, _) => StyleFrame(window);
        StyleFrame(window);
    }
}
