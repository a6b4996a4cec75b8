using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Irrigation;

namespace RevitLandscapePlugin.Core.Crops
{
    /// <summary>
    /// A crop field's slice of the design-day zones. The crop model gives a MONTHLY gross
    /// volume that already carries the method efficiency and leaching; NOTHING is applied
    /// a second time here.
    /// </summary>
    public sealed class CropIrrigationZone
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string CropName { get; set; }
        public double AreaM2 { get; set; }
        public string Method { get; set; }
        public double Efficiency { get; set; }
        public double LeachingFraction { get; set; }
        public int PeakMonth { get; set; }
        /// <summary>Gross m³ of the peak month.</summary>
        public double PeakMonthM3 { get; set; }
        /// <summary>Gross annual m³.</summary>
        public double AnnualM3 { get; set; }
        /// <summary>Design-day demand (liters/day).</summary>
        public double PeakDayLiters { get; set; }
        /// <summary>Application interval in days (drip 1, sprinkler 3, furrow 10).</summary>
        public int IntervalDays { get; set; }
        public double FlowM3h { get; set; }
        public double RunHoursOnPeakDay { get; set; }
    }

    /// <summary>
    /// Turns crop fields into valves on the garden's peak design day, then redoes the
    /// watering-window and tank figures for the whole design.
    /// </summary>
    public static class CropIrrigation
    {
        /// <summary>
        /// Stage-1 application model. TYPICAL values, shown as such: drip runs 3 mm of net
        /// water a day over the field, sprinkler 8 mm every 3 days, furrow 30 mm every 10 days.
        /// </summary>
        public static (double netMmPerApplication, int intervalDays) MethodOf(string method)
        {
            // Any value other than "sprinkler" or "furrow", including null, gets the drip figures.
            switch (method)
            {
                case "sprinkler": return (8, 3);
                case "furrow": return (30, 10);
                default: return (3, 1);
            }
        }

        /// <summary>
        /// Folds the fields' monthly gross water into the peak design day (the same day the
        /// garden tank is sized for): each field becomes a valve at Flow = Area ×
        /// application rate (mm/h), run = (GrossM3[month]×1000/DaysInMonth) / flow.
        /// </summary>
        public static void Add(IrrigationDesign design, IEnumerable<CropFieldYear> fields, IrrigationSettings settings)
        {
            // Only irrigated fields with positive gross water become valves. If there are none,
            // the design is returned untouched: no recheck, and the garden's issues are kept.
            var valves = (fields ?? Enumerable.Empty<CropFieldYear>()).Where(f => f.Irrigated && f.GrossM3 > 0).ToList();
            if (valves.Count == 0) return;
            // Null settings fall back to the defaults.
            settings = settings ?? IrrigationSettings.CreateDefault();
            var sys = design.System;

            int index = 0;
            foreach (var f in valves)
            {
                // Ids run C1, C2 … in the order of the filtered fields, starting again at 1 on
                // every call.
                ++index;
                // The peak month is the one with the largest gross volume. OrderByDescending keeps
                // the original order on ties, so the earliest month wins. GrossM3ByMonth needs 12
                // entries.
                int month = Enumerable.Range(0, 12).OrderByDescending(m => f.GrossM3ByMonth[m]).First();
                var (netMmPerApp, interval) = MethodOf(f.Irrigation);
                // Month lengths come from a fixed non-leap year, so February always counts 28
                // days. For 62 m³ in July: 62 000 L / 31 = 2 000 L per day.
                double peakDayL = f.GrossM3ByMonth[month] * 1000d / DateTime.DaysInMonth(2025, month + 1);
                // One mm over one m² is one litre, so 2 000 m² on drip at 3 mm/h gives 6 000 L/h,
                // or 6 m³/h.
                double flow = f.AreaM2 * netMmPerApp / 1000d;       // m²·mm/h → L/h → m³/h
                // Run time is the peak day's volume divided by the flow: 2 m³ / 6 m³/h ≈ 0.33 h. A
                // zero area gives zero flow and a run time of 0.
                var zone = new CropIrrigationZone
                {
                    Id = "C" + index.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Name = f.Name, CropName = f.Crop.Name, AreaM2 = f.AreaM2, Method = f.Irrigation,
                    Efficiency = f.Season.Efficiency, LeachingFraction = f.Season.LeachingFraction,
                    PeakMonth = month + 1, PeakMonthM3 = f.GrossM3ByMonth[month], AnnualM3 = f.GrossM3,
                    PeakDayLiters = peakDayL, IntervalDays = interval, FlowM3h = flow,
                    RunHoursOnPeakDay = flow > 0 ? peakDayL / 1000d / flow : 0,
                };
                design.CropZones.Add(zone);
                // The "crop:" prefix on ZoneId keeps crop valves apart from garden zones.
                sys.Valves.Add(new ValveInfo
                {
                    Id = zone.Id, ZoneId = "crop:" + f.Field.Id, FlowM3h = flow, Plants = 0,
                    RunHoursOnPeakDay = zone.RunHoursOnPeakDay,
                });
                // This adds to a peak-day total that already holds the garden zones.
                sys.PeakDayLiters += peakDayL;
                if (f.Season.LeachingFraction > 0.2)
                    design.Issues.Add(new IrrigationIssue
                    {
                        Severity = IssueSeverity.Info,
                        Text = $"{zone.Name}: salty water, {f.Season.LeachingFraction * 100:0} % extra water to wash the salt below the roots.",
                    });
            }

            // Window recheck over ALL valves: the fits/parallel/source conclusion
            // covers garden and crop zones together.
            double window = Math.Max(0.5, settings.WateringWindowH);
            // The window is at least 0.5 h. The total covers garden valves as well as crop valves.
            double total = sys.Valves.Sum(v => v.RunHoursOnPeakDay);
            // The 1e-9 keeps an exact fit from rounding up: 6 h in a 2 h window needs 3 valves at
            // once, not 4. The result is never below 1.
            int needed = Math.Max(1, (int)Math.Ceiling(total / window - 1e-9));
            sys.WateringWindowH = window;
            sys.TotalValveHoursOnPeakDay = total;
            sys.FitsWindow = needed <= 1;
            sys.ConcurrentValves = needed;
            // Worst case: the needed number of largest flows running together.
            sys.PeakSourceFlowM3h = sys.Valves.Select(v => v.FlowM3h).OrderByDescending(x => x)
                .Take(needed).Sum();
            sys.ValveCount = sys.Valves.Count;

            sys.SourceCapacityM3h = settings.SourceCapacityM3h;
            // With 20 000 L on the peak day, a source of 1 m³/h and an 8 h window, the tank holds
            // 12 000 L times the storage days (at least 1). It never goes below 0.
            if (settings.SourceCapacityM3h is double sc)
            {
                // Supplemental model: the source keeps pace during the day, the tank holds
                // only the shortfall over the window, times the storage days.
                sys.TankLiters = Math.Max(0, sys.PeakDayLiters - sc * 1000 * window)
                    * Math.Max(1, settings.StorageDays);
                sys.TankReferenceLiters = null;
            }
            else
            {
                // Without a source capacity, only a reference size is given: at least two peak
                // days.
                sys.TankLiters = null;
                sys.TankReferenceLiters = sys.PeakDayLiters * Math.Max(2, settings.StorageDays);
            }

            // Drop the garden-only recheck line and let this one recheck speak for the
            // whole design.
            design.Issues.RemoveAll(i => i.ZoneId == null
                && i.Text != null && i.Text.StartsWith("The zones do not fit", StringComparison.Ordinal));
            // The garden's window line is removed just above by matching its exact opening words,
            // so only this warning remains. That garden text must keep the same start.
            if (!sys.FitsWindow)
                design.Issues.Add(new IrrigationIssue
                {
                    Severity = IssueSeverity.Warning,
                    Text = $"The zones and crop fields do not fit one after another in the {window:0.#} h watering window on the peak day ({total:0.#} valve-hours): {needed} valves must run at the same time, a peak source flow of {sys.PeakSourceFlowM3h:0.##} m3/h.",
                });
            // This text repeats the figures in MethodOf, so the two must change together.
            design.Assumptions.Add(new KeyValuePair<string, string>("Crop fields",
                "One valve each; application rate drip 3 mm/h daily, sprinkler 8 mm/h every 3 days, furrow 30 mm/h every 10 days (typical values); water from the crop model (FAO-56 Kc, effective rain, efficiency, leaching)."));
        }
    }
}
