/*
 * Filters and ranks a species library against search criteria, and returns one result for each
 * species that passes the text and productive-only filters. Species that fail acceptance stay in
 * the list and sort after the accepted ones. Each criterion that is given becomes a check. Banded
 * and single-value criteria are turned into made-up site conditions and scored by the tolerance
 * evaluator through the local Add. Wind and water need are scored directly from library fields.
 * The checks roll up to a worst-case overall level, which decides acceptance and order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Production;

namespace RevitLandscapePlugin.Core.Tolerance
{
    public static class PlantFinder
    {
        public static List<PlantSearchResult> Find(IEnumerable<PlantSpeciesData> library,
                                                   PlantSearchCriteria c,
                                                   ToleranceEvaluator evaluator = null)
        {
            // A missing evaluator is replaced by one built with two nulls, so Add can always call
            // Evaluate.
            evaluator = evaluator ?? new ToleranceEvaluator(null, null);
            var list = new List<PlantSearchResult>();
            // The local functions below capture tol and r, so each loop pass must set both before
            // any Add call, and Add appends to the current r's checks.
            SpeciesTolerance tol = null;
            PlantSearchResult r = null;

            foreach (var p in library ?? Enumerable.Empty<PlantSpeciesData>())
            {
                // The trimmed text must appear, ignoring case, in at least one of six descriptive
                // fields. Null fields are skipped, and blank text turns the filter off.
                if (!string.IsNullOrWhiteSpace(c.Text))
                    if (!new[] { p.CommonName, p.ScientificName, p.Type, p.Family, p.Variety, p.ClimaticZone }
                            .Any(f => f != null && f.IndexOf(c.Text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0))
                        continue;
                // With ProductiveOnly set, species of type groundcover_grass are dropped first. So
                // is any species for which ProductionProfiles.Resolve returns null.
                if (string.Equals(p.Type, "groundcover_grass", StringComparison.OrdinalIgnoreCase) && c.ProductiveOnly) continue;
                if (c.ProductiveOnly && ProductionProfiles.Resolve(p, null, null) == null) continue;

                tol = ToleranceBootstrap.Effective(p, null);
                r = new PlantSearchResult { Species = p };

                // For a band, Ends yields one site for each end that is given, and Add keeps the
                // worst level over them. Giving only a minimum tests just that value.
                if (c.SoilSalinityMin != null || c.SoilSalinityMax != null)
                    Add("soil_salinity", "Soil salinity", Ends(c.SoilSalinityMin, c.SoilSalinityMax,
                        (s, v) => s.SoilSalinityEce = v));
                if (c.WaterSalinityMin != null || c.WaterSalinityMax != null)
                    Add("water_salinity", "Water salinity", Ends(c.WaterSalinityMin, c.WaterSalinityMax,
                        (s, v) => s.WaterSalinityEcw = v));
                if (c.PhMin != null || c.PhMax != null)
                    Add("soil_ph", "Soil pH", Ends(c.PhMin, c.PhMax, (s, v) => s.SoilPh = v));

                if (c.TempColdestC != null) Add("temp_min", "Coldest", s => s.TempMinC = c.TempColdestC);
                if (c.TempHottestC != null) Add("temp_max", "Hottest", s => s.TempMaxC = c.TempHottestC);

                if (c.HumidityMin != null || c.HumidityMax != null)
                    Add("humidity", "Humidity", s =>
                    {
                        // Humidity is tested as one site that carries both ends. A single given
                        // end fills both, so a minimum of 40 alone tests 40 to 40.
                        s.HumidityMinPercent = c.HumidityMin ?? c.HumidityMax;
                        s.HumidityMaxPercent = c.HumidityMax ?? c.HumidityMin;
                    });

                if (c.LightMin != null || c.LightMax != null)
                    Add("light", "Light", Ends(c.LightMin, c.LightMax, (s, v) => s.LightPercent = v));

                if (c.SoilDepthM != null)
                    Add("soil_depth", "Soil depth", s => s.UsableDepthM = c.SoilDepthM);

                if (!string.IsNullOrWhiteSpace(c.SoilType))
                    Add("soil_type", "Soil type", s => s.SoilType = c.SoilType);

                if (!string.IsNullOrWhiteSpace(c.Drainage))
                    Add("drainage", "Drainage", s => s.Drainage = c.Drainage);

                if (c.ChillHours != null || c.ChillWeeks != null)
                    Add("chilling", "Winter chilling", s =>
                    {
                        // Either chill figure may stay null; both go into the same site.
                        s.ChillHours = c.ChillHours;
                        s.WeeksBelow12C = c.ChillWeeks;
                    });

                if (c.WindKmh != null)
                {
                    // The species' own limit is compared with the asked speed. With 100 km/h
                    // asked, a limit of 90 is Yellow (at least 85), 75 is Orange (at least 70) and
                    // 60 is Red. A limit of zero or less means no data.
                    double lim = p.MaxWindSpeedResistanceKmh;
                    r.Checks.Add(new PlantSearchCheck
                    {
                        Key = "wind", Label = "Wind",
                        Level = lim <= 0 ? ToleranceLevel.NoData
                              : lim >= c.WindKmh ? ToleranceLevel.Green
                              : lim >= c.WindKmh * 0.85 ? ToleranceLevel.Yellow
                              : lim >= c.WindKmh * 0.7 ? ToleranceLevel.Orange
                              : ToleranceLevel.Red,
                        Reason = lim > 0 ? $"Stands winds up to {lim:0} km/h" : "No wind resistance in the library"
                    });
                }

                if (c.MaxWaterLitersWeek != null)
                {
                    // With a 40 L cap, a need of 45 is Yellow (up to 50), 58 is Orange (up to 60)
                    // and 61 is Red. A need of zero or less means no data.
                    double w = p.WaterNeedLitersPerWeekMature;
                    r.Checks.Add(new PlantSearchCheck
                    {
                        Key = "water_need", Label = "Water need",
                        Level = w <= 0 ? ToleranceLevel.NoData
                              : w <= c.MaxWaterLitersWeek ? ToleranceLevel.Green
                              : w <= c.MaxWaterLitersWeek * 1.25 ? ToleranceLevel.Yellow
                              : w <= c.MaxWaterLitersWeek * 1.5 ? ToleranceLevel.Orange
                              : ToleranceLevel.Red,
                        Reason = w > 0 ? $"Needs about {w:0} L a week when mature" : "No water need in the library"
                    });
                }

                // Overall becomes the highest level among the checks that have data, and a NoData
                // overall is taken over by the first real level. If every check lacks data,
                // overall is left as it was.
                foreach (var ck in r.Checks.Where(x => x.Level != ToleranceLevel.NoData))
                    r.Overall = r.Overall == ToleranceLevel.NoData || (int)ck.Level > (int)r.Overall
                              ? ck.Level : r.Overall;

                // The overall must be no worse than c.Accept, and a NoData overall passes. Under
                // HideMissingData there must also be no missing data, and when checks exist they
                // must not all be NoData.
                r.Accepted = (r.Overall == ToleranceLevel.NoData || (int)r.Overall <= (int)c.Accept)
                          && !(c.HideMissingData && r.MissingData > 0)
                          && (r.Checks.Count == 0 || r.Overall != ToleranceLevel.NoData || !c.HideMissingData);

                list.Add(r);
            }

            // Accepted species come first, then better overall levels, with NoData after every
            // real level. Ties go to fewer missing values, then to common name ignoring case.
            return list.OrderBy(x => x.Accepted ? 0 : 1)
                       .ThenBy(x => x.Overall == ToleranceLevel.NoData ? 9 : (int)x.Overall)
                       .ThenBy(x => x.MissingData)
                       .ThenBy(x => x.Species.CommonName, StringComparer.OrdinalIgnoreCase)
                       .ToList();

            // ---- a check over 1-2 ends of a band ----
            void Add(string key, string label, params Action<SiteConditions>[] sites)
            {
                // NoData here also means "no level yet", so the first evaluated end always sets
                // the level.
                var chk = new PlantSearchCheck { Key = key, Label = label, Level = ToleranceLevel.NoData };
                foreach (var set in sites)
                {
                    var s = new SiteConditions(); set(s);
                    var res = evaluator.Evaluate(tol, s);
                    // The key must match the factor key the evaluator reports; a key it does not
                    // report reads as NoData.
                    var lvl = res.PerFactor.TryGetValue(key, out var x) ? x : ToleranceLevel.NoData;
                    // Any end without data makes the whole check NoData with that end's reason,
                    // and the remaining ends are not evaluated.
                    if (lvl == ToleranceLevel.NoData)
                    {
                        chk.Level = ToleranceLevel.NoData;
                        chk.Reason = res.Reasons.TryGetValue(key, out var why) ? why : null;
                        break;
                    }
                    // Otherwise the larger enum value wins, together with its reason, so ends that
                    // score Green and Orange give Orange.
                    if (chk.Level == ToleranceLevel.NoData || (int)lvl > (int)chk.Level)
                    {
                        chk.Level = lvl;
                        chk.Reason = res.Reasons.TryGetValue(key, out var why) ? why : null;
                    }
                }
                r.Checks.Add(chk);
            }

            // Null ends are dropped and equal ends merged by Distinct, so a minimum of 6 and a
            // maximum of 6 are evaluated once. Each setter captures its own value.
            Action<SiteConditions>[] Ends(double? min, double? max, Action<SiteConditions, double> set) =>
                new[] { min, max }.Where(v => v != null).Distinct()
                    .Select(v => (Action<SiteConditions>)(s => set(s, v.Value))).ToArray();
        }
    }
}
