/*
 * Covers the plant library's edit, import and research paths: saving edits made in the library
 * window and reading them back after a reload, importing a species table, checking a pasted AI
 * answer before it is added, and queueing a research request while the service is offline. Each
 * test builds its own Sample and reads or changes its library through s.State.Library. The
 * editor's path override and the user's research-queue file are global, so each test that touches
 * them saves them first and restores them in a finally block.
 */
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Production;
using RevitLandscapePlugin.Services;
using WelroVia.Desktop;

namespace WelroVia.Tests;

/// <summary>
/// xUnit never runs tests of one collection in parallel; these tests change static state, so they
/// must not overlap with the other "Scene" tests.
/// </summary>
[Collection("Scene")]
public class PlantLibraryTests
{
    /// <summary>The library window's Save (SaveFieldEdits on the library the program reads, as
    /// App points it) and the reload the program does when the window closes.</summary>
    [Fact]
    public void Edits_saved_in_the_library_window_are_there_when_the_program_reads_it_again()
    {
        var s = new Sample();
        // The old override is kept so the finally block can restore it; pointing the editor at
        // AppState.LibraryPath makes SaveFieldEdits write the same file that ReloadLibrary reads.
        var before = PlantLibraryEditorService.LibraryPathOverride;
        PlantLibraryEditorService.LibraryPathOverride = AppState.LibraryPath;
        try
        {
            var olive = s.State.Library.Get("olive_chemlali");
            olive.LifespanYears = 600;
            olive.DormantMonths = new() { 12, 1 };
            olive.Salinity = new SalinityData { EceThreshold = 4.0, SlopePercent = 3.5 };
            olive.Production = new ProductionData { HarvestMonths = new() { 11, 12 } };
            // A removal is saved too, so the test checks that a species deleted in the window
            // stays gone after the reload.
            s.State.Library.Remove("hawthorn");

            PlantLibraryEditorService.SaveFieldEdits(s.State.Library.Species.Values);
            s.State.ReloadLibrary();

            // The olive is fetched again after the reload, so the assertions check the values read
            // back from the file, not the object edited above.
            var back = s.State.Library.Get("olive_chemlali");
            Assert.Equal(600.0, back.LifespanYears);
            Assert.Equal(new List<int> { 12, 1 }, back.DormantMonths);
            // The null-conditional reads make a lost Salinity block fail the assertion instead of
            // throwing.
            Assert.Equal((4.0, 3.5), (back.Salinity?.EceThreshold, back.Salinity?.SlopePercent));
            Assert.Equal(new List<int> { 11, 12 }, back.Production?.HarvestMonths);
            Assert.False(s.State.Library.Contains("hawthorn"));
        }
        finally { PlantLibraryEditorService.LibraryPathOverride = before; }
    }

    /// <summary>SpeciesTableImportWindow's Import: columns guessed from the headers, rows run, each
    /// new species named and added to the library.</summary>
    [Fact]
    public void A_table_of_species_adds_the_named_rows_and_refuses_impossible_values()
    {
        var s = new Sample();
        var path = Path.Combine(s.Folder, "trees.csv");
        // Row 3 has no name at all, and row 4 repeats Ficus carica with an impossible lifespan of
        // 9000.
        File.WriteAllText(path, "Scientific name;Common name;Lifespan (years);Dormant months;Needs mulching\n"
            + "Ficus carica;Fig;60;12,1,2;yes\n"
            + ";;40;;\n"
            + "Ficus carica;Fig (old);9000;;no\n");
        var example = s.State.Library.Get("olive_chemlali");
        var table = SensorImport.ReadTable(path);
        var fields = SpeciesTableImport.Fields(example);
        // Maps each header index to a guessed field path; all five headers must match a field, as
        // the next assertion checks.
        var columns = Enumerable.Range(0, table[0].Length).ToDictionary(i => i, i => SpeciesTableImport.Guess(table[0][i], fields)!);
        Assert.Equal(new[] { "scientific_name", "common_name", "lifespan_years", "dormant_months", "needs_mulching" }, columns.Values);

        // The header is row 0 and the olive is the template; the file name ends up in each
        // imported field's DataQuality note.
        var rows = SpeciesTableImport.Run(table, 0, columns, example, "trees.csv");
        foreach (var row in rows.Where(r => r.Species != null))
        {
            // Each id is made and its species added before the next row is named, so Contains sees
            // earlier rows: the first Ficus carica gets ficus_carica and the second gets
            // ficus_carica_2.
            row.Species.Id = AiSpeciesAnswer.NewId(row.Species.ScientificName ?? row.Species.CommonName, row.Species.Variety, s.State.Library.Contains);
            s.State.Library.AddOrReplace(row.Species);
        }

        var fig = s.State.Library.Get("ficus_carica");
        Assert.Equal(("Fig", 60.0, true), (fig.CommonName, fig.LifespanYears, fig.NeedsMulching));
        Assert.Equal(new List<int> { 12, 1, 2 }, fig.DormantMonths);
        Assert.StartsWith("Imported from trees.csv, not yet reviewed", fig.DataQuality["lifespan_years"]);
        // The nameless row keeps its file line (3, counting the header) and has no Species, so the
        // loop above skipped it.
        Assert.Equal((3, "no name"), (rows[1].Row, rows[1].Problem));
        var old = s.State.Library.Get("ficus_carica_2");
        Assert.Equal(80.0, old.LifespanYears);                       // 9000 refused, the import's default
        // The refused value is flagged on the row's field, not only replaced in the species.
        Assert.True(rows[2].Fields.Single(f => f.Path == "lifespan_years").Refused);

        // As the window runs it (the whole table, header 0), the result names the file's rows
        // past a blank one: the nameless species on the file's line 5 is row 5.
        File.WriteAllText(path, "Scientific name;Common name;Lifespan (years)\nFicus carica;Fig;60\n;;\nCeratonia siliqua;Carob;200\n;;40\n");
        var again = SpeciesTableImport.Run(SensorImport.ReadTable(path), 0, columns, example, "trees.csv");
        Assert.Equal(new[] { 2, 4, 5 }, again.Select(r => r.Row));
        Assert.Equal("no name", again[2].Problem);
    }

    /// <summary>AiSpeciesWindow's check of a pasted answer, then its Add to my library.</summary>
    [Fact]
    public void An_ai_answer_keeps_sourced_plausible_values_and_refuses_the_rest()
    {
        var example = new Sample().State.Library.Get("olive_chemlali");
        var answer = "Here is the record:\n```json\n{ \"id\": \"new\", \"common_name\": \"Carob\", \"scientific_name\": \"Ceratonia siliqua\","
            + " \"maturity_years\": 900, \"lifespan_years\": 200, \"colour\": \"green\", \"trunk\": { \"height_at_maturity_m\": 10 },"
            + " \"_sources\": { \"lifespan_years\": { \"url\": \"https://example.org/carob\", \"cited_text\": \"lives 200 years\", \"confidence\": \"high\" } }, }\n```";

        // The answer wraps its JSON in prose and a code fence and has a trailing comma, yet Error
        // is null: the record is still found and parsed, and problems are reported field by field.
        var (json, fields, error) = AiSpeciesAnswer.Check(answer, example, AiSpeciesAnswer.Label);

        Assert.Null(error);
        // The expected text keeps its {0} and {1} placeholders unfilled.
        Assert.Equal("outside what is possible ({0} to {1})", fields.Single(f => f.Path == "maturity_years").Problem);
        Assert.Equal("not a field of the library", fields.Single(f => f.Path == "colour").Problem);
        Assert.Equal("no source given", fields.Single(f => f.Path == "trunk.height_at_maturity_m").Problem);
        // The checked json is turned into a species; maturity_years comes out as 15, not the
        // refused 900.
        var (carob, _) = LibraryImport.FromServiceJson(json!, new List<string>(), AiSpeciesAnswer.NewId("Ceratonia siliqua", "", _ => false));
        Assert.Equal(("ceratonia_siliqua", 200.0, 10.0, 15.0), (carob.Id, carob.LifespanYears, carob.Trunk.HeightAtMaturityM, carob.MaturityYears));
        // A sourced field's quality note is the label followed by " | " and the source URL.
        Assert.Equal(AiSpeciesAnswer.Label + " | https://example.org/carob", carob.DataQuality["lifespan_years"]);
        // An answer with no record gives an Error; this call uses the default label.
        Assert.NotNull(AiSpeciesAnswer.Check("I could not find this plant.", example).Error);
    }

    [Fact]
    public void An_ai_answer_fills_a_field_left_empty_in_the_template_and_refuses_odd_months_alone()
    {
        var example = new Sample().State.Library.Get("olive_chemlali");
        // With the template's variety empty, the answer's variety must still count as a library
        // field.
        example.Variety = null;
        var answer = "{ \"common_name\": \"Carob\", \"variety\": \"Tylliria\", \"dormant_months\": [1, [2]] }";

        // The nested [2] makes only dormant_months fail; the rest of the answer is accepted and
        // Error stays null.
        var (_, fields, error) = AiSpeciesAnswer.Check(answer, example);

        Assert.Null(error);
        Assert.False(fields.Single(f => f.Path == "variety").Refused);
        Assert.Equal("months must be 1 to 12", fields.Single(f => f.Path == "dormant_months").Problem);
    }

    /// <summary>ResearchSpeciesWindow queues what it could not send and flushes the queue when it
    /// opens; with the library service away (its default address on this machine, where nothing
    /// answers) a request stays queued.</summary>
    [Fact]
    public async Task A_research_request_made_while_the_service_is_away_stays_queued()
    {
        // The queue lives in the user's roaming AppData, so any existing queue is saved and put
        // back afterwards.
        var queue = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RevitLandscapePlugin", "research-queue.json");
        var saved = File.Exists(queue) ? File.ReadAllText(queue) : null;
        try
        {
            // Starting with no queue file lets Assert.Single see only this test's request.
            if (saved != null) File.Delete(queue);
            LibraryServiceClient.Enqueue("Ceratonia siliqua", null, "Sfax");

            // FlushQueue returns how many requests it sent; with nothing answering it sends none
            // and the request stays in the file.
            Assert.Equal(0, await new LibraryServiceClient().FlushQueue());

            var left = Assert.Single(LibraryServiceClient.Queued());
            Assert.Equal(("Ceratonia siliqua", "Sfax"), (left["name"], left["region"]));
        }
        finally
        {
            if (saved != null) File.WriteAllText(queue, saved); else File.Delete(queue);
        }
    }
}
