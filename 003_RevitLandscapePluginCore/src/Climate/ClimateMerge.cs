/*
 * Builds a new ProjectClimate from the project's entered climate and an optional climate dataset,
 * field by field, with any entered value taking precedence and a source label stored in
 * result.Sources under keys such as "temp_min", "humidity", "chilling" and "thermal_swing". The
 * scalar design temperatures go through a local helper, humidity is merged by null-coalescing, and
 * the monthly minimum, maximum and swing arrays are filled month by month. Chilling is then
 * totalled from dataset counts or estimates and is reported only when all twelve months
 * contribute. The chilling pass reads the merged monthly arrays, so it must run after the monthly
 * loop.
 */
using System;
using RevitLandscapePlugin.Core.Site;

namespace RevitLandscapePlugin.Core.Climate
{
    /// <summary>
    /// Combines the project's entered climate figures (ProjectClimate) with whatever a climate
    /// dataset carries - the specific project's own figures always win, and every value
    /// that is filled in gets a human-readable source line, so the design report can say
    /// where each number came from.
    /// </summary>
    public static class ClimateMerge
    {
        public static ProjectClimate Effective(ProjectClimate enteredClimate, ClimateDataset data)
        {
            // A null entered climate acts as an empty one, so every figure falls through to the
            // dataset.
            ProjectClimate climate = enteredClimate ?? new ProjectClimate();
            ProjectClimate result = new ProjectClimate();
            string fromData = data == null ? null : "Climate data: " + data.Name;

            // the scalar design temperatures
            void take(string key, double? own, double? dataValue, Action<double?> set)
            {
                // An entered value wins. If neither the entered value nor the dataset value is
                // present, nothing is set and no source key is written.
                if (own.HasValue)
                {
                    set(own);
                    result.Sources[key] = "Climate Data override (entered)";
                    return;
                }
                if (dataValue.HasValue)
                {
                    set(dataValue);
                    result.Sources[key] = fromData;
                }
            }
            take("temp_min", climate.DesignMinTempC, data?.DesignMinTempC, v => result.DesignMinTempC = v);
            take("temp_max", climate.DesignMaxTempC, data?.DesignMaxTempC, v => result.DesignMaxTempC = v);
            result.HumidityMinPercent = climate.HumidityMinPercent ?? data?.DesignHumidityMinPercent;
            result.HumidityMaxPercent = climate.HumidityMaxPercent ?? data?.DesignHumidityMaxPercent;
            // Any entered humidity bound gets an "entered" label, with the dataset named whenever
            // one was supplied, even if both bounds were entered.
            if (climate.HumidityMinPercent != null || climate.HumidityMaxPercent != null)
                result.Sources["humidity"] = climate.HumidityMinPercent != null && climate.HumidityMaxPercent != null && data == null
                    ? "Project climate (entered)"
                    : (data != null ? "Project climate (entered) with " + fromData : "Project climate (entered)");
            else if (data != null && (result.HumidityMinPercent != null || result.HumidityMaxPercent != null))
                result.Sources["humidity"] = fromData;

            // monthly series, month by month
            result.MonthlyTminC = new double?[12];
            result.MonthlyTmaxC = new double?[12];
            result.MonthlySwingC = new double?[12];
            bool anyEntered = false;
            for (int m = 1; m <= 12; m++)
            {
                MonthlyTemperature own = climate.MonthlyTemperatures?.Find(x => x.Month == m);
                MonthlyClimate cm = data?.MonthData(m);
                double? tmin = own?.TminC ?? cm?.TminC;
                double? tmax = own?.TmaxC ?? cm?.TmaxC;
                // An entered MaxSwingC wins. If the month has any entered figure, the dataset
                // swing is ignored and the swing is derived below: for example, entered Tmin 4,
                // dataset Tmax 18 and dataset swing 12 give a swing of 14, not 12.
                double? swing = own?.MaxSwingC
                    ?? (own != null && (own.TminC != null || own.TmaxC != null || own.MaxSwingC != null) ? (double?)null : cm?.MaxSwingC);
                if (swing == null && tmin != null && tmax != null)
                {
                    swing = tmax - tmin;
                    // The flag is set when any single month's swing was derived from the means.
                    result.SwingFromMeans = true;
                }
                anyEntered = anyEntered || own != null && (own.TminC != null || own.TmaxC != null || own.MaxSwingC != null);
                result.MonthlyTminC[m - 1] = tmin;
                result.MonthlyTmaxC[m - 1] = tmax;
                result.MonthlySwingC[m - 1] = swing;
            }

            // chilling - only when all twelve months have figures (dataset or estimated)
            double hours = 0, days = 0;
            int chillMonths = 0;
            for (int m = 1; m <= 12; m++)
            {
                MonthlyTemperature own = climate.MonthlyTemperatures?.Find(x => x.Month == m);
                MonthlyClimate cm = data?.MonthData(m);
                // Once the user entered a month's min or max, the dataset's chill counts no longer
                // match the temperatures, so that month is estimated from the merged means
                // instead.
                bool ownFull = own != null && (own.TminC != null || own.TmaxC != null);
                if (!ownFull && cm != null && cm.ChillHours != null && cm.DaysBelow12C != null)
                {
                    hours += cm.ChillHours.Value;
                    days += cm.DaysBelow12C.Value;
                    chillMonths++;
                    continue;
                }
                // fall back to estimating from the merged monthly means
                if (result.MonthlyTminC[m - 1].HasValue && result.MonthlyTmaxC[m - 1].HasValue)
                {
                    hours += Chilling.MonthHoursFromMeans(m, result.MonthlyTminC[m - 1].Value, result.MonthlyTmaxC[m - 1].Value);
                    days += Chilling.MonthDaysBelow12FromMeans(m, result.MonthlyTminC[m - 1].Value, result.MonthlyTmaxC[m - 1].Value);
                    result.ChillFromMeans = true;
                    chillMonths++;
                }
            }
            // If even one month lacks both dataset counts and merged min and max, ChillHours and
            // WeeksBelow12C stay unset and no "chilling" source is written.
            if (chillMonths == 12)
            {
                result.ChillHours = hours;
                // Days are summed, then converted to weeks: for example, 84 days gives 12 weeks.
                result.WeeksBelow12C = days / 7.0;
                result.Sources["chilling"] = (result.ChillFromMeans ? "Estimated from monthly temperatures, " : string.Empty) + (fromData ?? "Monthly temperatures (entered)");
            }
            // The swing source is written only when at least one month has a swing. It names the
            // entries if any month was entered, otherwise the dataset.
            if (System.Linq.Enumerable.Any(result.MonthlySwingC, v => v != null))
                result.Sources["thermal_swing"] = anyEntered
                    ? (data == null ? "Monthly temperatures (entered)" : "Monthly temperatures (entered) with " + fromData)
                    : fromData;
            return result;
        }
    }
}
