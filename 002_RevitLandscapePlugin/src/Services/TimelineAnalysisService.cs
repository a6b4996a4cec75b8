/*
 * Turns the live scene's plants into report rows and passes them to TimelineHtmlReportBuilder,
 * returning the path of the HTML file it writes. Each row holds the plant label, a species name
 * (the library's common name when the library knows the id, otherwise the raw id), the age at the
 * analysis offset, and whether the plant's Id appears in the past-lifespan list. Rows are sorted
 * by label, and each call writes into a new timestamped folder under the system temp directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.TestScene;

namespace RevitLandscapePlugin.Services;

/// <summary>Builds the timeline HTML report for the live scene's plants.</summary>
public static class TimelineAnalysisService
{
    private static readonly string[] MonthNames =
    {
        "January", "February", "March", "April", "May", "June", "July", "August",
        "September", "October", "November", "December",
    };

    public static string ExportHtmlReport(
        double analysisYearOffset,
        int month,
        List<PlantInstanceDefinition> instances,
        List<PastLifespanEntry> pastLifespan)
    {
        var lib = SceneState.Current.Library;
        // A set of ids, so each plant's past-lifespan check is a hash lookup. Plants are matched
        // by Id only.
        var pastLifespanIds = pastLifespan.Select(p => p.Instance.Id).ToHashSet();

        var rows = instances
            .Select(i => new TimelineReportRow
            {
                PlantLabel = i.Label,
                SpeciesCommonName = lib?.Species.ContainsKey(i.SpeciesId) == true
                    ? lib.Get(i.SpeciesId).CommonName
                    : i.SpeciesId,
                AgeYears = i.AgeAt(analysisYearOffset),
                IsPastLifespan = pastLifespanIds.Contains(i.Id),
            })
            .OrderBy(r => r.PlantLabel)
            .ToList();

        // Clamps the month to 1..12 before indexing. For example, 7 gives index 6 ("July"), 0
        // gives "January" and 13 gives "December". The unclamped month is still passed on.
        string monthName = MonthNames[Math.Max(0, Math.Min(11, month - 1))];
        // The folder name has one-second resolution, so two exports in the same second share a
        // folder, and the later write replaces the file.
        string dir = Path.Combine(Path.GetTempPath(), "RevitLandscapePlugin_TimelineReports",
            $"Report_{DateTime.Now:yyyyMMdd_HHmmss}");

        return TimelineHtmlReportBuilder.Build(
            dir,
            "Landscape Timeline Report",
            DateTime.Now,
            analysisYearOffset,
            month,
            monthName,
            rows);
    }
}

public sealed class TimelineReportRow
{
    public string PlantLabel { get; set; }
    public string SpeciesCommonName { get; set; }
    public double AgeYears { get; set; }
    public bool IsPastLifespan { get; set; }
}
