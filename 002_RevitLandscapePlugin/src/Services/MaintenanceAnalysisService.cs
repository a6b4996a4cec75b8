/*
 * Runs maintenance workload analysis through the Core engine and turns its result into an HTML
 * annual report. The report ranks plants by annual hours, groups each month's operations by name,
 * finds the month needing the most workers and sums machinery hours per machine. Plant and hedge
 * ids are turned into display labels from the current scene.
 */
using RevitLandscapePlugin.Core.Maintenance;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.TestScene;

namespace RevitLandscapePlugin.Services;

/// <summary>
/// Maintenance analysis — UI wrapper around the shared Core engine.
/// Calculation logic: Core.Maintenance.MaintenanceWorkloadService.
/// </summary>
public static class MaintenanceAnalysisService
{
    public static MaintenanceScheduleResult Analyze(MaintenanceWorkforceProfile? workforce = null)
        => MaintenanceWorkloadService.Analyze(workforce);

    /// <summary>
    /// Instances are checked before hedges, so an id used by both shows the instance label. An
    /// unknown id shows as "#" and the id.
    /// </summary>
    public static string GetLabel(int id)
    {
        var s = SceneState.Current;
        var inst = s.Instances.FirstOrDefault(i => i.Id == id);
        if (inst != null) return inst.Label;
        var hedge = s.Hedges.FirstOrDefault(h => h.Id == id);
        return hedge?.Label ?? $"#{id}";
    }

    public static string ExportHtmlReport(MaintenanceScheduleResult result)
    {
        // Relative burden divides by the busiest plant's hours: 40 h against a maximum of 80 h
        // gives 0.5. An empty result keeps the maximum at 0, so burden stays 0.
        double maxAnnual = result.AnnualHoursByInstance.Count > 0
            ? result.AnnualHoursByInstance.Values.Max() : 0;

        var plantData = result.AnnualHoursByInstance
            .Select(kv => new MaintenancePlantAnnualRow
            {
                PlantLabel = GetLabel(kv.Key),
                AnnualHours = kv.Value,
                AnnualMachineryHours = result.AnnualMachineryHoursByInstance[kv.Key],
                RelativeBurden = maxAnnual > 0 ? kv.Value / maxAnnual : 0
            })
            .OrderByDescending(r => r.AnnualHours)
            .ToList();

        var months = new List<MaintenanceMonthRow>();
        for (int month = 1; month <= 12; month++)
        {
            var groups = result.Operations.Where(o => o.Month == month).ToList()
                .GroupBy(o => o.OperationName)
                .Select(g => new MaintenanceOperationGroup
                {
                    OperationName = g.Key,
                    PlantLabels = g.Select(o => GetLabel(o.InstanceId)).ToList(),
                    TotalHours = g.Sum(o => o.Hours),
                    TotalMachineryHours = g.Sum(o => o.MachineryHours)
                })
                .OrderByDescending(g => g.TotalHours).ToList();

            months.Add(new MaintenanceMonthRow
            {
                Month = month,
                TotalHours = result.MonthlyTotalHours[month - 1],
                TotalMachineryHours = result.MonthlyTotalMachineryHours[month - 1],
                OperationGroups = groups
            });
        }

        int peakMonth = 1;
        // Only a strictly larger count moves the peak, so ties keep the earlier month. With
        // workers [2, 5, 5, …], the peak is month 2.
        for (int i = 1; i < 12; i++)
            if (result.WorkersNeededByMonth[i] > result.WorkersNeededByMonth[peakMonth - 1])
                peakMonth = i + 1;

        var totalMachineryByName = result.MachineHoursByNameAndMonth
            .ToDictionary(kv => kv.Key, kv => kv.Value.Sum());

        // The folder name carries the time to the second, so each export gets its own directory.
        string tempDir = Path.Combine(Path.GetTempPath(), "RevitLandscapePlugin_MaintenanceReports",
            $"Report_{DateTime.Now:yyyyMMdd_HHmmss}");
        return MaintenanceHtmlReportBuilder.Build(tempDir, "Landscape Maintenance Schedule - Annual Plan",
            DateTime.Now, plantData, months,
            result.FteAnnual, result.WorkersNeededByMonth[peakMonth - 1], peakMonth,
            totalMachineryByName);
    }
}
