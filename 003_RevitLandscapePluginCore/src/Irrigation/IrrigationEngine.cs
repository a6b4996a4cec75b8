/*
 * Turns a list of plants with weekly water figures into an irrigation design brief. Design groups
 * plants into zones, takes each plant's weekly net need (gross ETc less rain credit, and less the
 * turf's supply for a tree or shrub in turf) and builds zone totals. It averages those weekly
 * figures into months to pick an interval, event depth and run time, then lays out emitters per
 * plant, where a zone's run time is set by the plant that needs the longest. SizeSystem reads
 * those run times and emitter counts for valves, the watering window, storage and start times, and
 * AddIssues reads its window result, so the last three calls must keep their order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Climate;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Water;

namespace RevitLandscapePlugin.Core.Irrigation
{
    /// <summary>
    /// Screening irrigation design: groups plants by water need into hydrozones and works out
    /// each zone's weekly on-site water balance over the year. It then chooses the irrigation
    /// interval per month from the readily available water and fits emitters around the interval.
    /// Valves, start times and storage follow from the peak month.
    /// The result is a design brief, not hydraulic sizing.
    /// </summary>
    public static class IrrigationEngine
    {
        /// <summary>
        /// Every weekly array is indexed 0..51 and must hold at least this many entries.
        /// </summary>
        private const int Weeks = 52;

        // Month of a week (1..52), taken at the week's middle day. Weeks start 1 Jan.
        public static int MonthOfWeek(int week1Based)
        {
            // Non-leap month lengths; the loop adds them up to find the month holding the week's
            // middle day.
            int[] days = {31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31};
            // Week w starts on day-of-year (w-1)*7+1, so +3 is its fourth day. Example: week 5
            // gives day 32, which is past January's 31, so it falls in February.
            int start = (week1Based - 1) * 7 + 4;
            int acc = 0;
            for (int m = 1; m <= 12; m++)
            {
                acc += days[m - 1];
                if (start <= acc) return m;
            }
            // Week 52's middle day is 361, which is still December; this fallback only catches
            // later weeks.
            return 12;
        }

        /// <summary>Designs the whole system. <paramref name="climate"/> carries the monthly ET0 used for emitter sizing.</summary>
        public static IrrigationDesign Design(
            IReadOnlyList<IrrigationPlant> plants,
            IrrigationSettings settings,
            ClimateDataset climate,
            IrrigationDefaults defaults = null)
        {
            // Both null arguments fall back to built-in defaults, so the rest of the method never
            // null-checks them.
            defaults = defaults ?? IrrigationDefaults.LoadDefault();
            settings = settings ?? IrrigationSettings.CreateDefault();
            var design = new IrrigationDesign { ClimateName = climate?.Name };
            // With no plants the design has no zones or schedules, and no sizing, issues or
            // assumptions are added.
            if (plants.Count == 0) return design;

            // Every plant must appear in some zone's PlantIds, because zoneOf is indexed directly
            // when plant results are built and a missing id throws.
            var zones = Hydrozoning.Build(plants, settings, defaults);
            design.Zones = zones;

            // ToDictionary throws on duplicate plant ids, so ids must be unique.
            var plantById = plants.ToDictionary(p => p.Id);
            // Each week is floored at zero separately. Example: 30 L gross against 40 L rain
            // credit gives 0, and the 10 L surplus is not carried into other weeks.
            double[] NetWeekly(IrrigationPlant p) =>
                Enumerable.Range(0, Weeks)
                    .Select(si => Math.Max(0.0, p.GrossEtcLitersByWeek[si] - p.RainCreditLitersByWeek[si]))
                    .ToArray();

            // Maps plant id to its zone; if an id were listed in two zones, the later zone wins.
            var zoneOf = new Dictionary<int, Hydrozone>();
            foreach (var z in zones)
                foreach (var pid in z.PlantIds) zoneOf[pid] = z;

            // Net weekly need is computed once per plant and shared by every later step.
            var net = plants.ToDictionary(p => p.Id, NetWeekly);

            // Trees and shrubs inside a turf area: the turf irrigation already supplies its
            // per-m2 need over the plant's root circle, so the plant's own emitter zone only
            // irrigates the rest.
            var supplementalById = new Dictionary<int, double[]>();
            var plantResults = new Dictionary<int, PlantIrrigation>();
            foreach (var p in plants)
            {
                var z = zoneOf[p.Id];
                var pi = new PlantIrrigation
                {
                    PlantId = p.Id, Label = p.Label, Species = p.SpeciesName,
                    X = p.X, Y = p.Y, ZoneId = z.Id, Method = z.Method,
                };
                plantResults[p.Id] = pi;
                // Area fills and plants not placed in an area fill keep their full net need and
                // get no supplemental array.
                if (p.Kind == PlantingKind.AreaFill || !p.InAreaFillId.HasValue) continue;
                // An unknown cover id or a cover without positive area leaves the plant on its
                // full net need, which also keeps the per-m2 division below from dividing by zero.
                if (!plantById.TryGetValue(p.InAreaFillId.Value, out var cover) || cover.AreaM2 <= 0) continue;
                pi.TreeInTurf = true;
                // The root circle is the area over which the turf is credited with supplying
                // water.
                double cellArea = Math.PI * p.RootRadiusM * p.RootRadiusM;
                var supplemental = new double[Weeks];
                for (int w = 0; w < Weeks; w++)
                {
                    // Example: turf net 500 L in a week over 100 m2 is 5 L/m2; a 2 m root radius
                    // gives 12.57 m2, so the turf supplies 62.8 L and a tree needing 100 L gets
                    // 37.2 L supplemental.
                    double turfPerM2 = net[cover.Id][w] / cover.AreaM2;
                    supplemental[w] = Math.Max(0.0, net[p.Id][w] - turfPerM2 * cellArea);
                }
                supplementalById[p.Id] = supplemental;
                // Picks the plant's own highest-need week, the earliest one on ties. All three
                // reported values come from this same week, so their ratio later gives a
                // consistent supplemental share.
                int peakWeek = Enumerable.Range(0, Weeks)
                    .OrderByDescending(w => net[p.Id][w]).First();
                pi.PlantDemandLitersPerWeek = net[p.Id][peakWeek];
                pi.TurfLitersPerWeekInRootArea = net[cover.Id][peakWeek] / cover.AreaM2 * cellArea;
                pi.SupplementalLitersPerWeek = supplemental[peakWeek];
            }

            // Tree-in-turf plants use their supplemental array; all others use their full net
            // need.
            double[] NeedWeekly(IrrigationPlant p) =>
                supplementalById.TryGetValue(p.Id, out var s) ? s : net[p.Id];
            foreach (var zone in zones)
            {
                zone.Outlines = ZoneOutlines(zone.PlantIds.Select(id => plantById[id]).ToList());
            }

            // ---- gross weekly need per zone: net need over the delivery share ----
            foreach (var zone in zones)
            {
                // Gross need adds each member's need grossed up by the zone's delivery share,
                // computed from efficiency and leaching requirement. Example: 40 L net at a 0.8
                // share counts as 50 L.
                var members = zone.PlantIds.Select(id => plantById[id]).ToList();
                var gross = new double[Weeks];
                foreach (var member in members)
                {
                    var need = NeedWeekly(member);
                    for (int w = 0; w < Weeks; w++)
                        gross[w] += need[w] / WaterNeedAnalyzer.DeliveryShare(zone.Efficiency, zone.LeachingRequirement);
                }
                // Peak day is the peak week spread evenly over seven days, not a separate daily
                // peak.
                zone.PeakWeekGrossLiters = gross.Max();
                zone.AnnualGrossLiters = gross.Sum();
                zone.PeakDayGrossLiters = zone.PeakWeekGrossLiters / 7.0;
            }

            // ---- monthly needs for the water balance: area-weighted ET0 * Kc and net need ----
            foreach (var zone in zones)
            {
                var members = zone.PlantIds.Select(id => plantById[id]).ToList();
                // Litres over m2 give mm, so this area turns zone litres into a depth.
                double totalArea = members.Sum(p => p.WateredAreaM2);

                // Arrays of 13 let months be indexed 1..12 directly; index 0 stays unused.
                var etcMonth = new double[13];           // mm/day, monthly mean
                var netMonth = new double[13];
                // Counts weeks, not days, assigned to each month; each weekly mm/day value is then
                // averaged over that count.
                var daysCount = new int[13];
                for (int w = 0; w < Weeks; w++)
                {
                    int m = MonthOfWeek(w + 1);
                    // ETc uses gross ETc before rain credit; the net line uses the same need as
                    // the zone totals, after rain credit and turf share. Example: 210 L in a week
                    // over 10 m2 is 21 mm, or 3 mm/day.
                    etcMonth[m] += members.Sum(p => p.GrossEtcLitersByWeek[w]) / totalArea / 7.0;
                    netMonth[m] += members.Sum(p => supplementalById.TryGetValue(p.Id, out var s) ? s[w] : net[p.Id][w]) / totalArea / 7.0;
                    daysCount[m]++;
                }
                for (int m = 1; m <= 12; m++)
                    if (daysCount[m] > 0) { etcMonth[m] /= daysCount[m]; netMonth[m] /= daysCount[m]; }

                var sched = new ZoneSchedule { ZoneId = zone.Id, Method = zone.Method };
                bool emitters = IrrigationMethods.IsEmitterBased(zone.Method);
                // Emitter zones store water only in the wetted share of the root zone; other
                // methods wet all of it.
                double zoneFraction = emitters
                    ? zone.Kind == PlantingKind.Tree ? defaults.Emitters.WettedFraction.Tree : defaults.Emitters.WettedFraction.Shrub
                    : 1.0;
                sched.WettedFraction = zoneFraction;
                // Total available water comes from the zone's capacity per metre and its root
                // depth ZrM; only the wetted share of it counts as storage.
                sched.TawMm = IrrigationInterval.TotalAvailableWaterMm(zone.AwcMmPerM, zone.ZrM);
                // Same lookup and 0.5 fallback as PValue: area fills use the turf entry, trees the
                // tree entry, everything else the shrub entry.
                double p50 = defaults.Schedule.PTable.TryGetValue(
                    zone.Kind == PlantingKind.AreaFill ? "turf" : zone.Kind == PlantingKind.Tree ? "tree" : "shrub", out var pv) ? pv : 0.5;
                // Only overhead methods with a table entry get a rate; a zero rate means no run
                // minutes here and zero flow for that zone in SizeSystem.
                double precipRate = IrrigationMethods.IsOverhead(zone.Method) && defaults.Methods.PrecipitationRateMmPerH.TryGetValue(zone.Method, out var pr) ? pr : 0.0;
                sched.PrecipitationRateMmPerH = precipRate;
                // Peak month is the one with the highest mean ETc, the earliest on ties; it only
                // sets the IsPeak flag.
                int peakMonth = Enumerable.Range(1, 12).OrderByDescending(m => etcMonth[m]).First();
                // Nitrogen is dosed only through emitter zones; plants without a value add
                // nothing.
                double zoneNitrogenPerWeek = emitters ? members.Sum(p => p.NitrogenKgPerWeek ?? 0.0) : 0.0;

                for (int m = 1; m <= 12; m++)
                {
                    double etc = etcMonth[m];
                    double netOut = netMonth[m];
                    // The table p is adjusted for the month's ETc and kept within PMin..PMax, so
                    // hotter months draw the soil down less between events.
                    double p50Adj = IrrigationInterval.DepletionFraction(p50, etc, defaults.Schedule.PMin, defaults.Schedule.PMax);
                    double readilyMm = IrrigationInterval.ReadilyAvailableWaterMm(p50Adj, sched.TawMm * zoneFraction);
                    // The drip cap limits only emitter zones. A month with no interval gets no
                    // event depth, run time or nitrogen dose, and later steps skip it.
                    int? days = IrrigationInterval.Days(readilyMm, netOut, emitters ? defaults.Schedule.DripIntervalCapDays : (int?)null);

                    // Gross litres of the month over the zone's watered area.
                    sched.MonthlyLiters[m - 1] = netOut / WaterNeedAnalyzer.DeliveryShare(zone.Efficiency, zone.LeachingRequirement) * totalArea * DateTime.DaysInMonth(2001, m);
                    var prog = new MonthlyProgram
                    {
                        Month = m, EtcMmPerDay = etc, NetMmPerDay = netOut,
                        IsPeak = m == peakMonth, IntervalDays = days,
                    };
                    if (days.HasValue)
                    {
                        // Net daily depth times the interval, grossed up for losses. Example: 4
                        // mm/day x 3 days / 0.8 = 15 mm per event.
                        double depth = netOut * days.Value / WaterNeedAnalyzer.DeliveryShare(zone.Efficiency, zone.LeachingRequirement);
                        prog.EventDepthMm = depth;
                        if (!emitters && precipRate > 0)
                        {
                            // Depth over rate gives hours. Example: 15 mm at 15 mm/h is 60
                            // minutes.
                            double minutes = depth / precipRate * 60.0;
                            prog.Cycles = CycleAndSoak.Cycles(precipRate, zone.InfiltrationMmPerH);
                            prog.MinutesPerEvent = minutes;
                            // A soak pause is only added when the run is split into more than one
                            // cycle.
                            prog.SoakMinutes = prog.Cycles > 1 ? defaults.Schedule.CycleSoakMinutes : 0.0;
                        }
                        if (emitters && zoneNitrogenPerWeek > 0)
                            prog.GramsNitrogenPerEvent = zoneNitrogenPerWeek * 1000.0 / 7.0 * days.Value;
                    }
                    sched.Months.Add(prog);
                }
                design.Schedules.Add(sched);
            }

            // Design-wide peak month is the month of the single highest mean ETc across all zones,
            // the earliest on ties; 0 without schedules.
            design.PeakMonth = design.Schedules.Count == 0 ? 0
                : design.Schedules.SelectMany(s => s.Months).OrderByDescending(m => m.EtcMmPerDay).First().Month;

            // ============ emitters / rings per plant (emitter-based zones), then valves ========
            var peakEt0 = climate != null
                ? climate.Monthly.Select(m => m.Et0MmPerDay).DefaultIfEmpty(0).Max()
                : 0.0;
            // Without climate ET0 above zero, the highest per-plant gross ETc in mm/day stands in
            // for ET0; the area is floored at 1e-6 so an empty area cannot divide by zero.
            if (peakEt0 <= 0)
                peakEt0 = plants.Max(p => p.GrossEtcLitersByWeek.Max() / Math.Max(1e-6, p.WateredAreaM2) / 7.0);

            // Only emitter zones get per-plant emitter layouts and per-plant run times.
            foreach (var zone in zones.Where(z => IrrigationMethods.IsEmitterBased(z.Method)))
            {
                var sched = design.Schedules.First(s => s.ZoneId == zone.Id);
                // Emitters are sized for the interval of the highest-ETc month that has one; a
                // zone with no such month sizes them for 1 day.
                var peak = sched.Months.Where(m => m.IntervalDays.HasValue).OrderByDescending(m => m.EtcMmPerDay).FirstOrDefault();
                int interval = peak?.IntervalDays ?? 1;

                foreach (var pid in zone.PlantIds)
                {
                    var p = plantById[pid];
                    var pi = plantResults[pid];
                    // Texture defaults feed the emitter designer; the two out values are not used
                    // here.
                    SoilTextureDefaults soil = defaults.Soil(p.SoilTexture, out _, out _);

                    // Share of the plant's need its own emitters supply: the part the turf
                    // irrigation does not cover for a tree or shrub in turf, all of it otherwise.
                    double supplementalShare = p.Kind != PlantingKind.AreaFill && pi.TreeInTurf && pi.PlantDemandLitersPerWeek > 0
                        ? pi.SupplementalLitersPerWeek / pi.PlantDemandLitersPerWeek : 1.0;

                    // Each growth stage and the current state are sized at the same interval.
                    // BasisFor is a local function, so it can be called before its declaration and
                    // it reads this plant's share, soil and zone.
                    foreach (var stage in p.Stages)
                        pi.Stages.Add(BasisFor(stage, interval));
                    // The current-state basis uses the plant's present root, canopy and Kc; the
                    // per-plant run times and SizeSystem both read its emitter count and flow.
                    pi.Now = BasisFor(new PlantStage { Name = "Analysis year", RootRadiusM = p.RootRadiusM, RootDepthM = p.RootDepthM, CanopyRadiusM = p.CanopyRadiusM, Kc = p.Kc }, interval);

                    EmitterStage BasisFor(PlantStage stage, int intervalDays)
                    {
                        double cell = Math.PI * stage.RootRadiusM * stage.RootRadiusM;
                        // Litres per day over the root circle: ET0 in
                        // mm/day times Kc times the circle in m2, cut to the plant's own share,
                        // then grossed up for delivery losses. Example: 6 mm/day x 0.5 x 12.57 m2
                        // x 1.0 / 0.8 = 47.1 L/day, or 141 L per event at a 3-day interval.
                        double demandPerDay = peakEt0 * stage.Kc * cell * supplementalShare / WaterNeedAnalyzer.DeliveryShare(zone.Efficiency, zone.LeachingRequirement);
                        // Emitters must deliver a whole interval's water in one event.
                        double demandPerEvent = demandPerDay * intervalDays;
                        // The watering window is floored at 0.5 h, the same floor SizeSystem uses.
                        var stageEmitter = EmitterDesigner.Design(p, stage, demandPerEvent, Math.Max(0.5, settings.WateringWindowH), soil, p.InfiltrationMmPerH, defaults, out string eWarn);
                        stageEmitter.PeakDayLiters = demandPerDay;
                        // An identical warning text is added only once. Detail drops a leading
                        // "Label: " prefix, so "T1: text" for label T1 becomes "text".
                        if (eWarn != null && !design.Issues.Any(i => i.Text == eWarn))
                            design.Issues.Add(new IrrigationIssue
                            {
                                Severity = IssueSeverity.Warning, Text = eWarn,
                                ZoneId = zone.Id, PlantId = p.Id,
                                Detail = eWarn.StartsWith(p.Label + ": ", StringComparison.Ordinal) ? eWarn.Substring(p.Label.Length + 2) : eWarn,
                            });
                        return stageEmitter;
                    }
                }

                // One program per month: the zone runs as long as the plant that needs the
                // longest run time on its own emitters.
                foreach (var prog in sched.Months.Where(m => m.IntervalDays.HasValue))
                {
                    // Holds the longest per-plant run time in minutes found so far for this month.
                    double sourceFlow = 0;
                    foreach (var pid in zone.PlantIds)
                    {
                        var p = plantById[pid];
                        var pi = plantResults[pid];
                        double share = pi.TreeInTurf && pi.PlantDemandLitersPerWeek > 0
                            ? pi.SupplementalLitersPerWeek / pi.PlantDemandLitersPerWeek : 1.0;
                        double cell = Math.PI * p.RootRadiusM * p.RootRadiusM;
                        // mm times m2 gives litres per event for this plant. Example: 2 mm/day x
                        // 3.14 m2 x 1.0 x 2 days / 0.8 = 15.7 L.
                        double depth = prog.NetMmPerDay * cell * share * prog.IntervalDays.Value / WaterNeedAnalyzer.DeliveryShare(zone.Efficiency, zone.LeachingRequirement);
                        // Litres over L/h gives hours. Example: 15.7 L on 2 emitters of 4 L/h is
                        // 117.8 minutes. Plants without a current layout or flow count as 0 and
                        // never lengthen the run.
                        double emitterFlow = pi.Now == null || pi.Now.Emitters * pi.Now.FlowLph <= 0 ? 0
                            : depth / (pi.Now.Emitters * pi.Now.FlowLph) * 60.0;
                        sourceFlow = Math.Max(sourceFlow, emitterFlow);
                    }
                    prog.MinutesPerEvent = sourceFlow;
                    // Emitter runs are never split into cycles.
                    prog.Cycles = 1;
                }

                zone.EmittersTotal = zone.PlantIds.Sum(id => plantResults[id].Now?.Emitters ?? 0);
                // Emitter-zone plants are listed first, in zone order, and the rest follow.
                design.Plants.AddRange(zone.PlantIds.Select(id => plantResults[id]));
            }

            foreach (var zone in zones.Where(z => !IrrigationMethods.IsEmitterBased(z.Method)))
                design.Plants.AddRange(zone.PlantIds.Select(id => plantResults[id]));

            // SizeSystem reads run minutes and current emitter layouts set above, and AddIssues
            // reads the window fit that SizeSystem stores, so this order must stay.
            SizeSystem(design, plants, plantById, plantResults, settings, defaults);
            AddIssues(design, plantById);
            AddAssumptions(design, plants, settings, defaults, climate);

            return design;
        }

        // ============================== Zone outlines ====================================
        // Members with a boundary of at least three points keep it. Members without one add
        // a 12-point circle of their root radius (at least 0.3 m), and all those circles
        // together are drawn as one convex hull.

        public static List<List<PointXY>> ZoneOutlines(IReadOnlyList<IrrigationPlant> members)
        {
            // Boundaries are copied as given. A boundary with one or two points yields no outline
            // for that member and no circle either.
            var result = members.Where(p => p.Boundary != null && p.Boundary.Count >= 3)
                                .Select(p => p.Boundary.ToList()).ToList();
            var net = new List<PointXY>();
            foreach (var p in members.Where(p => p.Boundary == null))
            {
                // The 0.3 m floor keeps a tiny or zero root radius visible.
                double r = Math.Max(0.3, p.RootRadiusM);
                for (int i = 0; i < 12; i++)
                {
                    // Points are 30 degrees apart around the plant's position.
                    double a = 2 * Math.PI * i / 12.0;
                    net.Add(new PointXY(p.X + r * Math.Cos(a), p.Y + r * Math.Sin(a)));
                }
            }
            // One member with no boundary already gives 12 points, enough for a hull.
            if (net.Count >= 3)
            {
                var h = ConvexHull(net);
                if (h.Count >= 3) result.Add(h);
            }
            return result;
        }

        /// <summary>
        /// Monotone-chain hull: after sorting, one pass builds the lower chain and a reverse pass
        /// the upper chain, giving the hull counterclockwise.
        /// </summary>
        public static List<PointXY> ConvexHull(IReadOnlyList<PointXY> input)
        {
            var pts = input.OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
            double Cross(PointXY o, PointXY h, PointXY i) => (h.X - o.X) * (i.Y - o.Y) - (h.Y - o.Y) * (i.X - o.X);
            // Fewer than three points are returned sorted, not as a hull.
            if (pts.Count < 3) return pts;
            var lower = new List<PointXY>();
            foreach (var p in pts)
            {
                // A cross product of zero or less is a clockwise turn or a collinear point and is
                // popped, so collinear and duplicate points are dropped.
                while (lower.Count >= 2 && Cross(lower[lower.Count - 2], lower[lower.Count - 1], p) <= 0)
                    lower.RemoveAt(lower.Count - 1);
                lower.Add(p);
            }
            // The upper pass may not pop below this length, which would remove points of the
            // finished lower chain.
            int count = lower.Count + 1;
            for (int i = pts.Count - 2; i >= 0; i--)
            {
                var p = pts[i];
                while (lower.Count >= count && Cross(lower[lower.Count - 2], lower[lower.Count - 1], p) <= 0)
                    lower.RemoveAt(lower.Count - 1);
                lower.Add(p);
            }
            // The reverse pass ends on the first sorted point again, so that repeat is removed.
            lower.RemoveAt(lower.Count - 1);
            return lower;
        }

        // ============================ Hydraulics and the window =========================

        /// <summary>Valve sizing and the single-watering-window check, peak day of the peak month.</summary>
        static void SizeSystem(IrrigationDesign design, IReadOnlyList<IrrigationPlant> plants,
                               Dictionary<int, IrrigationPlant> plantById,
                               Dictionary<int, PlantIrrigation> plantResults,
                               IrrigationSettings settings, IrrigationDefaults defaults)
        {
            var valves = new List<ValveInfo>();
            double peakLiters = 0;

            foreach (var zone in design.Zones)
            {
                var sched = design.Schedules.First(s => s.ZoneId == zone.Id);
                var peakProgram = sched.Months.Where(m => m.IntervalDays.HasValue).OrderByDescending(m => m.EtcMmPerDay).FirstOrDefault();
                // A zone's run hours come from its highest-ETc month with an interval; with none
                // the zone runs 0 hours.
                double hours = peakProgram == null ? 0 : peakProgram.MinutesPerEvent / 60.0;

                if (IrrigationMethods.IsEmitterBased(zone.Method))
                {
                    // Only plants with a current emitter layout count toward flow, clusters and
                    // valves.
                    var members = zone.PlantIds.Where(id => plantResults[id].Now != null).ToList();
                    var pts = members.Select(id => (plantById[id].X, plantById[id].Y)).ToList();
                    // Emitters times L/h over 1000 gives m3/h. Example: 10 emitters of 4 L/h are
                    // 0.04 m3/h.
                    var flows = members.Select(id => plantResults[id].Now.Emitters * plantResults[id].Now.FlowLph / 1000.0).ToList();
                    zone.FlowM3h = flows.Sum();
                    var clusters = flows.Count == 0 ? new int[0] : ValveSplitter.SplitByLocation(pts, flows, settings.MaxFlowPerValveM3h);
                    // Cluster numbers are taken as 0..max, so the valve count is the highest one
                    // plus one; a zone without counted plants still gets one empty valve.
                    int n = clusters.Length == 0 ? 1 : clusters.Max() + 1;
                    zone.Valves = n;
                    for (int c = 0; c < n; c++)
                    {
                        var sub = Enumerable.Range(0, clusters.Length).Where(i => clusters[i] == c).ToList();
                        valves.Add(new ValveInfo
                        {
                            Id = n == 1 ? zone.Id : zone.Id + "-" + (char)('A' + c % 26),
                            ZoneId = zone.Id,
                            FlowM3h = sub.Sum(i => flows[i]),
                            Plants = sub.Count,
                            Emitters = sub.Sum(i => plantResults[members[i]].Now.Emitters),
                            RunHoursOnPeakDay = hours,
                        });
                    }
                    if (peakProgram != null)
                    {
                        // Holds the interval in days used to scale each plant's daily need to one
                        // event.
                        double zoneDepth = peakProgram.IntervalDays.Value;
                        peakLiters += members.Sum(id =>
                        {
                            var p = plantById[id];
                            var pi = plantResults[id];
                            double share = pi.TreeInTurf && pi.PlantDemandLitersPerWeek > 0
                                ? pi.SupplementalLitersPerWeek / pi.PlantDemandLitersPerWeek : 1.0;
                            // Same per-plant litres-per-event formula as the emitter run times,
                            // summed over the counted plants.
                            return peakProgram.NetMmPerDay * Math.PI * p.RootRadiusM * p.RootRadiusM * share * zoneDepth / WaterNeedAnalyzer.DeliveryShare(zone.Efficiency, zone.LeachingRequirement);
                        });
                    }
                }
                else
                {
                    var peakPrecip = sched.PrecipitationRateMmPerH;
                    // m2 times mm/h over 1000 gives m3/h. Example: 200 m2 at 15 mm/h is 3 m3/h.
                    zone.FlowM3h = zone.AreaM2 * peakPrecip / 1000.0;
                    // The zone flow is split evenly over the valves, and each valve is credited
                    // with every plant in the zone.
                    zone.Valves = ValveSplitter.ValvesFor(zone.FlowM3h, settings.MaxFlowPerValveM3h);
                    for (int c = 0; c < zone.Valves; c++)
                        valves.Add(new ValveInfo
                        {
                            Id = zone.Valves == 1 ? zone.Id : zone.Id + "-" + (char)('A' + c % 26),
                            ZoneId = zone.Id,
                            FlowM3h = zone.FlowM3h / zone.Valves,
                            Plants = zone.PlantIds.Count,
                            RunHoursOnPeakDay = hours,
                        });
                    // mm times m2 gives the litres of one peak event.
                    if (peakProgram != null) peakLiters += peakProgram.EventDepthMm * zone.AreaM2;
                }
            }

            // ---- single watering window, worst day ----
            double totalHours = valves.Sum(v => v.RunHoursOnPeakDay);
            // Same 0.5 h floor as emitter sizing.
            double window = Math.Max(0.5, settings.WateringWindowH);
            // Valves needed at once so all valve-hours fit the window; the small tolerance keeps
            // an exact fit from rounding up. Example: 10 valve-hours in 8 h is 1.25, so 2 valves;
            // exactly 8 gives 1.
            int concurrent = Math.Max(1, (int)Math.Ceiling(totalHours / window - 1e-9));
            var valveFlowsSorted = valves.Select(v => v.FlowM3h).OrderByDescending(f => f).ToList();
            // Worst case: the largest valve flows run together.
            double peakFlow = valveFlowsSorted.Take(concurrent).Sum();

            var system = design.System;
            system.PeakDayLiters = peakLiters;
            system.WateringWindowH = window;
            system.TotalValveHoursOnPeakDay = totalHours;
            system.FitsWindow = concurrent <= 1;
            system.ConcurrentValves = concurrent;
            system.PeakSourceFlowM3h = peakFlow;
            system.ValveCount = valves.Count;
            system.Valves = valves;
            system.SourceCapacityM3h = settings.SourceCapacityM3h;
            system.FiltrationNote = defaults.System.FiltrationNote;

            // Storage covers what the source cannot deliver in the window, times the storage days
            // (at least 1). Example: 20000 L against 1 m3/h x 8 h = 8000 L gives a 12000 L tank.
            if (settings.SourceCapacityM3h.HasValue)
                design.System.TankLiters = Math.Max(0, peakLiters - settings.SourceCapacityM3h.Value * 1000.0 * window)
                    * Math.Max(1, settings.StorageDays);
            else
                design.System.TankReferenceLiters = peakLiters * Math.Max(2, settings.StorageDays);

            // start times: zones one after another from 22:00, each zone's run time shared
            // by the valves that run at the same time
            double start = 22.0;
            foreach (var zone in design.Zones)
            {
                var sched = design.Schedules.First(s => s.ZoneId == zone.Id);
                // Wraps the running clock into 0..24 hours, so a start past midnight shows as
                // early morning.
                double h = ((start % 24) + 24) % 24;
                // Example: 25.25 h wraps to 1.25, shown as "01:15".
                sched.StartTime = string.Format("{0:00}:{1:00}", (int)h, (int)Math.Round((h - Math.Floor(h)) * 60));
                var inZone = valves.Where(v => v.ZoneId == zone.Id).ToList();
                // A zone takes as long as its longest valve.
                double zoneHours = inZone.Count == 0 ? 0 : inZone.Max(v => v.RunHoursOnPeakDay);
                // The next zone starts once this zone's time, shared among the valves that run
                // together, has passed.
                start += zoneHours / Math.Max(1, concurrent);
            }
        }

        // ============================ Issues and assumptions ============================

        static void AddIssues(IrrigationDesign design, Dictionary<int, IrrigationPlant> plantById)
        {
            // Zone findings become issues with the zone's id and name in front; the system window
            // check follows.
            foreach (var zone in design.Zones)
            {
                foreach (var w in zone.Warnings)
                    design.Issues.Add(new IrrigationIssue
                    {
                        Severity = w.Contains("capped") ? IssueSeverity.Warning : IssueSeverity.Warning,
                        Text = zone.Id + " " + zone.Name + ": " + w,
                        ZoneId = zone.Id,
                    });
                // Red severity: the text shows the water's EC against five times the limiting
                // species' ECe threshold.
                if (zone.LeachingStatus == LeachingStatus.TooSaline)
                    design.Issues.Add(new IrrigationIssue
                    {
                        Severity = IssueSeverity.Red,
                        Text = $"Water too saline for {zone.LimitingSpecies}; leaching cannot compensate ({zone.Id} {zone.Name}: water {zone.EcwDsM:0.##} dS/m, 5 x ECe threshold {5 * zone.LimitingEceDsM.GetValueOrDefault():0.##}).",
                        ZoneId = zone.Id,
                    });
                if (zone.InTurf)
                    design.Issues.Add(new IrrigationIssue
                    {
                        Severity = IssueSeverity.Info,
                        Text = zone.Id + " " + zone.Name + ": trees and shrubs inside turf get their own drip zone for the water the turf irrigation does not supply.",
                        ZoneId = zone.Id,
                    });
                if (zone.Covered)
                    design.Issues.Add(new IrrigationIssue
                    {
                        Severity = IssueSeverity.Info,
                        Text = zone.Id + " " + zone.Name + ": covered, so no rain credit is given.",
                        ZoneId = zone.Id,
                    });
            }
            var s = design.System;
            // Reported when more than one valve must run at a time to fit the window.
            if (!s.FitsWindow)
                design.Issues.Add(new IrrigationIssue
                {
                    Severity = IssueSeverity.Warning,
                    Text = $"The zones do not fit one after another in the {s.WateringWindowH:0.#} h watering window on the peak day ({s.TotalValveHoursOnPeakDay:0.#} valve-hours): {s.ConcurrentValves} valves must run at the same time, a peak source flow of {s.PeakSourceFlowM3h:0.##} m3/h.",
                });
        }

        /// <summary>
        /// Same depletion-fraction lookup and 0.5 fallback as the schedule.
        /// </summary>
        static double PValue(IrrigationDefaults d, string key) =>
            d.Schedule.PTable.TryGetValue(key, out var p) ? p : 0.5;

        /// <summary>
        /// Builds the label and value pairs that state every default and setting the design rests
        /// on.
        /// </summary>
        static void AddAssumptions(IrrigationDesign design, IReadOnlyList<IrrigationPlant> plants,
                                   IrrigationSettings settings, IrrigationDefaults defaults, ClimateDataset climate)
        {
            // Invariant culture keeps the decimal format of the ToString calls below independent
            // of the machine's settings.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            design.Assumptions.Add(new KeyValuePair<string, string>(
                "Climate data", climate == null ? "none" : climate.Name + " (" + climate.KindLabel() + (climate.UserSelected ? ", user-selected" : "") + "; period " + (climate.Period ?? "not stated") + ")"));
            // Zones sharing a soil zone and value produce the same text, and Distinct lists it
            // once.
            var awcText = string.Join("; ", design.Zones.Select(z => z.SoilZone + ": " + z.AwcMmPerM.ToString("0", inv) + " mm/m (" + (z.AwcEstimated ? "texture default, estimated" : "zone value") + ")").Distinct());
            design.Assumptions.Add(new KeyValuePair<string, string>("Available water capacity", awcText));
            var infText = string.Join("; ", design.Zones.Select(z => z.SoilZone + ": " + z.InfiltrationMmPerH.ToString("0.#", inv) + " mm/h (" + (z.InfiltrationEstimated ? "texture default, estimated" : "zone value") + ")").Distinct());
            design.Assumptions.Add(new KeyValuePair<string, string>("Infiltration rate", infText));
            design.Assumptions.Add(new KeyValuePair<string, string>(
                "Method efficiency",
                string.Join(", ", defaults.Methods.Efficiency.Select(kv => $"{IrrigationMethods.Display(kv.Key)} {kv.Value * 100:0} %")) + " (typical screening values, estimated)"));
            design.Assumptions.Add(new KeyValuePair<string, string>(
                "Precipitation rate",
                string.Join(", ", defaults.Methods.PrecipitationRateMmPerH.Select(kv => $"{IrrigationMethods.Display(kv.Key)} {kv.Value:0} mm/h")) + " (estimated)"));
            design.Assumptions.Add(new KeyValuePair<string, string>(
                "Wetted area", $"trees {defaults.Emitters.WettedFraction.Tree * 100:0} %, shrubs and palms {defaults.Emitters.WettedFraction.Shrub * 100:0} % of the root zone (allowed {defaults.Emitters.WettedFraction.Min * 100:0}-{defaults.Emitters.WettedFraction.Max * 100:0} %)"));
            design.Assumptions.Add(new KeyValuePair<string, string>(
                "Wetted diameter", $"4 L/h value by soil texture, scaled for other flows by (flow / 4) ^ {defaults.WettedDiameterFlowExponent:0.##} (estimated)"));
            design.Assumptions.Add(new KeyValuePair<string, string>(
                "Emitter flows", string.Join(", ", defaults.EmitterFlowsLph.Select(f => f.ToString("0.#", inv))) + " L/h"));
            design.Assumptions.Add(new KeyValuePair<string, string>(
                "Emitters per plant", $"at most {defaults.Emitters.MaxEmitters.Tree} per tree or palm and {defaults.Emitters.MaxEmitters.Shrub} per shrub: a bigger emitter flow is used instead (it wets a bigger circle, so the wetted share is the same); {defaults.Emitters.RingMinSpacingM:0.##} m minimum spacing, extra rings where one ring is too short"));
            // Shows the table p values together with the ETc adjustment and the limits the
            // schedule applies.
            design.Assumptions.Add(new KeyValuePair<string, string>(
                "Depletion fraction p", $"table value (turf {PValue(defaults, "turf"):0.##}, trees {PValue(defaults, "tree"):0.##}, shrubs {PValue(defaults, "shrub"):0.##}) + 0.04 x (5 - ETc), limited to {defaults.Schedule.PMin:0.#}-{defaults.Schedule.PMax:0.#}"));
            design.Assumptions.Add(new KeyValuePair<string, string>(
                "Drip interval cap", $"{defaults.Schedule.DripIntervalCapDays} days"));
            design.Assumptions.Add(new KeyValuePair<string, string>(
                "Leaching", $"FAO-29 LR = ECw / (5 ECe_t - ECw), capped at {settings.LeachingCap * 100:0} %"));
            design.Assumptions.Add(new KeyValuePair<string, string>(
                "Watering window", $"{settings.WateringWindowH:0.#} h; max valve flow {settings.MaxFlowPerValveM3h:0.##} m3/h"));

            // Turf and ground-cover root depths are listed only when the design has area fills.
            var areaFills = plants.Where(p => p.Kind == PlantingKind.AreaFill).ToList();
            if (areaFills.Count > 0)
                design.Assumptions.Add(new KeyValuePair<string, string>(
                    "Turf / ground-cover root depth",
                    string.Join("; ", areaFills.Select(p => $"{p.SpeciesName} {p.RootDepthM:0.##} m"))));

            // Always added last, marking the result as a brief and not a hydraulic design.
            design.Assumptions.Add(new KeyValuePair<string, string>(
                "Scope", "Design brief only. Hydraulic design (pipe routing, sizing, pressure loss, pumps) must be done by a qualified irrigation engineer."));
        }
    }
}
