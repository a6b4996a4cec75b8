using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using WelroVia.Desktop.Cloud;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Livestock;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Reporting;
using RevitLandscapePlugin.Core.Water;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Manage
{
    /// <summary>
    /// The farm management window: the project's farm records in tabs grouped by section,
    /// with an owner's summary of a year.
    /// </summary>
    public sealed partial class ManagementWindow : CzDialogWindow
    {
        /// <summary>
        /// The one-page owner summary of a year: the season in plain owner's words. Goes to the
        /// farm's reports in the cloud, where the phones find it, or to a PDF the owner keeps.
        /// </summary>
        private async System.Threading.Tasks.Task OwnerPage(YearReview review, bool send)
        {
            ManageForm form = new ManageForm(this, "Owner's summary",
                "One page in plain words: the harvest, the water, what to look at and what comes next.",
                send ? "Send to the farm" : "Save as PDF");
            // The note is read through this getter after the dialog closes, so it holds what the
            // user typed.
            System.Func<string> note = form.Notes("A note from you (optional)", "");
            // If the dialog is cancelled, no file is written and nothing is sent.
            if (form.ShowDialog() != true) return;

            string html = OwnerHtml(review, note());
            if (!send)
            {
                SaveFileDialog dlg = new SaveFileDialog { FileName = "Owner summary " + review.Year + ".pdf", Filter = "PDF|*.pdf", AddExtension = true };
                if (dlg.ShowDialog(this) != true) return;
                // The HTML page is written beside the chosen PDF under the same name, so
                // "report.pdf" gets "report.html" in the same folder.
                string page = Path.ChangeExtension(dlg.FileName, ".html");
                // The page is written as UTF-8 without a byte-order mark.
                File.WriteAllText(page, html, new System.Text.UTF8Encoding(false));
                string err = await ReportPdfExporter.ExportAsync(page, dlg.FileName, ReportPaper.A4);
                if (err == null)
                {
                    // The HTML page is removed only once the PDF exists. An IOException here is
                    // ignored so the PDF still opens. On failure the page is kept for the toast to
                    // point at.
                    try { File.Delete(page); } catch (IOException) { }
                    // UseShellExecute is required on .NET 8 to open a PDF in the user's default
                    // viewer rather than try to run it as a program.
                    Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
                }
                else
                {
                    CzToast.Show("PDF not made (" + err + "); the HTML page is beside it.", CzToastKind.Error);
                }
            }
            else
            {
                ProjectCloudLink link = _state.Project.Cloud;
                // Sending needs both a cloud site on the project and a signed-in client. The link
                // itself may be null.
                if (link?.SiteId == null || !CloudClient.Current.SignedIn)
                {
                    CzToast.Show("Sign in and save the project to the cloud first (project menu): the phones work on that farm site.",
                        CzToastKind.Warning);
                    return;
                }
                // Each send gets its own folder, named by a GUID as 32 hex digits, so two sends
                // never overwrite each other's files.
                string workDir = Path.Combine(Path.GetTempPath(), "WelroVia-reports", System.Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(workDir);
                string page = Path.Combine(workDir, "owner.html");
                string pdf = Path.Combine(workDir, "owner.pdf");
                File.WriteAllText(page, html, new System.Text.UTF8Encoding(false));
                try
                {
                    string err = await ReportPdfExporter.ExportAsync(page, pdf, ReportPaper.A4);
                    // A failed export returns here, so nothing is uploaded.
                    if (err != null) { CzToast.Show("PDF not made: " + err, CzToastKind.Error); return; }
                    await CloudClient.Current.UploadReportAsync(link.SiteId, pdf,
                        _state.Project.Name + " - " + Tx("Owner's summary") + " " + review.Year, "season");
                    CzToast.Show(Tx("Review sent to the farm: open it on the phone under Reports."), CzToastKind.Done);
                }
                catch (CloudException ex)
                {
                    CzToast.Show("The report was not sent: " + ex.Message, CzToastKind.Error);
                }
            }
        }

        /// <summary>The sections, by a stable key, grouped for navigation, each with the stable
        /// keys (<see cref="TabItem.Tag"/>) of the tabs it holds.</summary>
        internal static readonly (string Key, string Label, string[] Pages)[] Groups =
        {
            ("today", "Today", new[] { "today", "tasks" }),
            ("field", "Field work", new[] { "spray", "harvest", "visits", "process" }),
            ("measurements", "Measurements", new[] { "measure", "sensors", "health" }),
            ("people", "Team and stock", new[] { "team", "stock" }),
            ("review", "Review", new[] { "review", "audit" }),
        };

        private void Tabs_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Only the tab control's own selection: its pages host the inner TabControls and
            // lists, whose selection changes arrive as this same routed event as they bubble.
            if (!ReferenceEquals(e.Source, _tabs)) return;
            ShowGroups();
            Render();
        }

        private void Help_Click(object sender, RoutedEventArgs e)
        {
            HelpPanel.Show(this, "farm." + CurrentGroup);
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => Render();

        /// <summary>A date the way the project records it, or null.</summary>
        internal static System.DateTime? ParseDate(string s) => ManagementDates.Parse(s);
    }
}
