/*
 * Builds the management window's settings form, rebuilds the farm advice in the background, and
 * publishes one harvest lot as a public trace page with crate QR labels saved as a PDF. The
 * settings editors write straight into `_data.Settings`, then set `_state.Dirty` and most also
 * call `_changed`. The advice rebuild runs through `BackgroundWork`, which disables the window and
 * calls `PrepareScene` before and after the work. `PublishTrace` needs a cloud site and a
 * signed-in client, then goes through these steps in order: pick a lot, confirm, publish, choose
 * where to save, write HTML, export the PDF, and open it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelroVia.Desktop.Cloud;
using System.Text;
using Microsoft.Win32;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Production;
using RevitLandscapePlugin.Core.Reporting;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Manage
{
    public sealed partial class ManagementWindow : CzDialogWindow
    {
        #region Settings window

        // One screen for the figures that decide when work pays and what a spray may cost — these sit on
        // this computer and go up with the project. A repeat of the settings on Review › Audits (ManagementWindow.AuditAndGroups.cs,
        // RenderAudit), which is the fuller form: no button opens it.
        private void SettingsMenu(Button anchor)
        {
            // The editors below write into this settings object itself, so each change takes
            // effect at once with no separate save step.
            ManagementSettings s = _data.Settings;
            System.Windows.Controls.Grid grid = new();
            // Adds a numeric row and returns its box; the value is applied only when the box loses
            // focus.
            TextBox Number(string label, string unit, double value, Action<double> set)
            {
                TextBox box = CzFormGrid.AddNumericRow(grid, label, unit,
                    value.ToString("0.##", CultureInfo.InvariantCulture));
                box.LostFocus += (_, _) =>
                {
                    // Commas become dots, so "2,5" parses as 2.5; text that still fails to parse
                    // leaves the setting unchanged and the project clean.
                    if (double.TryParse(box.Text.Replace(',', '.'),
                            NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                    {
                        set(v);
                        _state.Dirty = true;
                        _changed?.Invoke();
                    }
                };
                return box;
            }
            TextBox currency = CzFormGrid.AddTextRow(grid, "Money unit", s.Currency);
            currency.LostFocus += (_, _) =>
            {
                // Blank input is ignored, so the money unit never becomes empty; the unit labels
                // on the rows below are fixed when the form is built.
                if (!string.IsNullOrWhiteSpace(currency.Text)) { s.Currency = currency.Text.Trim(); _state.Dirty = true; }
            };
            Number("Daily wage", s.Currency + " / day", s.DailyWage, v => s.DailyWage = v);
            Number("Piece rate", s.Currency, s.PieceRate, v => s.PieceRate = v);
            ComboBox unit = CzFormGrid.AddChoiceRow(grid, "Per", "", UnitLabels.Values.ToList(),
                UnitLabels.TryGetValue(s.PieceUnit, out string u) ? u : UnitLabels[s.PieceUnit = "meter"]);
            unit.SelectionChanged += (_, _) =>
            {
                // The row's items are the labels; the key behind the chosen label is stored.
                string label = (string)((ComboBoxItem)unit.SelectedItem).Tag;
                // This reverse lookup from label to key takes the first match, so it depends on
                // every label in `UnitLabels` being distinct.
                s.PieceUnit = UnitLabels.First(kv => kv.Value == label).Key;
                _state.Dirty = true;
            };
            // The box size is floored at 1 kg, so entering 0.4 stores 1.
            Number("Box size", "kg", s.CrateKg, v => s.CrateKg = Math.Max(1, v));
            Number("Guaranteed minimum per day", s.Currency, s.MinimumDailyWage, v => s.MinimumDailyWage = v);
            Number("Do not spray above wind", "m/s", s.SprayMaxWindMs, v => s.SprayMaxWindMs = v);
            Number("Do not spray above temperature", "°C", s.SprayMaxTempC, v => s.SprayMaxTempC = v);
            // Days are whole numbers: 6.4 is stored as 6 and 7.6 as 8.
            Number("Warn before expiry", "days", s.ExpiryWarningDays, v => s.ExpiryWarningDays = (int)Math.Round(v));
            StackPanel audits = new();
            foreach ((string key, string label) in AuditsInOrder)
            {
                CheckBox box = new() { Content = label, IsChecked = s.Audits.Contains(key) };
                box.Click += (_, _) =>
                {
                    if (box.IsChecked.GetValueOrDefault())
                    {
                        // The `Contains` check keeps the key list free of duplicates when a box is
                        // ticked again.
                        if (!s.Audits.Contains(key)) s.Audits.Add(key);
                    }
                    else
                    {
                        s.Audits.Remove(key);
                    }
                    _state.Dirty = true;
                    _changed?.Invoke();
                };
                audits.Children.Add(box);
            }
            ManageForm form = new(this, "Settings", "Figures the farm works with: they sit on this computer, and go up with the project.",
                Tx("Done"));
            form.Wide(new StackPanel { Children = { grid, audits } });
            form.ShowDialog();
        }

        #endregion

        #region Checklists

        // The records that can be kept, in the order they are offered.
        private static readonly (string Key, string Label)[] AuditsInOrder =
        {
            new(AuditKeys.QRCode, "Code tied to a plant"),
            new(AuditKeys.NewObservation, "Field record: disease, pest or stress"),
            new(AuditKeys.NewInput, "Input used"),
            new(AuditKeys.NewLandClearing, "Land cleared"), new(AuditKeys.NewIrrigationInspection, "Drip inspected"),
            new(AuditKeys.NewWaterTest, "Water tested"), new(AuditKeys.NewSoilTest, "Soil tested"),
            new(AuditKeys.NewJournalEntry, "Journal entry"),
            new(AuditKeys.NewHarvest, "Harvest recorded"), new(AuditKeys.NewHarvestLot, "Lot labelled"),
            new(AuditKeys.NewPalletLoading, "Pallet loaded"), new(AuditKeys.NewPalletTest, "Package tested"),
            new(AuditKeys.NewShipment, "Sale recorded"),
        };

        #endregion
        #region Advice

        // A repeat of RefreshAdvice, which the sync runs: no button opens it.
        private void AdviceMenu(Button anchor)
        {
            // Build the advice off the window's own thread, so the window stays responsive while it is
            // worked out.
            BackgroundWork(Tx("Reading the season…"), async () =>
            {
                // The outer try guarantees the closing `PrepareScene` runs whether the build
                // succeeds or fails.
                try
                {
                    try
                    {
                        (WelroViaHost.Current as AppHost)?.PrepareScene();
                        // The data object is captured before the await, so the result is stored on
                        // the object that was current when the work started.
                        ManagementData data = _data;
                        // `BuildAdvice` runs on a pool thread; control returns here on the
                        // window's thread to store the result.
                        FarmAdvice advice = await System.Threading.Tasks.Task.Run(BuildAdvice);
                        data.Advice = advice;
                    }
                    catch (Exception)
                    {
                        // Any failure clears the advice instead of keeping an older result.
                        _data.Advice = null;
                    }
                }
                finally
                {
                    // Errors from this closing `PrepareScene` are swallowed so they cannot replace
                    // an earlier outcome.
                    try
                    {
                        (WelroViaHost.Current as AppHost)?.PrepareScene();
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }

        #endregion

        #region Background work

        // Locks the window and shows the wait cursor while the work runs.
        private async Task BackgroundWork(string text, Func<Task> work)
        {
            // Disabling the whole window blocks further clicks until the work ends.
            IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;
            CzToast.Show(text, CzToastKind.Info);
            // The finally block restores the cursor and re-enables the window even if the work
            // throws.
            try
            {
                (WelroViaHost.Current as AppHost)?.PrepareScene();
                await work();
            }
            finally
            {
                // A failure here is swallowed so the cursor and `IsEnabled` are still restored.
                try
                {
                    (WelroViaHost.Current as AppHost)?.PrepareScene();
                }
                catch (Exception)
                {
                }
                Mouse.OverrideCursor = null;
                IsEnabled = true;
            }
        }

        #endregion

        #region Traceability

        // Publishes a public page for one lot, then offers QR labels for its crates as a PDF.
        private async Task PublishTrace()
        {
            ProjectCloudLink cloud = _state.Project.Cloud;
            // Both a cloud site id and a signed-in client are required, because the page is
            // published under that site.
            if (cloud?.SiteId == null || !CloudClient.Current.SignedIn)
            {
                CzToast.Show("Sign in and save the project to the cloud first (project menu): the phones work on that farm site.", CzToastKind.Info);
                return;
            }
            // With no lot numbers on any harvest there is nothing to choose, so the method stops
            // before showing the form.
            List<string> lots = Traceability.Lots(_production.Harvests);
            if (lots.Count == 0)
            {
                CzToast.Show(Tx("No lot yet: give harvests a lot number first."), CzToastKind.Info);
                return;
            }
            ManageForm form = new(this, "Traceability", "A public page for one lot, and QR labels for its crates. Anyone with the QR code can open the page.", "Continue");
            // `Choice` returns a reader, which is called only after the dialog closes to get the
            // chosen lot.
            Func<string> lot = form.Choice("Lot", lots.Select(l => (l, l)), lots[0], false);
            if (form.ShowDialog() != true) return;
            TraceLot trace = Traceability.Build(_state.Project, lot(), _state.Species);
            // If no trace can be built for the chosen lot, the method returns with no message.
            if (trace == null) return;
            // These entries list sprays closer to the harvest than their label allows; they are
            // added to the confirmation text.
            List<string> tooClose = Traceability.TooClose(_state.Project, trace);
            StringBuilder text = new();
            text.AppendLine($"{trace.Farm} · {trace.Crop} · {trace.FirstHarvest} · {Units.Text(trace.QuantityKg, "kg", "#,0")}");
            text.AppendLine(Tx("{0} sprays are shown, with their dates and products. Workers' names, costs and the farm's position are not.")
                .Replace("{0}", trace.Treatments.Count.ToString(CultureInfo.InvariantCulture)));
            if (tooClose.Count > 0)
                text.AppendLine(Tx("Closer to the harvest than the label allows (days):") + " " + string.Join("; ", tooClose));
            // The last argument is true exactly when some spray is too close, so the confirm call
            // knows a warning is included.
            if (!CzAsk.Confirm(this, Tx("Publish this lot?"), text.ToString(), Tx("Publish"), Tx("Keep"), tooClose.Count > 0)) return;

            string link;
            try
            {
                link = await CloudClient.Current.PublishTraceAsync(cloud.SiteId, trace);
            }
            catch (CloudException ex)
            {
                // A cloud failure shows its message and stops; nothing is written to disk.
                CzToast.Show(ex.Message, CzToastKind.Error);
                return;
            }

            SaveFileDialog dialog = new()
            {
                FileName = "Labels " + trace.Lot + ".pdf",
                Filter = "PDF|*.pdf",
                AddExtension = true
            };
            // Cancelling the save still leaves the page published; only the link is copied to the
            // clipboard.
            if (dialog.ShowDialog(this) != true)
            {
                Clipboard.SetText(link);
                CzToast.Show(Tx("Published. The link was copied."), CzToastKind.Done);
                return;
            }
            // The HTML is written next to the chosen PDF with the same name, because the exporter
            // converts from that file.
            string html = Path.ChangeExtension(dialog.FileName, ".html");
            string language = UiSettingsService.GetLanguage();
            // Arabic sets the right-to-left flag, and a missing language falls back to "en"; the
            // file is written as UTF-8 without a byte-order mark.
            File.WriteAllText(html, Traceability.LabelsHtml(trace, link, QrPngBase64(link), Tx, language == "ar", language ?? "en"),
                new UTF8Encoding(false));
            // A null result means the PDF was made; any other value is the error text shown below.
            string error = await ReportPdfExporter.ExportAsync(html, dialog.FileName, ReportPaper.A4);
            if (error != null)
            {
                CzToast.Show("PDF not made (" + error + "); the HTML page is beside it.", CzToastKind.Error);
                return;
            }
            try
            {
                // Only an IOException is ignored here, so a locked HTML file does not stop the PDF
                // from opening.
                File.Delete(html);
            }
            catch (IOException)
            {
            }
            // `UseShellExecute` opens the PDF in whatever app the system associates with .pdf.
            Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
        }

        #endregion

        #region Lookups and helpers

        /// <summary>
        /// Maps each stored piece-rate unit key to its display label, using ordinal key matching;
        /// the settings form lists these labels in dictionary order.
        /// </summary>
        private static readonly Dictionary<string, string> UnitLabels = new(StringComparer.Ordinal)
        {
            ["meter"] = "metre (m)", ["foot"] = "foot (ft)", ["inch"] = "inch (in)",
            ["yard"] = "yard (yd)", ["kilometer"] = "kilometre (km)", ["mile"] = "mile (mi)"
        };

        #endregion
    }
}
