/*
 * Shows a short message while ReportPdfExporter turns an HTML report into a PDF, then closes
 * itself. The export starts when the window has loaded and the window closes as soon as the export
 * finishes. Error keeps the string the exporter returns, for the caller to read after the window
 * closes.
 */
using System.Windows;
using RevitLandscapePlugin.Core.Reporting;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI {
    // Shows while the report is saved as a PDF; Error holds the exporter's result.
    public sealed class ReportPdfWindow : Window {
        public string Error { get; private set; }
        public ReportPdfWindow(string htmlPath, string pdfPath, ReportPaper paper) {
            Title = "Saving PDF";
            Width = 360;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            SetResourceReference(StyleProperty, "CZ.Window");
            var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(24) };
            panel.Children.Add(CzText.Body("Saving the report as a PDF. This takes a moment for a long report..."));
            Content = panel;
            // Starting the export in Loaded lets the message appear before the export is awaited.
            Loaded += async (_, __) => {
                Error = await ReportPdfExporter.ExportAsync(htmlPath, pdfPath, paper);
                Close();
            };
        }
    }
}
