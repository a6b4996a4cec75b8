/*
 * Shows one plant's cloud history and rebuilds it from scratch each time Load runs. Load clears
 * the children, shows a loading line, fetches the plant page from CloudClient, and then adds a
 * harvest bar chart, up to three open issues, up to three planned tasks, up to eight records, and
 * up to six photo thumbnails. When writing is allowed, the record and photo buttons send their
 * data to the cloud and call Load again, so the panel refreshes through the same path. Thumb
 * fetches each image's bytes and keeps them for opening the photo later.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Cloud;

/// <summary>The history of one plant, read from the cloud: harvest by year, open issues, planned tasks, the latest
/// records and photos, with buttons to add a record or photos when the user may write.</summary>
public sealed class HistoryPanel : StackPanel
{
	private readonly string _siteId;
	private readonly int _plantId;
	private readonly string _plantLabel;
	private readonly bool _canWrite;
	private readonly Window _owner;

	public HistoryPanel(string siteId, int plantId, string plantLabel, bool canEdit, Window owner)
	{
		_siteId = siteId;
		_plantId = plantId;
		_plantLabel = plantLabel;
		_canWrite = canEdit;
		_owner = owner;
		Margin = new Thickness(0, 4, 0, 0);
		// Loaded runs each time WPF puts the panel into a visual tree, so each time the panel is
		// shown again it fetches the page again.
		Loaded += async (_, _) => await Load();
	}

	private async Task Load()
	{
		Children.Clear();
		Children.Add(ShellUi.Text("Loading the history...", 13, null, "CZ.Brush.InkMuted"));
		CloudPlantPage page;
		// Only CloudException is caught here; the panel then shows just the error message in place
		// of the history.
		try { page = await CloudClient.Current.PlantAsync(_siteId, _plantId); }
		catch (CloudException ex) { Children.Clear(); Children.Add(ShellUi.Text(ex.Message, 13, null, "CZ.Brush.InkMuted", true)); return; }

		// Removes the loading line before the history is built.
		Children.Clear();
		// Harvest as a chart by year: small bars.
		if (page.HarvestKgByYear.Count > 0)
		{
			// Years are sorted as strings, which matches numeric order only while all the keys
			// have the same number of digits.
			List<KeyValuePair<string, double>> years = page.HarvestKgByYear.OrderBy(kv => kv.Key).ToList();
			// Keeping max at least 1 prevents a division by zero when every year is 0 kg. With max
			// 120 and kg 30, the bar is 34*30/120 = 8.5 px tall. With kg 0, the 3 px floor still
			// leaves a visible bar.
			double max = Math.Max(1, years.Max(kv => kv.Value));
			StackPanel chart = new() { Orientation = Orientation.Horizontal, Height = 64, Margin = new Thickness(0, 4, 0, 8) };
			foreach (var (year, kg) in years.Select(kv => (kv.Key, kv.Value)))
			{
				// In each column the year is docked at the bottom and the value at the top, and
				// the bar fills the space between them, aligned to the bottom.
				DockPanel col = new() { Width = 38, Margin = new Thickness(0, 0, 4, 0) };
				TextBlock y = ShellUi.Text(year, 10, null, "CZ.Brush.InkMuted");
				y.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
				DockPanel.SetDock(y, Dock.Bottom);
				col.Children.Add(y);
				TextBlock v = ShellUi.Text($"{kg:0}", 10, FontWeights.SemiBold, "CZ.Brush.Ink");
				v.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
				DockPanel.SetDock(v, Dock.Top);
				col.Children.Add(v);
				Border bar = new()
				{
					Height = Math.Max(3, 34 * kg / max),
					VerticalAlignment = VerticalAlignment.Bottom,
					CornerRadius = new CornerRadius(3),
					Width = 22,
				};
				// A resource reference lets the bar follow theme changes, where a brush copied
				// once would not.
				bar.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Canopy600");
				col.Children.Add(bar);
				chart.Children.Add(col);
			}

			Children.Add(ShellUi.Text("Harvest by year, kg", 12, FontWeights.SemiBold, "CZ.Brush.InkMuted"));
			Children.Add(chart);
		}

		foreach (CloudRecord i in page.OpenIssues.Take(3))
		{
			// "issue" is the fallback when the record has no problem field.
			string what = i.Text("problem") ?? "issue";
			Border c = ShellUi.Chip($"Open issue: {what} ({i.Date})", "warn", "warning");
			c.Margin = new Thickness(0, 0, 0, 4);
			c.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
			Children.Add(c);
		}

		foreach (CloudTask task in page.OpenTasks.Take(3))
			Children.Add(ShellUi.Text("Planned " + task.DueDate + ": " + task.Title, 13, null, "CZ.Brush.Ink", true));

		// These are the first eight records in the order the page returns them.
		List<CloudRecord> recent = page.Records.Take(8).ToList();
		if (recent.Count == 0)
			Children.Add(ShellUi.Text("Nothing recorded yet.", 13, null, "CZ.Brush.InkMuted"));

		foreach (CloudRecord r in recent)
		{
			TextBlock line = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
			line.Inlines.Add(new System.Windows.Documents.Run(r.Date + "  ") { Foreground = (System.Windows.Media.Brush)Application.Current.TryFindResource("CZ.Brush.InkMuted") });
			line.Inlines.Add(new System.Windows.Documents.Run(RecordDialog.Label(r.Type)) { FontWeight = FontWeights.SemiBold });
			string detail = Summary(r);
			if (detail.Length > 0) line.Inlines.Add(new System.Windows.Documents.Run(" · " + detail));
			if (!string.IsNullOrEmpty(r.Author))
				line.Inlines.Add(new System.Windows.Documents.Run(" · " + r.Author) { Foreground = (System.Windows.Media.Brush)Application.Current.TryFindResource("CZ.Brush.InkMuted") });
			Children.Add(line);
		}

		// With 11 records, only 8 are listed and this line reads "and 3 older".
		if (page.Records.Count > recent.Count)
			Children.Add(ShellUi.Text($"and {page.Records.Count - recent.Count} older", 12, null, "CZ.Brush.InkMuted"));

		// The photos, as a thumbnail strip.
		if (page.Photos.Count > 0)
		{
			WrapPanel strip = new() { Margin = new Thickness(0, 6, 0, 0) };
			// Thumbnails are awaited one after another, so Load finishes only after every shown
			// photo has been fetched or has failed.
			foreach (CloudPhoto p in page.Photos.Take(6))
				strip.Children.Add(await Thumb(p));
			Children.Add(strip);
		}

		if (_canWrite)
		{
			// Add record and add photo, straight from the history.
			WrapPanel actions = new() { Margin = new Thickness(0, 8, 0, 0) };
			Button add = new() { Content = "+ Record", Height = 30, FontSize = 13, Margin = new Thickness(0, 0, 6, 0) };
			add.SetResourceReference(StyleProperty, "CZ.Button.App");
			add.Click += async (_, _) =>
			{
				RecordDialog dialog = new(_plantLabel, false) { Owner = _owner };
				if (dialog.ShowDialog() != true) return;
				// The dialog's values go to the cloud as they are. On success the whole panel
				// reloads. On failure a toast is shown and the panel is left unchanged.
				try { await CloudClient.Current.SaveRecordAsync(_siteId, _plantId, dialog.Type, dialog.Date, dialog.Data, null); await Load(); }
				catch (CloudException ex) { CzToast.Show("History: " + ex.Message, CzToastKind.Error, null, null); }
			};
			Button photo = new() { Content = "+ Photo", Height = 30, FontSize = 13 };
			photo.SetResourceReference(StyleProperty, "CZ.Button.App");
			photo.Click += async (_, _) =>
			{
				Microsoft.Win32.OpenFileDialog dialog = new()
				{
					Title = "Photos of " + _plantLabel,
					Filter = "Photos (*.jpg;*.jpeg;*.png;*.webp;*.heic)|*.jpg;*.jpeg;*.png;*.webp;*.heic",
					Multiselect = true
				};
				if (dialog.ShowDialog(_owner) != true) return;
				try
				{
					// Files upload one at a time. If one fails, the files before it stay uploaded,
					// the reload is skipped, and the error shows as a toast.
					foreach (string file in dialog.FileNames)
						await CloudClient.Current.AddPhotoAsync(_siteId, _plantId, file, null);
					await Load();
				}
				catch (CloudException ex) { CzToast.Show("Photos: " + ex.Message, CzToastKind.Error, null, null); }
			};
			actions.Children.Add(add);
			actions.Children.Add(photo);
			Children.Add(actions);
		}
	}

	/// <summary>A record's useful fields on one line: kg, product, dose, problem...</summary>
	private static string Summary(CloudRecord r)
	{
		// Non-empty fields are collected in this fixed order, with a unit added where one is
		// given, and only the first four are joined. For example, kg "12", an empty product and a
		// note "pruned" give "12 kg, pruned".
		List<string> parts = [];
		void add(string key, string unit = null)
		{
			string v = r.Text(key);
			if (!string.IsNullOrEmpty(v)) parts.Add(unit == null ? v : v + " " + unit);
		}
		add("kg", "kg");
		add("product");
		add("dose");
		add("problem");
		add("severity");
		add("scion");
		add("method");
		add("kind");
		add("stage");
		add("liters", "L");
		add("task");
		add("note");
		return string.Join(", ", parts.Take(4));
	}

	/// <summary>
	/// Any failure while fetching or decoding leaves a plain 72-pixel tile with the sunken
	/// background and no click action.
	/// </summary>
	private async Task<UIElement> Thumb(CloudPhoto p)
	{
		Border border = new()
		{
			Width = 72,
			Height = 72,
			CornerRadius = new CornerRadius(8),
			Margin = new Thickness(0, 0, 6, 6),
			ClipToBounds = true,
			ToolTip = (p.TakenAt ?? string.Empty) + (p.Author != null ? " · " + p.Author : string.Empty),
		};
		border.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.SurfaceSunken");
		try
		{
			byte[] bytes = await CloudClient.Current.PhotoBytesAsync(p.Url);
			var bmp = new System.Windows.Media.Imaging.BitmapImage();
			bmp.BeginInit();
			// OnLoad reads the whole stream during EndInit, so the bitmap does not depend on the
			// stream afterward. Decoding at 144 px, twice the tile width, keeps memory low.
			bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
			bmp.DecodePixelWidth = 144;
			bmp.StreamSource = new MemoryStream(bytes);
			bmp.EndInit();
			border.Background = new ImageBrush(bmp) { Stretch = Stretch.UniformToFill };
			// Click: opens the photo in the Windows viewer, from a temporary file.
			border.Cursor = System.Windows.Input.Cursors.Hand;
			border.MouseLeftButtonUp += (_, _) =>
			{
				// The temp file is named by photo id and rewritten on each click. A failure to
				// launch the viewer is ignored.
				string local = Path.Combine(Path.GetTempPath(), "welrovia-photo-" + p.Id + ".jpg");
				File.WriteAllBytes(local, bytes);
				try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(local) { UseShellExecute = true }); }
				catch { }
			};
		}
		catch { /* a thumbnail missing is no reason to fail the history */ }

		return border;
	}
}
