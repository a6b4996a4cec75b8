using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RevitLandscapePlugin.Core.Climate;
using RevitLandscapePlugin.TestScene;

namespace RevitLandscapePlugin.Services
{
    // The project climate shared by the analysis windows: lives in the scene state (saved with the project), the online download, CSV import, and the one schedule build the other services read.
    public static class ClimateService
    {
        internal static string _warnedAbout;

        public static ClimateDataset Current => SceneState.Current.ClimateDataset;

        // The schedule every water/climate path uses; throws a clear message for dry or test climates.
        public static Core.Water.RegionalClimateSchedule RequireSchedule() =>
            ClimateGate.Require(Current).ToSchedule();

        // The cross-check of the dataset at the site.
        public static ClimateAssessment Assess()
        {
            // If the site location lookup throws, the assessment runs with latitude and longitude
            // at 0.
            double latitude = 0, longitude = 0;
            try
            {
                latitude = ShadowAnalysisService.GetSiteLatitudeDegrees();
                longitude = ShadowAnalysisService.GetSiteLongitudeDegrees();
            }
            catch (System.Exception) { }
            return ClimateAssessment.Assess(Current, latitude, longitude, SceneState.Current.ClimateMaxDistanceKm);
        }

        // The climate to use: the project climate merged with the dataset.
        public static Core.Site.ProjectClimate EffectiveClimate()
            => ClimateMerge.Effective(SceneState.Current.Climate, SceneState.Current.ClimateDataset);

        // Mean temperature of a month for display: the midpoint of its minimum and maximum; null when the climate has nothing for that month.
        public static double? MeanTempC(int month)
        {
            // The mean needs both values, for example a minimum of 4 and a maximum of 14 give 9.
            // If either is missing, the result is null.
            double? Mean(double? min, double? max)
                => (min.HasValue && max.HasValue) ? (min.Value + max.Value) / 2.0 : (double?)null;

            // Project climate first; the dataset only fills what the project left empty.
            var project = SceneState.Current?.Climate?.MonthlyTemperatures?.FirstOrDefault(t => t.Month == month);
            var mean = Mean(project?.TminC, project?.TmaxC);
            // A project month that has only one of its two values falls through to the dataset.
            if (mean != null) return mean;
            var extremes = Current?.Monthly?.FirstOrDefault(t => t.Month == month);
            return Mean(extremes?.TminC, extremes?.TmaxC);
        }

        // Hands the dataset's monthly clearness to the light site; no-op without a dataset.
        public static void ApplyTo(Core.Light.LightSite site)
        {
            var clearness = Current?.ClearnessByMonth();
            // With no site or no clearness values, the site keeps what it had.
            if (clearness != null && site != null) site.ClearnessIndexByMonth = clearness;
        }

        public static Task<ClimateDataset> FetchOnlineAsync(double latitude, double longitude) =>
            ClimateDownloader.FetchAsync(latitude, longitude);

        /// <summary>
        /// The dataset is named after the file name without its extension.
        /// </summary>
        public static ClimateDataset ImportCsv(string path) =>
            ClimateCsv.Parse(File.ReadAllText(path), Path.GetFileNameWithoutExtension(path));
    }
}
