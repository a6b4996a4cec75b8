/*
 * Stops the public page of one published lot of the project's cloud site. The method first needs a
 * site id and a signed-in cloud client, then fetches the lots, lets the user pick one in a form,
 * and sends the unpublish request for the chosen lot. Cloud failures are shown as error toasts.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;
using WelroVia.Desktop.Cloud;

namespace WelroVia.Desktop.Manage
{
    /// <summary>
    /// The control desk for pages already published: listing a site's lots and stopping a public page,
    /// after which the QR codes printed for that lot stop working.
    /// </summary>
    public sealed partial class ManagementWindow : CzDialogWindow
    {
        private async Task UnpublishAsync()
        {
            // Returns silently when the project has no cloud link or site id, or when nobody is
            // signed in.
            if (!(this._state.Project.Cloud is { SiteId: string siteId } && CloudClient.Current.SignedIn))
            {
                return;
            }
            try
            {
                // ConfigureAwait(true) keeps the continuation on the UI thread, which the toast
                // and dialog below need.
                var lots = await CloudClient.Current.TraceListAsync(siteId).ConfigureAwait(true);
                if (lots.Count == 0)
                {
                    CzToast.Show(Tx("No lot is published."), CzToastKind.Info);
                    return;
                }
                var dlg = new ManageForm(this, "Stop a public page", "The QR codes already printed for this lot will stop working.", "Stop the page");
                // The lot name serves as both value and label, and the first lot is preselected.
                // The returned getter is read only after the dialog closes, so it gives the final
                // selection.
                Func<string> lot = dlg.Choice("Lot", lots.Select(l => (l.Lot, l.Lot)), lots[0].Lot, false);
                if (dlg.ShowDialog() != true)
                {
                    return;
                }
                await CloudClient.Current.UnpublishTraceAsync(siteId, lot()).ConfigureAwait(true);
            }
            catch (CloudException xc)
            {
                // Only cloud errors are caught here; any other exception propagates to the caller.
                CzToast.Show(xc.Message, CzToastKind.Error);
            }
        }
    }
}
