namespace RevitLandscapePlugin.Core.Climate
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.Json.Serialization;
    using Water;

    // One calendar month of site climate. The plugin's climate model is mean monthly values
    // — evapotranspiration, rainfall, temperature and humidity — not day-by-day weather, so
    // every analysis reads means rather than rows.
    public sealed class MonthlyClimate
    {
        public int Month { get; set; }                 // 1-12
        public double Et0MmPerDay { get; set; }         // reference evapotranspiration
        public double RainfallMm { get; set; }          // mean monthly rainfall

        // Optional (null when not supplied):
        public double? TminC { get; set; }             // mean minimum temperature, °C
        public double? TmaxC { get; set; }             // mean maximum temperature, °C
        public double? MaxSwingC { get; set; }         // largest daily temperature swing in the month, °C

        // The mean day-to-day swing, derived from the two means — the month's swing in a typical day.
        [JsonIgnore]
        public double? MeanSwingC => TminC == null || TmaxC == null ? (double?)null : TmaxC.Value - TminC.Value;

        // Chilling, derived from Tmin/Tmax: hours below 7.2 °C, and days below 12 °C.
        public double? ChillHours { get; set; }
        public double? DaysBelow12C { get; set; }
        public double? RhMinPercent { get; set; }      // mean minimum relative humidity
        public double? RhMaxPercent { get; set; }      // mean maximum relative humidity

        // Links rainfall to incoming sunlight.
        public double? ClearnessIndex { get; set; }    // 0-1; null where no daily radiation is available
    }

    /// <summary>
    /// One site's monthly climate plus where it came from. Derived values are marked JsonIgnore so
    /// they are never written out.
    /// </summary>
    public sealed class ClimateDataset
    {
        public string Name { get; set; }
        public ClimateSourceKind Kind { get; set; }
        public List<MonthlyClimate> Monthly { get; set; } = new List<MonthlyClimate>();
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public double? ElevationM { get; set; }        // metres, when known

        // What the dataset was built from, e.g. "1981-2010".
        public string Period { get; set; }
        public string Country { get; set; }
        public bool UserSelected { get; set; }

        // When the data was retrieved from the service.
        public DateTime? RetrievedAt { get; set; }
        public double? AbsMinTempC { get; set; }  // absolute coldest, when known
        public double? AbsMaxTempC { get; set; }  // absolute hottest, when known
        public string Notes { get; set; }

        [JsonIgnore]
        public bool HasCoordinates => Latitude != null && Longitude != null;

        /// <summary>
        /// Returns null when the month has no row, and the first match when a month appears more
        /// than once.
        /// </summary>
        public MonthlyClimate MonthData(int month)
            => Monthly.FirstOrDefault(m => m.Month == month);

        /// <summary>
        /// A known absolute extreme wins. Otherwise the coldest monthly mean minimum is used, and
        /// null if no month has one.
        /// </summary>
        [JsonIgnore]
        public double? DesignMinTempC => AbsMinTempC ?? Min(Monthly.Select(m => m.TminC));
        [JsonIgnore]
        public double? DesignMaxTempC => AbsMaxTempC ?? Max(Monthly.Select(m => m.TmaxC));
        // Design humidity: the lowest monthly minimum and the highest monthly maximum.
        [JsonIgnore]
        public double? DesignHumidityMinPercent => Min(Monthly.Select(m => m.RhMinPercent));
        [JsonIgnore]
        public double? DesignHumidityMaxPercent => Max(Monthly.Select(m => m.RhMaxPercent));

        // The 12-month clearness pattern used to split rainfall into direct rain and irrigation.
        public double[] ClearnessByMonth()
        {
            double[] c = new double[12];
            for (int m = 1; m <= 12; m++)
            {
                double? v = MonthData(m)?.ClearnessIndex;
                // All-or-nothing: one month without a row or a clearness value makes the whole
                // pattern null, never a partial array.
                if (v == null) return null;
                c[m - 1] = v.Value;
            }
            return c;
        }

        // The climate schedule the analyses consume: this dataset's evapotranspiration
        // and rainfall, taken as given.
        public RegionalClimateSchedule ToSchedule() =>
            RegionalClimateSchedule.FromMonthly(
                Monthly.Select(m => new MonthlyClimateData
                {
                    Month = m.Month,
                    Et0MmPerDay = m.Et0MmPerDay,
                    RainfallMm = m.RainfallMm,
                }),
                Name);

        /// <summary>
        /// Sums whatever rows exist; it does not require all twelve months.
        /// </summary>
        [JsonIgnore] public double AnnualRainfallMm => Monthly.Sum(m => m.RainfallMm);
        /// <summary>
        /// Daily ET0 is multiplied by the month's length, with February as 28 days. For example, 4
        /// mm/day in January adds 124 mm.
        /// </summary>
        [JsonIgnore]
        public double AnnualEt0Mm => Monthly.Sum(m => m.Et0MmPerDay
            * new[] { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 }[Math.Max(1, Math.Min(12, m.Month)) - 1]);

        // Slice 15 — basic validation. Returns human-readable problems (empty = the dataset is usable).
        public List<string> Validate()
        {
            var issues = new List<string>();
            // Count, distinctness and range together guarantee each month exactly once. A null
            // list is caught here too.
            if (Monthly == null || Monthly.Count != 12 || Monthly.Select(m => m.Month).Distinct().Count() != 12
                || Monthly.Any(m => m.Month < 1 || m.Month > 12))
            {
                issues.Add("The dataset must have exactly one row for each month 1-12.");
                // Returns early so per-month checks never run on a malformed set.
                return issues;
            }
            foreach (MonthlyClimate m in Monthly)
            {
                // The limits themselves pass: 15 mm/day and 1500 mm are accepted.
                if (m.Et0MmPerDay < 0 || m.Et0MmPerDay > 15)
                    issues.Add($"Month {m.Month}: ET0 {m.Et0MmPerDay:0.##} mm/day is outside 0-15.");
                if (m.RainfallMm < 0 || m.RainfallMm > 1500)
                    issues.Add($"Month {m.Month}: rainfall {m.RainfallMm:0.#} mm is outside 0-1500.");
                // Optional values are checked only when present; null passes.
                if (m.RhMinPercent is double rMin && (rMin < 0 || rMin > 100))
                    issues.Add($"Month {m.Month}: minimum humidity must be 0-100 %.");
                if (m.RhMaxPercent is double rMax && (rMax < 0 || rMax > 100))
                    issues.Add($"Month {m.Month}: maximum humidity must be 0-100 %.");
                // The bounds are exclusive: exactly 0 or exactly 1 is reported.
                if (m.ClearnessIndex is double ci && (ci <= 0 || ci >= 1))
                    issues.Add($"Month {m.Month}: clearness index must be between 0 and 1.");
            }
            return issues;
        }

        public string KindLabel()
        {
            switch (Kind)
            {
                case ClimateSourceKind.Online:
                case ClimateSourceKind.OpenMeteoHistorical: return "Downloaded for the site coordinates";
                case ClimateSourceKind.Csv: return "Imported from CSV";
                default: return "Demo placeholder";
            }
        }

        /// <summary>
        /// Nulls are skipped. An all-null or empty input yields null instead of letting Min throw.
        /// </summary>
        private static double? Min(IEnumerable<double?> values)
        { var vs = values.Where(v => v != null).Select(v => v.Value).ToList(); return vs.Count == 0 ? (double?)null : vs.Min(); }
        private static double? Max(IEnumerable<double?> values)
        { var vs = values.Where(v => v != null).Select(v => v.Value).ToList(); return vs.Count == 0 ? (double?)null : vs.Max(); }
    }

    // How far the climate dataset is from the project site — what the models do NOT take into
    // account when the data is not local.
    public sealed class ClimateAssessment
    {
        public List<string> Warnings { get; } = new List<string>();
        public double? DistanceKm { get; set; }
        /// <summary>
        /// True only when no warning was added.
        /// </summary>
        public bool Ok => Warnings.Count == 0;

        public const double DefaultMaxDistanceKm = 50.0;

        // For the climate to be trustworthy, the weather station should be near the site
        // (same climate zone, same elevation); `maxDistanceKm` defines "near".
        public static ClimateAssessment Assess(ClimateDataset dataset, double siteLatitude,
                                               double siteLongitude,
                                               double maxDistanceKm = DefaultMaxDistanceKm)
        {
            var result = new ClimateAssessment();
            // Without a dataset, only this single warning is returned.
            if (dataset == null)
            {
                result.Warnings.Add("No climate dataset has been chosen for this site.");
                return result;
            }
            // Exactly (0, 0), within 1e-9, is taken to mean the site location is unset.
            if (Math.Abs(siteLatitude) < 1e-9 && Math.Abs(siteLongitude) < 1e-9)
                result.Warnings.Add("The project location is not set (0, 0) - set it first, "
                                    + "or the distance to the climate data cannot be checked.");
            if (!dataset.HasCoordinates)
            {
                result.Warnings.Add("The dataset gives no coordinates, so its distance to the site "
                                    + "cannot be checked. It is labelled user-selected.");
            }
            else if (!(Math.Abs(siteLatitude) < 1e-9 && Math.Abs(siteLongitude) < 1e-9))
            {
                double km = DistanceKmBetween(siteLatitude, siteLongitude,
                                              dataset.Latitude.Value, dataset.Longitude.Value);
                result.DistanceKm = km;
                if (km > maxDistanceKm)
                    result.Warnings.Add($"The climate data describes a place {km:0} km from the site "
                                        + $"(limit {maxDistanceKm:0} km).");
                // Checked independently of distance, because a latitude gap of more than 3° warns
                // even within the distance limit.
                if (Math.Abs(siteLatitude - dataset.Latitude.Value) > 3.0)
                    result.Warnings.Add($"The climate data is {Math.Abs(siteLatitude - dataset.Latitude.Value):0.#} "
                                        + "degrees of latitude from the site - likely another climate zone.");
            }
            // Added whatever the other checks found.
            if (dataset.Kind == ClimateSourceKind.Demo || dataset.Kind == ClimateSourceKind.Sample)
                result.Warnings.Add("This is the built-in demonstration dataset, not data for the site.");
            return result;
        }

        public static double DistanceKmBetween(double lat1, double lon1, double lat2, double lon2)
        {
            double Rad(double d) => d * Math.PI / 180.0;
            double dLat = Rad(lat2 - lat1), dLon = Rad(lon2 - lon1);
            double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                     + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            // Great-circle distance using a mean Earth radius of 6371.0088 km; Min(1, …) keeps
            // Asin within its domain. One degree of latitude ≈ 111.2 km.
            return 2 * 6371.0088 * Math.Asin(Math.Min(1, Math.Sqrt(h)));
        }
    }

    // Raised by the analyses when no climate data has been chosen for the site.
    public sealed class ClimateMissingException : InvalidOperationException
    {
        public ClimateMissingException(string message) : base(message) { }
    }

    public static class ClimateGate
    {
        public const string Message = "No climate data has been chosen for this site, so this "
            + "analysis cannot run. Open Climate Data (Setup tab in Revit, Climate in the app) and "
            + "download the data for the project location, import a CSV of monthly normals, or "
            + "choose a dataset yourself.";

        // Returns the dataset, or throws when none has been chosen with monthly data.
        public static ClimateDataset Require(ClimateDataset dataset)
        {
            // Only the row count is checked here, not Validate, so twelve rows with problems still
            // pass.
            if (dataset == null || dataset.Monthly == null || dataset.Monthly.Count != 12)
                throw new ClimateMissingException(Message);
            return dataset;
        }
    }
}
