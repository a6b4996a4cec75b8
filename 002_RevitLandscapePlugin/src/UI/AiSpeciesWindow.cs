/*
 * Builds a three-step dialog: it copies a prompt for the typed plant to the clipboard, reads the
 * pasted AI answer through AiSpeciesAnswer.Check, and lists each returned value as a row that can
 * be ticked. Each check stores its entry JSON in _entryJson and its rows in the grid. Import reads
 * both, passes the unticked paths to LibraryImport.FromServiceJson as ignored, and hands the
 * result to the caller's callback. The add button is enabled only by a check that yields at least
 * one ticked row, so a check has to come before any import.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI;

/// <summary>
/// The researcher's own AI assistant, and a question-and-answer session.
/// WelroVia <b>writes the question</b> — the prompt that carries the library's
/// schema — the researcher takes it to ChatGPT, Claude or Gemini and brings
/// back the answer. WelroVia then checks that answer <b>per value</b> and shows
/// each value with its status, confidence and source before anything is added.
/// </summary>
public sealed class AiSpeciesWindow : CzAnalysisResultsWindow
{
	private readonly PlantLibrary _library;
	private readonly Action<PlantSpeciesData> _onImport;

	private readonly TextBox _name;
	private readonly TextBox _cultivar;
	private readonly TextBox _region;
	private readonly TextBox _answer;
	private readonly DataGrid _fields;
	private readonly Button _importButton;
	/// <summary>
	/// Entry JSON from the latest check, overwritten on every check even when that check reports a
	/// problem; Import parses it for the scientific name and the values to add.
	/// </summary>
	private string _entryJson;

	public AiSpeciesWindow(PlantLibrary library, PlantSpeciesData example, Action<PlantSpeciesData> onImport)
		: base("Research with your own AI", 220, 100, CzDialogSize.Large)
	{
		_library = library;
		_onImport = onImport;
		// With no example given, the template is the library species with the longest JSON
		// serialization; First throws if the library is empty as well.
		var model = example ?? library.Species.Values
			.OrderByDescending(s => JsonSerializer.Serialize(s).Length).First();

		AddSection(CzText.Body(Tr.T(
			"Use the AI assistant you already have (ChatGPT, Claude, Gemini...). " +
			"WelroVia gives it a prompt in the library's own format, then checks its answer before anything enters your library."), true), 8);

		var grid = CzFormGrid.Create();
		_name = CzFormGrid.AddTextRow(grid, "Plant name", string.Empty, "e.g. Pistacia vera");
		_cultivar = CzFormGrid.AddTextRow(grid, "Cultivar (optional)", string.Empty, null);
		_region = CzFormGrid.AddTextRow(grid, "Region / country (optional)", string.Empty, null);
		AddSection(CzGroup.Create("1. Copy the prompt", grid), 12);

		var copy = CzButtons.Primary("Copy the prompt");
		copy.HorizontalAlignment = HorizontalAlignment.Left;
		copy.Click += (s, e) =>
		{
			// A blank name stops the copy and leaves the clipboard unchanged.
			if (string.IsNullOrWhiteSpace(_name.Text))
			{
				StatusLabel.Text = Tr.T("Type the plant's name first.");
				return;
			}
			// Clipboard access can throw, for instance while another process holds the clipboard;
			// the exception message then replaces the success text in the status line.
			try { Clipboard.SetText(AiSpeciesAnswer.Prompt(model, _name.Text, _cultivar.Text, _region.Text)); }
			catch (Exception ex) { StatusLabel.Text = ex.Message; return; }
			StatusLabel.Text = Tr.T("Copied. Paste it into your AI assistant, then paste its whole answer below.");
		};
		AddSection(copy, 10);

		_answer = new TextBox
		{
			AcceptsReturn = true,
			TextWrapping = TextWrapping.Wrap,
			Height = 120,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			FontFamily = new System.Windows.Media.FontFamily("Consolas")
		};
		var reviewPanel = new StackPanel();
		reviewPanel.Children.Add(_answer);
		var check = CzButtons.Secondary("Check the answer");
		check.HorizontalAlignment = HorizontalAlignment.Left;
		check.Margin = new Thickness(0, 8, 0, 0);
		// The check uses the same model the prompt was built from, so the answer is read against
		// the format it was asked for.
		check.Click += (s, e) => CheckAnswer(model);
		reviewPanel.Children.Add(check);
		AddSection(CzGroup.Create("2. Paste the answer", reviewPanel), 12);

		_fields = CzResultsTable.Create();
		_fields.AutoGenerateColumns = false;
		// The grid has to be editable for the Add checkboxes to toggle; each text column below
		// makes itself read-only.
		_fields.IsReadOnly = false;
		_fields.MaxHeight = 320;
		// The checkbox binding updates on PropertyChanged, so Include changes as soon as a box is
		// clicked rather than when the cell edit is committed; Import reads Include directly.
		_fields.Columns.Add(new DataGridCheckBoxColumn
		{
			Header = "Add",
			Binding = new System.Windows.Data.Binding(nameof(ResearchSpeciesWindow.FieldRow.Include))
			{
				UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
			}
		});
		foreach (var (header, path) in new[]
		{
			("Field", nameof(ResearchSpeciesWindow.FieldRow.Label)),
			("Value", nameof(ResearchSpeciesWindow.FieldRow.Value)),
			("Status", nameof(ResearchSpeciesWindow.FieldRow.Status)),
			("Confidence", nameof(ResearchSpeciesWindow.FieldRow.Confidence)),
		})
		{
			_fields.Columns.Add(new DataGridTextColumn
			{
				Header = header,
				Binding = new System.Windows.Data.Binding(path),
				IsReadOnly = true
			});
		}
		// The source cell shows the source as an underlined link with the cited text as its
		// tooltip; a click passes the shown text to OpenUrl.
		_fields.Columns.Add(new DataGridTemplateColumn
		{
			Header = "Source",
			CellTemplate = new DataTemplate { VisualTree = ((Func<FrameworkElementFactory>)(() =>
			{
				var f = new FrameworkElementFactory(typeof(TextBlock));
				f.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(ResearchSpeciesWindow.FieldRow.Source)));
				f.SetBinding(TextBlock.ToolTipProperty, new System.Windows.Data.Binding(nameof(ResearchSpeciesWindow.FieldRow.Cited)));
				f.SetValue(TextBlock.ForegroundProperty, System.Windows.Media.Brushes.RoyalBlue);
				f.SetValue(TextBlock.TextDecorationsProperty, System.Windows.TextDecorations.Underline);
				f.SetValue(CursorProperty, System.Windows.Input.Cursors.Hand);
				f.AddHandler(UIElement.MouseLeftButtonUpEvent, new System.Windows.Input.MouseButtonEventHandler((s, e) =>
					OpenUrl((((TextBlock)s).Text))));
				return f;
			}))() }
		});
		AddSection(CzGroup.Create("3. Review and add", _fields), 12);

		_importButton = CzButtons.Primary("Add to my library");
		_importButton.IsEnabled = false;
		_importButton.Click += (s, e) => Import();
		var close = CzButtons.Secondary("Close");
		close.Click += (s, e) => Close();
		AddButtonRow(_importButton, close);
	}

	/// <summary>A source is not a word; it is something openable.</summary>
	private static void OpenUrl(string url)
	{
		// Only text that begins with "http" is opened, so a source written as plain words does
		// nothing when clicked; failures to launch are swallowed.
		if (string.IsNullOrWhiteSpace(url) || !url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return;
		try
		{
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
		}
		catch { }
	}

	//──────────────────────────────────────────────────────────────
	//  The question and the answer — the per-value checking
	//  lives in AiSpeciesAnswer.
	//──────────────────────────────────────────────────────────────

	public void CheckAnswer(PlantSpeciesData model)
	{
		var (entry, fields, problem) = AiSpeciesAnswer.Check(_answer.Text, model, "From your AI assistant, not yet reviewed");
		_entryJson = entry;
		// On a problem the table is cleared and adding is disabled, so rows from an earlier answer
		// cannot be imported with the new JSON.
		if (problem != null)
		{
			StatusLabel.Text = Tr.T(problem);
			_fields.ItemsSource = null;
			_importButton.IsEnabled = false;
			return;
		}
		// Rows start ticked unless the value was refused or sits on the "tolerance" path. The
		// stable sort puts unticked rows first and keeps answer order within each group, so 3
		// refused values among 12 appear at the top.
		var rows = fields
			.Select(f => new ResearchSpeciesWindow.FieldRow
			{
				Include = !f.Refused && f.Path != "tolerance",
				Path = f.Path,
				Label = f.Path,
				Value = f.Value,
				Status = f.Refused ? (Tr.T("Refused") + ": " + Reason(f))
					: f.Problem != null ? Reason(f)
					: Tr.T("OK"),
				Confidence = f.Confidence,
				Source = f.Source,
				Cited = f.Cited
			})
			.OrderBy(r => r.Include ? 1 : 0)
			.ToList();
		_fields.ItemsSource = rows;
		// Only accepted values whose problem is exactly "no source given" count as uncited. The
		// total leaves out the tolerance row, so an answer of 12 fields that includes tolerance
		// reports 11 values read.
		var refused = fields.Count(f => f.Refused);
		var uncited = fields.Count(f => !f.Refused && f.Problem == "no source given");
		StatusLabel.Text = Tr.F("{0} values read: {1} refused, {2} without a source. Untick what you do not want, then Add to my library.",
			fields.Count(f => f.Path != "tolerance"), refused, uncited);
		// Adding stays disabled when every row is unticked, for example when all values were
		// refused.
		_importButton.IsEnabled = rows.Any(r => r.Include);
	}

	/// <summary>The reason in the language on screen, whatever the answer was written in.</summary>
	public static string Reason(AiAnswerField f)
		=> f.ProblemArgs != null ? Tr.F(f.Problem, f.ProblemArgs) : Tr.T(f.Problem);

	// ─── Testable hooks
	public IEnumerable FieldRows => _fields.ItemsSource;
	public string AnswerText { set => _answer.Text = value; }

	private void Import()
	{
		// When no rows are shown, the empty list means no path is passed as ignored.
		var rows = (_fields.ItemsSource as IEnumerable<ResearchSpeciesWindow.FieldRow>)?.ToList()
			?? new List<ResearchSpeciesWindow.FieldRow>();
		// The tolerance path is never sent as ignored, even while it is unticked, so
		// FromServiceJson alone decides how to handle it.
		var ignored = rows.Where(r => !r.Include && r.Path != "tolerance").Select(r => r.Path).ToList();
		try
		{
			// The id is built from the answer's scientific_name, or from the typed name when that
			// is absent, together with the cultivar; the library's Contains is passed in as the
			// test for whether an id is already taken.
			var id = AiSpeciesAnswer.NewId(
				JsonNode.Parse(_entryJson)?["scientific_name"]?.ToString() ?? _name.Text,
				_cultivar.Text, _library.Contains);
			var (data, _) = LibraryImport.FromServiceJson(_entryJson, ignored, id);
			_onImport?.Invoke(data);
			StatusLabel.Text = Tr.F("Added {0} to your library ({1} values), marked: {2}.",
				data.CommonName, rows.Count(r => r.Include), Tr.T("From your AI assistant, not yet reviewed"));
			// Disabling the button after success stops the same answer from being added twice; a
			// new check can enable it again.
			_importButton.IsEnabled = false;
		}
		catch (Exception ex)
		{
			// Any exception, including a failed parse of missing or malformed JSON, goes to the
			// status line and leaves the button enabled so the user can retry.
			StatusLabel.Text = Tr.T("Import failed: ") + ex.Message;
		}
	}
}
