using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using RevitLandscapePlugin.Core.Budget;
using RevitLandscapePlugin.Core.Maintenance;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Production;
using RevitLandscapePlugin.TestScene;

namespace RevitLandscapePlugin.Services
{
    // Loads price lists (persisted per currency/region, user-editable), reads the scene's budget settings, and gathers the real project quantities: living plants of the tree (by year offset from ages) and their maintenance, plus the water gathered from the climate schedule.
    public static class BudgetService
    {
        /// <summary>
        /// Price lists are stored per user under the roaming application data folder, one JSON file
        /// for each currency and region pair.
        /// </summary>
        private static string PriceFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelroVia", "PriceLists");

        private static string PricePath(string currency, string region)
        {
            // Any character that is not a letter, digit, '_' or '-' becomes '_', so the file name
            // stays valid. A null currency becomes "TND" and a null region becomes empty, so both
            // null gives "TND_.json".
            var safe = string.Concat(((currency ?? "TND") + "_" + (region ?? string.Empty))
                .Select(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_'));
            return Path.Combine(PriceFolder, safe + ".json");
        }

        public static PriceList LoadPrices(string currency, string region)
        {
            try
            {
                var path = PricePath(currency, region);
                if (File.Exists(path))
                {
                    var list = System.Text.Json.JsonSerializer.Deserialize<PriceList>(
                        File.ReadAllText(path)) ?? new PriceList();
                    // The dictionary is rebuilt so that price keys match without regard to case.
                    // A missing Prices object becomes an empty one.
                    list.Prices = new Dictionary<string, double>(list.Prices ?? new Dictionary<string, double>(),
                        StringComparer.OrdinalIgnoreCase);
                    return list;
                }
            }
            catch (Exception) { }
            // A missing file, a read error or bad JSON all end here with an empty list for the
            // requested pair, so a caller never gets null.
            return new PriceList { Currency = currency ?? "TND", Region = region ?? string.Empty };
        }

        /// <summary>
        /// The folder is created on the first save. Any existing file for the same currency and
        /// region is overwritten. Write errors reach the caller.
        /// </summary>
        public static void SavePrices(PriceList prices)
        {
            Directory.CreateDirectory(PriceFolder);
            File.WriteAllText(PricePath(prices.Currency, prices.Region),
                System.Text.Json.JsonSerializer.Serialize(prices,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>
        /// Read through the current scene on every access, so it follows a scene switch.
        /// </summary>
        public static ProjectBudgetData Data => SceneState.Current.Budget;

        // Budget plants from the scene: only individual trees (planting areas are costed by surface), with their ages at the start of the horizon - so a planted tree becomes a mature tree within the horizon. Existing plants count with their ages as they are.
        public static List<BudgetPlant> Plants()
        {
            var runtime = SceneState.Current;
            var baseOffset = runtime.CurrentAnalysisYearOffset;
            // Instances that have an area boundary are planting areas and are left out. Species
            // missing from the library are also skipped, so Library.Get never gets an unknown id.
            // Ages are taken at the current analysis year offset.
            return runtime.Instances
                .Where(i => !runtime.AreaBoundariesByInstanceId.ContainsKey(i.Id) && runtime.Library.Contains(i.SpeciesId))
                .Select(i => new BudgetPlant
                {
                    Id = i.Id,
                    X = i.XMeters,
                    Y = i.YMeters,
                    Species = runtime.Library.Get(i.SpeciesId),
                    AgeAtStart = i.AgeAt(baseOffset),
                    Hedge = i.HedgeId != null,
                    Existing = runtime.ExistingPlantIds.Contains(i.Id),
                })
                .ToList();
        }

        // Yearly production forecast in kg per year for the whole site, from the scene's production data (set in the Presets tab) and the shared production service. Null when there is nothing to forecast with; otherwise its provenance is stated into notes.
        private static double[] ProductionYields(List<BudgetPlant> plants, int horizon, List<string> notes)
        {
            // The forecast starts at the current analysis offset and its first year is StartYear +
            // 1. Element 0 therefore belongs to project year 1 in GatherFresh.
            var forecast = ProductionService.QuickForecast(SceneState.Current.CurrentAnalysisYearOffset,
                horizon, Data.StartYear + 1, 1.0);
            if (forecast == null)
            {
                return null;
            }
            notes.Add($"Crop from the Production forecast, scenario '{forecast.Scenario.Name}' (estimate)"
                + (ProductionService.LastGather == null
                    ? ": site factors not applied yet - run Analyze > Production once to include them."
                    : ", with the site factors of the last Production run."));
            return forecast.SiteKg;
        }

        // The whole quantity calculation over the project horizon, plus notes on what was estimated (planting-extent area, water not calculated). The last result is cached on a key of everything the quantities depend on.
        // Gather() reads and switches the shared SceneState (water analysis, maintenance, climate) synchronously. The progress callback runs on the calling (UI) thread between heavy steps, so the window can show what is running while the thread is busy.
        public static (EstablishmentQuantities Establishment, List<YearQuantities> Years, List<string> Notes, double AreaHectares, int TreeCount)
            Gather(IProgress<string> progress = null)
        {
            // The key is computed before the check but stored only after a fresh gather succeeds.
            // If GatherFresh throws, the previous cache and key stay.
            var key = CacheKey();
            // A null Establishment means the cache still holds the default tuple, so nothing has
            // been cached yet.
            if (key == _cacheKey && _cache.Establishment != null)
            {
                progress?.Report("Budget quantities: unchanged since the last calculation.");
                // The cached lists are returned as they are, so a caller that edits them also
                // edits the cache.
                return _cache;
            }
            var result = GatherFresh(progress);
            _cache = result;
            _cacheKey = key;
            return result;
        }

        private static string _cacheKey;
        // One options instance, so its type metadata is built once rather than on every key.
        private static readonly System.Text.Json.JsonSerializerOptions KeyJson = new System.Text.Json.JsonSerializerOptions { IncludeFields = true };
        private static (EstablishmentQuantities Establishment, List<YearQuantities> Years, List<string> Notes, double AreaHectares, int TreeCount) _cache;

        // Everything the quantities depend on, in the land plan AND the crop fields (both feed BudgetQuantities.Year): the plants, the zones, the year and month being looked at, the climate, the budget settings (water patterns, labor rate, horizon are all there), the species library, and the last production calculation (its site factors multiply the fruit quantity; its timestamp goes in the key). Freeform on purpose - it may change whenever anything does; a false miss just recalculates.
        private static string CacheKey()
        {
            var runtime = SceneState.Current;
            var sb = new System.Text.StringBuilder();
            // Instances are ordered by Id so the key does not depend on list order. Positions are
            // rounded to the centimetre. AgeAt(0) is the age now, and the analysis offset is
            // appended separately.
            foreach (var i in runtime.Instances.OrderBy(x => x.Id))
            {
                sb.Append(i.Id).Append(runtime.ExistingPlantIds.Contains(i.Id) ? "e" : string.Empty).Append(':')
                    .Append(i.SpeciesId).Append(':').Append(Math.Round(i.XMeters, 2)).Append(':')
                    .Append(Math.Round(i.YMeters, 2)).Append(':').Append(i.AgeAt(0)).Append(':')
                    .Append(i.ZoneId).Append('|');
            }
            foreach (var z in runtime.Zones)
            {
                sb.Append(z.Id).Append(z.HasBoundary ? z.Boundary.Count : 0)
                    .Append(z.HasBoundary
                        ? System.Text.Json.JsonSerializer.Serialize(z.Boundary, KeyJson)
                        : string.Empty)
                    .Append(System.Text.Json.JsonSerializer.Serialize(z.Soil))
                    .Append(System.Text.Json.JsonSerializer.Serialize(z.Water)).Append('|');
            }
            sb.Append(runtime.CurrentAnalysisYearOffset).Append('|').Append(runtime.CurrentAnalysisMonth).Append('|');
            sb.Append(ClimateService.Current?.Name).Append('|')
                .Append(System.Text.Json.JsonSerializer.Serialize(Data.Settings)).Append('|')
                .Append(runtime.Library?.Species.Count).Append(':')
                .Append(runtime.Library == null ? string.Empty
                    : System.Text.Json.JsonSerializer.Serialize(runtime.Library.Species, KeyJson));
            sb.Append("|")
                .Append(System.Text.Json.JsonSerializer.Serialize(RevitLandscapePlugin.TestScene.SceneState.Current.Production))
                .Append('|')
                .Append(RevitLandscapePlugin.Services.ProductionService.LastGather?.At.Ticks);
            sb.Append("|").Append(System.Text.Json.JsonSerializer.Serialize(runtime.Crops));
            // Hashing keeps the stored key a fixed length whatever the size of the scene.
            using var sha = System.Security.Cryptography.SHA256.Create();
            return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())));
        }

        private static (EstablishmentQuantities Establishment, List<YearQuantities> Years, List<string> Notes, double AreaHectares, int TreeCount)
            GatherFresh(IProgress<string> progress)
        {
            var runtime = SceneState.Current;
            // The library must be loaded before Plants() calls Library.Contains.
            runtime.Library = runtime.Library ?? PlantLibraryLoader.Load();
            var settings = Data.Settings;
            var notes = new List<string>();

            var plants = Plants();
            var siteLoops = runtime.Zones.Where(z => z.HasBoundary).Select(z => z.Boundary).ToList();
            var est = BudgetQuantities.Establishment(plants, siteLoops);
            if (est.ExistingPlants > 0)
            {
                notes.Add($"{est.ExistingPlants} plants are already on the site (Existing): no purchase or planting cost; their care, water and harvest are counted.");
            }
            if (est.SiteAreaEstimated)
            {
                notes.Add("No site zone outline: area and perimeter come from the planting extent + 5 m (ESTIMATE). Draw the site zones for exact values.");
            }

            var baseOffset = runtime.CurrentAnalysisYearOffset;
            // Leave the analysis year exactly as we found it (the quantity calls switch it per project year).
            var baseMonth = runtime.CurrentAnalysisMonth;
            var years = new List<YearQuantities>();
            var scheduleUnavailable = false;
            var yields = ProductionYields(plants, Math.Max(1, settings.HorizonYears), notes);
            var productionAvailable = yields != null;

            try
            {
                // A horizon of zero or less still gives one project year.
                for (var projectYear = 1; projectYear <= Math.Max(1, settings.HorizonYears); projectYear++)
                {
                    progress?.Report($"Year {projectYear} of {settings.HorizonYears}...");
                    // Project year 1 is one year after the analysis year that Plants() used for
                    // the starting ages.
                    runtime.CurrentAnalysisYearOffset = baseOffset + projectYear;
                    // The maintenance and water analyses at this project year; monthly water is summed from the weekly results.
                    MaintenanceScheduleResult maintenance = MaintenanceWorkloadService.Analyze(null);

                    double water = 0;
                    var monthlyWater = new double[12];
                    // After the first failure, later years skip the water calculation and keep 0.
                    // The note is therefore added only once.
                    if (!scheduleUnavailable)
                    {
                        try
                        {
                            var weekly = WaterAnalysisService.ComputeFullYear(
                                baseOffset + projectYear, 0.75).Item1;
                            var schedule = ClimateService.RequireSchedule();
                            foreach (var week in weekly)
                            {
                                // For example, 2,500 L becomes 2.5 m3. GetMonthForWeek returns 1
                                // to 12, hence the -1 for the array index.
                                var L = week.SiteTotalAppliedWaterLiters / 1000.0; // litres to m3
                                water += L;
                                monthlyWater[schedule.GetMonthForWeek(week.WeekIndex) - 1] += L;
                            }
                        }
                        catch (Exception)
                        {
                            scheduleUnavailable = true;
                            notes.Add("No climate data (Climate Data: Setup tab in Revit, Climate in the app): water is 0 - TO FILL by hand or set the climate.");
                        }
                    }

                    // Nitrogen need (whole-site sum over plants and operations) — the Nitrogen product's unit in land mode; other nutrients sit on the field side (composite units with per-field orders, crop economics).
                    double nitrogenKg = 0;
                    try
                    {
                        // Weekly grams become yearly kilograms, for example 1,500 g/week × 52 /
                        // 1000 = 78 kg. If the analysis fails, nitrogen stays 0 and no entry is
                        // added.
                        nitrogenKg = NutrientAnalysisService.Analyze().Results
                            .Sum(r => r.NetNitrogenGramsPerWeek) * 52.0 / 1000.0;
                    }
                    catch (Exception) { }

                    // Fertilizing months: the species' scheduled fertilizing operations; if none are known, spring (March to May).
                    var fertilizingMonths = plants
                        .SelectMany(p => p.Species.Operations ?? new List<PlantOperationData>())
                        .Where(o => (o.Operation ?? string.Empty).IndexOf("fertil", StringComparison.OrdinalIgnoreCase) >= 0)
                        .SelectMany(o => o.Months ?? new List<int>())
                        .Distinct()
                        .ToList();
                    // This fallback applies when no operation name contains "fertil" in any case.
                    if (fertilizingMonths.Count == 0) fertilizingMonths = new List<int> { 3, 4, 5 };

                    // The forecast crop of this project year; 0 beyond the forecast or without one.
                    var yield = productionAvailable && projectYear - 1 < yields.Length ? yields[projectYear - 1] : 0;

                    var elementsUsed = new Dictionary<string, double>();
                    // Land mode fertilises the Nitrogen product's order with the nutrient model's need.
                    if (nitrogenKg > 0)
                    {
                        // Rounded to 0.1 kg. The key text is the product label shown to the user.
                        elementsUsed["Nitrogen as N (choose the product)"] = System.Math.Round(nitrogenKg, 1);
                    }
                    // The calendar year is StartYear + projectYear. Crop fields get the first-year
                    // flag only for project year 1.
                    var year = BudgetQuantities.Year(Data.StartYear + projectYear, plants, maintenance, water, monthlyWater,
                        elementsUsed, fertilizingMonths, yield);
                    // Crop fields: each field's work and pooled nutrients for this project year.
                    RevitLandscapePlugin.Core.Crops.CropEconomics.AddToBudgetYear(year,
                        RevitLandscapePlugin.Services.CropAnalysisService.Fields(baseOffset + projectYear),
                        projectYear == 1);
                    years.Add(year);
                }
            }
            finally
            {
                // The offset and month are shared scene state, so they are restored even when an
                // analysis throws.
                runtime.CurrentAnalysisYearOffset = baseOffset;
                runtime.CurrentAnalysisMonth = baseMonth;
            }

            if (!productionAvailable)
            {
                notes.Add("No production values in the library: no revenue (Plant Library > Production, or a reference profile such as olive).");
            }
            notes.Add("Nitrogen from the nutrient module as kg of N per year - enter the price per kg of N of the product you use.");
            if (runtime.Crops.Count > 0)
            {
                notes.Add("Crop fields: the field work and machine hours are typical figures for each crop (ESTIMATE, review them), the fertiliser is the crop plan. Seed and selling prices are yours to fill.");
            }

            // Square metres to hectares, for example 25,000 m2 gives 2.5 ha.
            var areaHa = est.SiteAreaM2 / 10000.0;
            // Only plants that IsTree accepts are counted, so this can be lower than the plant
            // count.
            var trees = plants.Count(p => BudgetQuantities.IsTree(p.Species));
            return (est, years, notes, areaHa, trees);
        }
    }
}
