using System;
using System.IO;
using System.Windows;
using RevitLandscapePlugin.Core.Climate;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Services;
using WelroVia.Desktop.Cloud;
using WelroVia.Desktop.Shell;

namespace WelroVia.Desktop;

/// <summary>
/// The program's start: the theme, the translations and F1 help for every window, what the
/// shared code reads from this machine, the terms, then the main window. <c>--selftest &lt;folder&gt;</c>
/// opens the sample orchard in that folder and runs the self test on it; <c>--study &lt;folder&gt;
/// &lt;project.welrovia&gt; [lang]</c> opens that project and runs the unattended study into the folder.
/// </summary>
public sealed class App : Application
{
    [STAThread]
    public static void Main(string[] args)
    {
        var app = new App();
        AppTheme.Install(app);
        Tr.Install(typeof(App).Assembly);
        HelpPanel.Register();
        // ERA5 comes from the cloud's shared archive when signed in.
        ClimateDownloader.Era5Json = CloudClient.Current.Era5JsonAsync;
        // The library editor saves to the library this program reads.
        PlantLibraryEditorService.LibraryPathOverride = AppState.LibraryPath;
        (Units.System, Units.Area) = UiSettingsService.GetUnits();
        // The map uses the tile sources the server gave last; the next answer is fetched now.
        _ = MapTiles.RefreshAsync();

        // The terms are asked before the main window (once per version); refused, the program ends.
        // Closing that question alone must not end the application before it runs.
        app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        if (!Legal.TermsWindow.Ask()) return;
        app.ShutdownMode = ShutdownMode.OnLastWindowClose;

        var window = new MainWindow();
        // The licence is checked at the start, then once a day while the program is open.
        _ = Licence.StartAsync(window.ProjectFarmId);
        Licence.Watch(() => window.ProjectFarmId);

        var test = Array.IndexOf(args, "--selftest");
        if (test >= 0 && test + 1 < args.Length)
        {
            var folder = Path.GetFullPath(args[test + 1]);
            window.Open(SelfTest.SampleProject(folder));
            window.Loaded += async (_, _) => await SelfTest.Run(window, folder);
        }
        var study = Array.IndexOf(args, "--study");
        if (study >= 0 && study + 2 < args.Length)
        {
            var folder = Path.GetFullPath(args[study + 1]);
            var project = Path.GetFullPath(args[study + 2]);
            var lang = study + 3 < args.Length ? args[study + 3] : Tr.Language;
            // The study runs only on its project: one that can't be opened has shown its error.
            if (window.Open(project))
                window.Loaded += async (_, _) => await window.RunOrchestratedAsync(folder, project, lang);
        }
        app.Run(window);
    }
}
