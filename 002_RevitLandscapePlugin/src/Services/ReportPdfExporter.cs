using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using RevitLandscapePlugin.Core.Reporting;

namespace RevitLandscapePlugin.Services
{
    /// <summary>
    /// Print an assembled report page to PDF through the WebView2 runtime already shipped for the
    /// panel. No new runtime and no wkhtmltopdf dependency to install per workstation: the
    /// renderer is the same Chromium the panel runs in, so what was drawn on screen is what is
    /// printed, charts and maps included.
    ///
    /// The settings here choose the paper, with no margins. Background printing is on so the
    /// map colours survive the print.
    /// </summary>
    public static class ReportPdfExporter
    {
        /// <summary>
        /// Inches of landscape sheets: the width is the long edge.
        /// </summary>
        private const double A4Width = 11.693;
        private const double A4Height = 8.268;
        private const double A3Width = 16.535;
        private const double A3Height = 11.693;

        /// <summary>
        /// Returns null on success and a message on any failure. Nothing is thrown to the caller.
        /// </summary>
        public static async Task<string?> ExportAsync(string htmlPath, string pdfPath, ReportPaper paper, TimeSpan? timeout = null)
        {
            // CoreWebView2 needs a host window even when nothing is ever shown: create it
            // off-screen. The main panel is a tabbed WebView2 and cannot be reused for print,
            // which would steal the tab out from under the user.
            var window = new System.Windows.Window
            {
                Width = 400, Height = 300,
                Left = -20000, Top = -20000,
                ShowInTaskbar = false,
                WindowStyle = System.Windows.WindowStyle.None,
                ShowActivated = false
            };
            var webView = new WebView2();
            window.Content = webView;
            // Showing it creates the window handle WebView2 needs. ShowActivated false keeps focus
            // where the user left it.
            window.Show();

            try
            {
                // Its own profile under local application data. The default creates
                // msedgewebview2.exe.WebView2 folders in whatever directory Revit was launched
                // from.
                var profileRoot = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "RevitLandscapePlugin", "WebView2UserData");
                var env = await CoreWebView2Environment.CreateAsync(null, profileRoot);
                await webView.EnsureCoreWebView2Async(env);

                var tcs = new TaskCompletionSource<bool>();
                webView.CoreWebView2.NavigationCompleted += (s, e) => tcs.TrySetResult(e.IsSuccess);
                webView.CoreWebView2.Navigate(new Uri(Path.GetFullPath(htmlPath)).AbsoluteUri);
                var wait = timeout ?? TimeSpan.FromSeconds(90);
                // A timeout and a failed navigation are reported the same way.
                if (await Task.WhenAny(tcs.Task, Task.Delay(wait)) != tcs.Task || !tcs.Task.Result)
                    return "The report page did not finish loading.";

                // Give the maps a beat to draw before Chromium snapshots the page.
                await Task.Delay(800);

                // Landscape comes from these sizes: the long edge is handed over as the width.
                var paperInch = paper == ReportPaper.A3 ? A3Height : A4Height;
                var lengthInch = paper == ReportPaper.A3 ? A3Width : A4Width;
                var settings = env.CreatePrintSettings();
                settings.Orientation = CoreWebView2PrintOrientation.Portrait;
                settings.PageWidth = lengthInch;   // the long edge is the width
                settings.PageHeight = paperInch;
                settings.MarginTop = settings.MarginBottom = settings.MarginLeft = settings.MarginRight = 0;
                // Without this, map colours drawn as backgrounds would print blank.
                settings.ShouldPrintBackgrounds = true;
                settings.ShouldPrintHeaderAndFooter = false;
                settings.ScaleFactor = 1.0;

                // The target folder is created first so the print call does not fail on a missing
                // path.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pdfPath))!);
                var ok = await webView.CoreWebView2.PrintToPdfAsync(pdfPath, settings);
                return ok ? null : "The PDF could not be written.";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            finally
            {
                // Dispose the controller - otherwise the user-data folder stays locked and the
                // next report's EnsureCoreWebView2Async fails - then close the host.
                webView.Dispose();
                // The host closes only after the controller has been disposed.
                window.Close();
            }
        }
    }
}
