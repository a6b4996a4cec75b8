/*
 * Edits the farm's bought-in feeds with their prices and monthly stock, overrides a group's ration
 * for one feeding stage, and shows an event's photos. Both editors build a ManageForm and show it
 * modally. They write into _data or the group only when the dialog returns true, and then call
 * Changed(). Local photos load before the photo dialog opens; photos sent from the phone download
 * after it appears. Each thumbnail opens its file in the default app when clicked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Core.Livestock;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Manage;

public sealed partial class AnimalsWindow : CzDialogWindow
{
    private void EditFeeds()
    {
        FeedLibrary lib = FeedLibrary.Default;
        // Keys the farm's current feeds by id, so each library row below can be prefilled with the
        // farm's own price and stock.
        var byId = LivestockFeeding.FarmFeeds(_data, lib).ToDictionary(f => f.Feed.Id);
        var form = new ManageForm(this, "Feeds and prices",
            $"The feeds the farm has or can buy, at the farm's own price ({Currency} per kg as fed). " +
            "The prices given are rough estimates: put your own. A stock limits a feed a month for the whole farm.",
            "Save");
        var rows = new List<(FeedItem Item, CheckBox On, TextBox Price, TextBox Stock)>();
        // Lists only feeds the farm buys; farm-grown feeds are offered later, in EditRation, for
        // ruminants.
        foreach (var it in lib.Feeds.Where(f => !f.FromFarm))
        {
            bool has = byId.TryGetValue(it.Id, out var cur);
            var on = new CheckBox { IsChecked = has, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0), ToolTip = "On the farm's list" };
            // The price is the farm's own price if the feed is on its list, otherwise the library
            // price. It is written in invariant culture with up to three decimals, so 0.25 shows
            // as "0.25".
            var price = new TextBox { Width = 70, Text = (has ? cur.Price : it.Price).ToString("0.###", CultureInfo.InvariantCulture), ToolTip = $"{Currency} / kg" };
            // An empty stock box means the feed has no monthly limit.
            var stock = new TextBox { Width = 80, Text = has && cur.DeliveryKg.HasValue ? cur.DeliveryKg.Value.ToString("0", CultureInfo.InvariantCulture) : string.Empty, ToolTip = "kg a month on hand (empty = no limit)", Margin = new Thickness(10, 0, 0, 0) };
            var line = new StackPanel { Orientation = Orientation.Horizontal };
            line.Children.Add(on);
            line.Children.Add(price);
            line.Children.Add(ShellUi.Text($"{Currency}/kg", 12, null, "CZ.Brush.InkMuted", false));
            line.Children.Add(stock);
            line.Children.Add(ShellUi.Text("kg a month", 12, null, "CZ.Brush.InkMuted", false));
            // Only the unit labels that are TextBlocks get this alignment; the checkbox and text
            // boxes keep their own margins.
            foreach (var t in line.Children.OfType<TextBlock>())
            {
                t.VerticalAlignment = VerticalAlignment.Center;
                t.Margin = new Thickness(6, 0, 0, 0);
            }
            form.Row(it.Name, line);
            rows.Add((it, on, price, stock));
        }
        // Returns the first error message for a checked row whose price Num cannot read, or null
        // to accept the form. Unchecked rows and stock boxes are not checked.
        form.Validate(() => rows.Where(r => r.On.IsChecked.GetValueOrDefault())
            .Select(r => Num(r.Price.Text) is null ? r.Item.Name + ": the price is not a number." : null)
            .FirstOrDefault(x => x is not null));
        if (form.ShowDialog() != true) return;
        // Replaces the whole list with only the checked rows, so unticking a feed removes it. A
        // stock box that Num cannot read is saved as null, which means no limit.
        _data.Feeds = rows.Where(r => r.On.IsChecked.GetValueOrDefault())
            .Select(r => new FarmFeed
            {
                FeedId = r.Item.Id,
                Price = Num(r.Price.Text) ?? r.Item.Price,
                KgPerMonth = Num(r.Stock.Text),
            })
            .ToList();
        Changed();
    }

    private void EditRation(LivestockGroup g, string stage, Ration current, AnimalSpecies sp)
    {
        StageNeed n = current.Need;
        // For poultry, FeedKg is in kilograms, so 0.12 shows as "120 g". Other species show creep
        // concentrate when CreepKg is above zero, and energy, protein and intake otherwise.
        string what = sp.IsPoultry
            ? $"Needs {n.FeedKg * 1000:0} g of feed a day at {n.Kcal:0} kcal/kg, {n.CpPct:0.#} % protein and {n.CaPct:0.#} % calcium."
            : n.CreepKg > 0
                ? $"Young on milk: about {n.CreepKg:0.##} kg of concentrate a day."
                : $"Needs {n.MeMj:0.#} MJ of energy and {n.CpG:0} g of protein a day, eating at most {n.DmiMaxKg:0.##} kg of dry matter.";
        var form = new ManageForm(this, $"Ration: {T(FeedStages.Label(stage, sp))}",
            $"{what} kg as fed a head a day; empty = none.", "Save");
        FeedLibrary lib = FeedLibrary.Default;
        // The choices are the farm's feeds, plus farm-grown feeds for non-poultry. These are then
        // filtered to what suits the species.
        var options = LivestockFeeding.FarmFeeds(_data, lib).Select(x => x.Feed).ToList();
        if (!sp.IsPoultry) options.AddRange(lib.Feeds.Where(x => x.FromFarm));
        options = options.Where(x => sp.IsPoultry ? x.ForPoultry : x.ForRuminants).ToList();
        // Adds back feeds that are already in the ration but no longer offered, so saving does not
        // silently drop them.
        foreach (RationLine l in current.Lines)
        {
            if (!options.Any(o => o.Id == l.FeedId) && lib.Feed(l.FeedId) is FeedItem it) options.Add(it);
        }
        // Pairs each feed id with the box's value getter. The box is prefilled with the current kg
        // rounded to three decimals, and left empty when the ration has none of that feed.
        var rows = options.Select(feed => (feed.Id,
            box: form.Number(feed.Name, current.Lines.FirstOrDefault(l => l.FeedId == feed.Id)?.KgAsFed is > 0 and var v ? Math.Round(v, 3) : null, "kg"))).ToList();
        bool reset = false;
        // Offers the reset button only when the group has its own ration for this stage.
        if (g.Rations != null && g.Rations.ContainsKey(stage))
        {
            var use = CzButtons.App("Use the app's ration");
            // Closes the dialog as accepted, with the flag telling the save step to remove the
            // override rather than store the boxes.
            use.Click += (_, _) => { reset = true; form.DialogResult = true; };
            form.Row(string.Empty, use);
        }
        if (form.ShowDialog() != true) return;
        g.Rations = g.Rations ?? new Dictionary<string, Dictionary<string, double>>();
        if (reset)
        {
            g.Rations.Remove(stage);
        }
        else
        {
            // Drops empty and zero boxes. If nothing remains, the stage's override is removed,
            // just as with the reset button.
            var saved = rows.Select(r => (r.Id, v: r.box() ?? 0)).Where(x => x.v > 0).ToDictionary(x => x.Id, x => x.v);
            if (saved.Count == 0) g.Rations.Remove(stage);
            else g.Rations[stage] = saved;
        }
        Changed();
    }

    private void ShowPhotos(LivestockEvent ev)
    {
        var form = new ManageForm(this, "Photos", "Click a photo to open it full size.", "Close");
        form.Row(string.Empty, ShellUi.Text(EventSummary(ev) + (ev.Author != null ? " · " + ev.Author : string.Empty), 13, FontWeights.SemiBold, "CZ.Brush.Ink", true));
        var wrap = new WrapPanel();
        var status = ShellUi.Text(ev.CloudPhotos > 0 ? "Loading the phone's photos..." : string.Empty, 12.5, null, "CZ.Brush.InkMuted", true);
        form.Row(string.Empty, wrap);
        form.Row(string.Empty, status);
        // Photo names are taken as relative to the project file's folder, or used as given when
        // the project has no path.
        string dir = string.IsNullOrEmpty(_state.Path) ? null : System.IO.Path.GetDirectoryName(_state.Path);
        foreach (string f in ev.Photos)
        {
            string full = dir == null ? f : System.IO.Path.Combine(dir, f);
            // Files that no longer exist are skipped without notice.
            if (System.IO.File.Exists(full)) wrap.Children.Add(Thumb(System.IO.File.ReadAllBytes(full), full));
        }
        // Runs after the window appears, so downloads do not delay opening. Only events with cloud
        // photos or a phone source fetch anything.
        form.Loaded += async (_, _) =>
        {
            var cloud = _state.Project.Cloud;
            if (ev.CloudPhotos <= 0 && ev.Source != "phone") return;
            if (cloud?.SiteId == null || !Cloud.CloudClient.Current.SignedIn)
            {
                status.Text = "Sign in to see the photos sent from the phone.";
                return;
            }
            try
            {
                // Downloads photos one at a time. Each goes to a temp file named by photo id, so
                // its thumbnail has a file to open, and viewing the photo again overwrites that
                // file.
                var got = await Cloud.CloudClient.Current.PhotosAsync(cloud.SiteId, ev.Id);
                foreach (var p in got)
                {
                    byte[] b = await Cloud.CloudClient.Current.PhotoBytesAsync(p.Url);
                    string f = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "welrovia-photo-" + p.Id + ".jpg");
                    System.IO.File.WriteAllBytes(f, b);
                    wrap.Children.Add(Thumb(b, f));
                }
                status.Text = got.Count == 0 ? "No photo sent from the phone." : string.Empty;
            }
            catch (Exception ex)
            {
                // Thumbnails added before a failure stay visible.
                status.Text = "Photos not loaded: " + ex.Message;
            }
        };
        form.ShowDialog();
    }

    private static UIElement Thumb(byte[] bytes, string file)
    {
        // Builds a fixed 120×120 clickable tile.
        var box = new Border
        {
            Width = 120,
            Height = 120,
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 8, 8),
            ClipToBounds = true,
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        try
        {
            var img = new System.Windows.Media.Imaging.BitmapImage();
            img.BeginInit();
            // OnLoad decodes the image at EndInit, so the stream is not read again. A decode width
            // of 240, twice the tile width, keeps memory small while staying sharp.
            img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            img.DecodePixelWidth = 240;
            img.StreamSource = new System.IO.MemoryStream(bytes);
            img.EndInit();
            box.Background = new System.Windows.Media.ImageBrush(img) { Stretch = System.Windows.Media.Stretch.UniformToFill };
        }
        catch (Exception)
        {
            // Bytes that cannot be decoded give a gray tile that still opens the file.
            box.Background = System.Windows.Media.Brushes.LightGray;
        }
        box.MouseLeftButtonUp += (_, _) =>
        {
            // Opens the file with the shell's default app; any failure to launch is ignored.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true }); }
            catch (Exception) { }
        };
        return box;
    }
}
