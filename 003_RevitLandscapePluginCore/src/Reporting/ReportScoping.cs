/*
 * Builds a copy of a site report's inputs narrowed to a set of plant ids. Apply takes a shallow
 * copy and then rebuilds each evidence section that the source has: rows tied to a plant are
 * filtered by id, and site-level fields are assigned across as they stand. Maintenance goes
 * through ScopeMaintenance, which rebuilds monthly hours from the kept operations and scales
 * worker and FTE figures by the scoped share of site hours. Sections that are null in the source
 * are not rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Collision;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Irrigation;
using RevitLandscapePlugin.Core.Maintenance;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Nutrient;
using RevitLandscapePlugin.Core.Pollination;
using RevitLandscapePlugin.Core.Salinity;
using RevitLandscapePlugin.Core.Solar;
using RevitLandscapePlugin.Core.Water;
using RevitLandscapePlugin.Core.Wind;

namespace RevitLandscapePlugin.Core.Reporting
{
    /// <summary>
    /// Restricts a site report's design-evidence inputs to a named subset of
    /// plants. Python parity: <c>_scope_report_kwargs</c> / each
    /// <c>filter_*_by_ids</c> helper in generate_report.py — the plan sheet
    /// keeps the whole site for context while evidence tables cover the zone.
    /// </summary>
    public static class ReportScoping
    {
        /// <summary>Returns a scoped copy; the source inputs are unchanged.</summary>
        public static ReportInputs Apply(ReportInputs source, IEnumerable<int> plantIds, ReportScope scope)
        {
            // A hash set gives constant-time membership tests for every filter below, and
            // duplicate ids collapse to one entry; a null id sequence makes the constructor throw.
            var ids = new HashSet<int>(plantIds);
            var r = source.ShallowCopy();

            // The scoped copy gets an empty chapter list, so a scoped report carries no nested
            // zone chapters of its own.
            r.ZoneChapters = new List<ReportZone>(); // recursive zone chapters need all layout data (Python parity)
            r.Scope = scope;

            // If the source already has a context list, it is kept rather than replaced by the
            // current instances, so scoping an already scoped input still shows the whole site on
            // the plan.
            r.ContextInstances = source.ContextInstances ?? source.Instances;
            // Unlike Collision below, this line has no null check, so the source must have an
            // instance list.
            r.Instances = source.Instances.Where(i => ids.Contains(i.Id)).ToList();
            r.AreaBoundaries = source.AreaBoundaries
                .Where(kv => ids.Contains(kv.Key))
                .ToDictionary(kv => kv.Key, kv => kv.Value);
            // Images and species are copied whole, not filtered, into new case-insensitive
            // dictionaries; source keys that differ only by case make the constructor throw.
            r.Images = new Dictionary<string, ReportImage>(source.Images, StringComparer.OrdinalIgnoreCase);
            r.Species = new Dictionary<string, ReportSpecies>(source.Species, StringComparer.OrdinalIgnoreCase);
            // A collision pair stays if either side is in scope, so a clash with a plant outside
            // the zone still appears; a null list stays null.
            r.Collision = source.Collision?
                .Where(c => ids.Contains(c.InstanceAId) || ids.Contains(c.InstanceBId))
                .ToList();

            if (source.Shadow != null)
            {
                // Sun-window and season settings carry over as they are; only per-instance shadow
                // results are filtered.
                r.Shadow = new ReportShadowInput
                {
                    SunriseHour = source.Shadow.SunriseHour,
                    SunsetHour = source.Shadow.SunsetHour,
                    ShadeStructureCount = source.Shadow.ShadeStructureCount,
                    SeasonMonths = source.Shadow.SeasonMonths,
                    Results = source.Shadow.Results.Where(x => ids.Contains(x.InstanceId)).ToList()
                };
            }
            // Every week is rebuilt with its ET0 and rainfall and only the scoped per-instance
            // needs, so weeks with no scoped plants remain as empty entries.
            r.WaterYear = source.WaterYear?.Select(w => new WeeklyWaterNeedResult(
                w.WeekIndex, w.Et0Mm, w.RainfallMm,
                w.PerInstance.Where(p => ids.Contains(p.InstanceId)).ToList())).ToList();
            if (source.Nutrient != null)
            {
                // Python parity: filter_nutrient_report_by_ids keeps the global
                // advisories, condensed to the scoped plants.
                r.Nutrient = new NutrientAnalysisReport(
                    source.Nutrient.Results.Where(x => ids.Contains(x.InstanceId)).ToList(),
                    source.Nutrient.SiteAdvisories);
            }
            if (source.Tolerance != null)
            {
                r.Tolerance = new ReportToleranceInput
                {
                    Factors = source.Tolerance.Factors,
                    Notes = source.Tolerance.Notes,
                    LibraryProblems = source.Tolerance.LibraryProblems,
                    Rows = source.Tolerance.Rows.Where(x => ids.Contains(x.InstanceId)).ToList()
                };
            }
            // Without a computed result there is nothing to rescale, so the maintenance input is
            // left as the copy gave it.
            if (source.Maintenance?.Result != null)
            {
                r.Maintenance = ScopeMaintenance(source.Maintenance, ids);
            }
            if (source.Irrigation != null)
            {
                // Python parity: filter_irrigation_report_by_ids — zone/schedule
                // pairing and the cost remain site-level; only the evidence
                // table is condensed to the scoped plants.
                var ir = source.Irrigation;
                r.Irrigation = new IrrigationDesign
                {
                    Zones = ir.Zones, Schedules = ir.Schedules, System = ir.System,
                    Issues = ir.Issues, Assumptions = ir.Assumptions,
                    PeakMonth = ir.PeakMonth, ClimateName = ir.ClimateName,
                    Plants = ir.Plants.Where(p => ids.Contains(p.PlantId)).ToList()
                };
            }
            if (source.Wind != null)
            {
                r.Wind = new WindRiskRun
                {
                    Climate = source.Wind.Climate, DesignMeanSpeed = source.Wind.DesignMeanSpeed,
                    Notes = source.Wind.Notes, Windbreak = source.Wind.Windbreak,
                    Rows = source.Wind.Rows.Where(x => ids.Contains(x.Id)).ToList()
                };
            }
            if (source.Pollination != null)
            {
                // Python parity: filter_pollination_report_by_ids keeps the
                // per-recommendation rows but drops the whole-site network
                // verdict and coverage (they describe all plants).
                r.Pollination = new PollinationRun
                {
                    Notes = source.Pollination.Notes, Warnings = source.Pollination.Warnings,
                    Models = source.Pollination.Models, SourceOutput = source.Pollination.SourceOutput,
                    Plants = source.Pollination.Plants,
                    Rows = source.Pollination.Rows.Where(x => ids.Contains(x.Id)).ToList()
                };
            }
            if (source.Salinity != null)
            {
                // Each group keeps its scoped trees and its shared result; a group with none
                // of them drops out. The compare run stays whole.
                var salinity = new SalinitySiteRun { Scenario = source.Salinity.Scenario, Compare = source.Salinity.Compare, StartYear = source.Salinity.StartYear };
                salinity.Notes.AddRange(source.Salinity.Notes);
                // A group stays if at least one of its plant ids is in scope; for example, a group
                // with plants 3, 7 and 9 under scope {7, 12} stays with only plant 7.
                foreach (var u in source.Salinity.Units.Where(u => u.PlantIds.Any(ids.Contains)))
                {
                    var unit = new SalinityUnit
                    {
                        ZoneId = u.ZoneId, ZoneName = u.ZoneName, SpeciesId = u.SpeciesId, SpeciesName = u.SpeciesName,
                        VarietyName = u.VarietyName, MeanAge = u.MeanAge, GroundAreaPerPlantM2 = u.GroundAreaPerPlantM2,
                        Method = u.Method, ScheduleSource = u.ScheduleSource, Response = u.Response,
                        Input = u.Input, Result = u.Result, Skipped = u.Skipped
                    };
                    // Only the scoped ids are added, while Input, Result and the alerts stay those
                    // of the whole group.
                    unit.PlantIds.AddRange(u.PlantIds.Where(ids.Contains));
                    unit.Alerts.AddRange(u.Alerts);
                    salinity.Units.Add(unit);
                }
                r.Salinity = salinity;
            }
            return r;
        }

        /// <summary>Filter the plan to one zone's plants and recompute the
        /// roster, monthly workload and labour-hour attribution.</summary>
        private static ReportMaintenanceInput ScopeMaintenance(ReportMaintenanceInput source, HashSet<int> ids)
        {
            var all = source.Result;
            // Operations are kept by instance, and every total below is recomputed from this
            // filtered list.
            var ops = all.Operations.Where(o => ids.Contains(o.InstanceId)).ToList();

            // Months run from 1 to 12 and map to indices 0 to 11, so an operation with a month
            // outside that range throws here.
            var monthly = new double[12];
            var monthlyMachinery = new double[12];
            foreach (var op in ops)
            {
                monthly[op.Month - 1] += op.Hours;
                monthlyMachinery[op.Month - 1] += op.MachineryHours;
            }
            // The scoped share of a month is scoped hours over site hours, or zero when the site
            // has no hours, which avoids dividing by zero; for example, 10 of 40 hours with 2
            // workers needed gives 0.5 workers.
            double share(int m) => all.MonthlyTotalHours[m] > 0 ? monthly[m] / all.MonthlyTotalHours[m] : 0;
            var restrictedByMonth = Enumerable.Range(0, 12).Select(m => all.WorkersNeededByMonth[m] * share(m)).ToArray();
            var totalAllMonths = all.MonthlyTotalHours.Sum();
            // Annual FTE is scaled by the share over the whole year; for example, FTE 1.5 with 300
            // of 1,200 hours gives 0.375.
            var restrictedFte = totalAllMonths > 0 ? all.FteAnnual * monthly.Sum() / totalAllMonths : 0;

            var result = new MaintenanceScheduleResult(
                ops,
                monthly,
                all.AnnualHoursByInstance.Where(kv => ids.Contains(kv.Key))
                    .ToDictionary(kv => kv.Key, kv => kv.Value),
                monthlyMachinery,
                all.AnnualMachineryHoursByInstance.Where(kv => ids.Contains(kv.Key))
                    .ToDictionary(kv => kv.Key, kv => kv.Value),
                restrictedByMonth,
                restrictedFte,
                null,
                null);

            // The labels carry over, and any restricted worker counts are scaled by the same
            // monthly share, which assumes twelve entries.
            return new ReportMaintenanceInput
            {
                Result = result,
                RestrictedLabel = source.RestrictedLabel,
                UnrestrictedLabel = source.UnrestrictedLabel,
                WorkersNeededRestricted = source.WorkersNeededRestricted == null ? null
                    : Enumerable.Range(0, 12).Select(m => source.WorkersNeededRestricted[m] * share(m)).ToArray()
            };
        }
    }
}
