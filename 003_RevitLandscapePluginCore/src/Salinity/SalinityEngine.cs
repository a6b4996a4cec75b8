/*
 * Simulates a daily water, salt and sodium balance for a layered soil column over several 365-day
 * years. Run reads Et0 and Rain at index year*365+day from the weather series. When the wetted
 * fraction is below one, the column is split into a wetted strip (index 0) and a dry strip (index
 * 1); the area array holds their shares of the field. Each day runs in a fixed order: irrigation
 * decision, measurement resets, leaching and gypsum, rain infiltration, downward drainage layer by
 * layer, exchange between strips, capillary rise, evaporation, sodicity, then root-weighted
 * salinity, stress factors and transpiration. Soil state carries over from year to year, while
 * per-year totals become SalinityYear records with yields, ion indices, mortality and balance
 * residuals.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Salinity {
    /// <summary>
    /// Holds no static fields: all simulation state lives in local arrays inside Run, and the
    /// private helpers below are pure functions of their arguments.
    /// </summary>
    public static class SalinityEngine {
        /// <summary>
        /// Runs the multi-year daily water and salt balance of the soil column. Each year starts from the
        /// water, salt and sodium state that the previous years left behind.
        /// </summary>
        public static SalinityRun Run(SalinityRunInput input, SalinityDefaults d = null) {
            // A null defaults argument falls back to the shared default set, so callers may omit
            // it.
            d = d ?? SalinityDefaults.Default;
            // The null-conditional makes a null input reach this same exception instead of a
            // NullReferenceException.
            if (input?.Soil == null || input.Soil.Layers.Count == 0)
                throw new ArgumentException("A soil column with at least one layer is needed.");
            // Each simulated year consumes exactly 365 consecutive entries of the daily series;
            // the day loop below never handles leap days.
            if (input.Weather == null || input.Weather.Days < 365)
                throw new ArgumentException("At least one year of daily weather is needed.");
            if (input.Response == null) throw new ArgumentException("The species salinity response is needed.");

            var layers = input.Soil.Layers;
            int n = layers.Count;
            // A missing schedule becomes Mode None, which matches no case of the daily switch, so
            // regular irrigation stays zero and only leaching events can add water.
            var irr = input.Irrigation ?? new IrrigationSchedule { Mode = IrrigationMode.None };
            var method = d.MethodOf(input.Method);

            // Precedence is input, then schedule, then method, then 1.0, clamped to [0.05, 1]. For
            // example, 0.4 gives two strips with area {0.4, 0.6}.
            double Fw = Clamp(input.WettedFraction ?? irr.WettedFraction ?? method?.Fw ?? 1.0, 0.05, 1.0);
            // The 0.999 cut treats a fraction that is practically full cover as one compartment.
            // This avoids a near-empty dry strip and a division by a tiny area.
            int nc = Fw < 0.999 ? 2 : 1;
            var area = nc == 2 ? new[] { Fw, 1.0 - Fw } : new[] { 1.0 };
            // electrical conductivity of the irrigation water
            double ecw = input.Water?.EcwDsPerM ?? 0;
            double rainEc = d.RainEc.Value;
            // Share of the drained water that carries the resident soil-solution concentration;
            // the remainder carries the concentration of the water that just entered the layer.
            double mixing = Clamp(input.MixingEfficiency ?? method?.LeachingEfficiency ?? d.Transport.MixingEfficiency, 0, 1);
            // Used only to convert applied depth into pumped depth; a missing or non-positive
            // efficiency counts as 1.
            double appEff = method != null && method.ApplicationEfficiency > 0 ? method.ApplicationEfficiency : 1.0;
            double kcWetBare = d.SoilEvaporation.KeWetBareSoil;
            double surfaceEvapFactor = method?.SurfaceEvapFactor ?? 1.0;
            // Both lateral coefficients are forced to zero with a single compartment, because the
            // lateral code indexes the second strip.
            double lateralShare = nc == 2 ? Clamp(method?.LateralShare ?? 0, 0, 1) : 0;
            double kLat = nc == 2 ? Clamp(method?.KLat ?? 0, 0, 1) : 0;
            bool hasCap = method?.CapillaryUpflow ?? false;
            double capRate = d.Capillary.RatePerDay;
            // Daily rain the surface can take in, in mm: the infiltration rate times the assumed
            // event duration. The infiltration factor scales it further each day.
            double rainIntake = input.Soil.InfiltrationMmPerH * d.RainRunoff.RainEventHours;
            double kgHaPerDsmm = d.Salt.KgPerHaPerDsmMm;

            var resp = input.Response;
            double ky = resp.Ky > 0 ? resp.Ky : d.Yield.KyDefault;
            // Rule-based parameters: the minimum share of accumulated crop need and the minimum
            // days between applications, with the interval floored at one day.
            double ruleShare = Math.Max(0, irr.MinimumShareOfNeed ?? d.MinimumWateringRule.ShareOfCropNeed);
            int ruleInterval = Math.Max(1, irr.MinimumIntervalDays ?? method?.DefaultIntervalDays ?? 7);

            // --- sodium model and specific ion concentrations per unit of EC
            var water = input.Water;
            // SAR is used only when the water has a positive EC, because the sodicity step divides
            // soil-solution salinity by ecw.
            double? sar = ecw > 0 ? water?.Sar : null;
            bool sodic = sar.HasValue;
            // Sodium and divalent cations (Ca+Mg) of the irrigation water in meq/L; the sodicity
            // step scales them by each layer's concentration factor.
            double ccNa = water?.NaMeqPerL ?? 0, ccCa = (water?.CaMeqPerL ?? 0) + (water?.MgMeqPerL ?? 0);
            // Converts an ion content into content per dS/m of water EC. Root-zone ion levels are
            // later estimated as this ratio times root-zone ECe. For example, Cl 10 meq/L at ecw 2
            // gives 5, so a root-zone ECe of 6 implies 30 meq/L.
            double? PerEcw(double? v) => v.HasValue && ecw > 0 ? v.Value / ecw : (double?)null;
            double? clPerEc = PerEcw(water?.ClMeqPerL), naPerEc = PerEcw(water?.NaMeqPerL), boronPerEc = PerEcw(water?.BoronMgPerL);
            var sd = d.Sodium;
            // Daily fraction of the gap to equilibrium ESP that closes, 1-exp(-1/tau), with tau
            // floored at one day. For example, tau 30 gives about 0.033.
            double fEsp = 1.0 - Math.Exp(-1.0 / Math.Max(1.0, sd.EspRelaxationDays));
            var gy = d.GypsumSettings;
            var tox = d.Toxicity;
            // Species tolerances take precedence over the generic toxicity thresholds; all three
            // are divisors in the daily stress terms.
            double clThreshold = resp.ClToleranceMeqPerL ?? tox.ClThresholdMeqPerL;
            double naThreshold = resp.NaToleranceMeqPerL ?? tox.NaThresholdMeqPerL;
            double boronThreshold = resp.BoronThresholdMgPerL ?? tox.BoronThresholdMgPerL;
            double? espTolerance = resp.EspTolerancePercent;

            // --- leaching irrigation
            var leach = irr.Leaching;
            // Leaching uses its own water only when one is given; otherwise it shares the regular
            // irrigation water's EC.
            double leachEcw = leach?.Water?.EcwDsPerM ?? ecw;
            // Day-of-year index of the leaching event, with the day of month limited to the
            // 1st–28th so that every month is valid. A value of -1 never matches a day, which
            // disables leaching.
            int leachDay = leach == null ? -1 : MonthStartDay(leach.Month) + Math.Max(0, Math.Min(27, leach.DayOfMonth - 1));
            // The daily cap is at least 1 mm, so a pending leaching depth always drains away over
            // a finite number of days.
            double leachCap = Math.Max(1.0, leach?.MaxPerDayMm ?? d.Leaching.MaxPerDayMm);
            double k = method?.LeachingK ?? 0.30;
            // Leaching depth still to be applied. It is carried across days and also across year
            // boundaries.
            double leachPending = 0;

            // --- state
            var layerThickness = new double[n]; var layerTop = new double[n];
            double zTop = 0;
            // layerTop is the cumulative depth of each layer's top in metres; zTop ends as the
            // total profile depth.
            for (int i = 0; i < n; i++) { layerThickness[i] = layers[i].ThicknessM; layerTop[i] = zTop; zTop += layers[i].ThicknessM; }
            var wSat = new double[n]; var wFc = new double[n]; var wWp = new double[n]; var fm = new double[n];
            for (int i = 0; i < n; i++) {
                // A volumetric fraction times thickness in metres times 1000 gives mm of water.
                // For example, 0.30 over 0.5 m is 150 mm.
                wSat[i] = layers[i].ThetaSat * layerThickness[i] * 1000;
                wFc[i] = layers[i].ThetaFc * layerThickness[i] * 1000;
                wWp[i] = layers[i].ThetaWp * layerThickness[i] * 1000;
                // Daily drainage coefficient applied to the water held above field capacity, taken
                // from the layer's saturated conductivity.
                fm[i] = d.TauFor(layers[i].KsatMmPerDay);
            }
            // injection layer: the layer that holds the injection depth (else the deepest)
            int injLayer = 0;
            // Without a positive injection depth, irrigation enters layer 0. Otherwise the search
            // stops at the first layer whose bottom lies below the depth. For example, layers
            // 0.3/0.3/0.4 m with depth 0.45 give layer 1, and a depth past the profile gives the
            // last layer.
            if (method != null && method.InjectionDepthM > 0) {
                while (injLayer < n - 1 && layerTop[injLayer] + layerThickness[injLayer] <= method.InjectionDepthM) injLayer++;
            }
            // Evaporation never dries the top layer below this fraction of its wilting-point
            // water.
            double airDry = wWp[0] * d.SoilEvaporation.AirDryFractionOfWp;

            // Jagged arrays indexed [compartment][layer]. Water is in mm. Salt is in EC·mm, so
            // salt/state is the soil-solution EC and salt/wSat is ECe.
            var state = new double[nc][]; var salt = new double[nc][]; var eceSum = new double[nc][];
            var weight = new double[nc][]; var inWater = new double[nc][]; var inSalt = new double[nc][];
            var esp = new double[nc][]; var sarLayer = new double[nc][];
            // Undissolved gypsum lying on each strip in kg/ha; it dissolves only as water enters
            // the top layer and persists across years.
            var gypsumSpread = new double[nc];
            var infil = new double[nc];
            var hasGypsum = layers.Select(l => l.HasGypsum).ToArray();
            var caStore = new double[nc][];
            var caIn = new double[nc][];
            // Exchange capacity of each layer from CEC, thickness and bulk density. The sodicity
            // step multiplies an ESP drop by it to get the calcium consumed from caStore.
            var exchangeCapacity = layers.Select(L => (L.CecCmolPerKg ?? sd.DefaultCecCmolPerKg) * 10.0 * L.ThicknessM
                * (L.BulkDensityGPerCm3 ?? sd.DefaultBulkDensity) * 1000.0 / 100.0).ToArray();   // exchangeable cations per layer
            for (int c = 0; c < nc; c++) {
                // Each compartment gets its own copy of the initial ESP, so the strips evolve
                // independently.
                esp[c] = layers.Select(L => L.InitialEsp ?? sd.DefaultInitialEsp).ToArray();
                caStore[c] = new double[n]; caIn[c] = new double[n];
                sarLayer[c] = new double[n];
                state[c] = new double[n]; salt[c] = new double[n]; eceSum[c] = new double[n];
                weight[c] = new double[n]; inWater[c] = new double[n]; inSalt[c] = new double[n];
                for (int i = 0; i < n; i++) {
                    // Starts at the given moisture or, if absent, at field capacity.
                    state[c][i] = (layers[i].InitialTheta ?? layers[i].ThetaFc) * layerThickness[i] * 1000.0;
                    // Stored as ECe times saturated water so that dividing by wSat recovers ECe.
                    // For example, ECe 2 with wSat 200 mm stores 400.
                    salt[c][i] = layers[i].InitialEce * wSat[i];
                }
            }

            // rootFrac holds uptake shares that sum to one; RootShares rewrites it and inside at
            // the start of every year.
            var rootFrac = new double[n];
            var inside = new double[n];   // fraction of each layer inside the root zone
            var taw = new double[nc]; var dep = new double[nc]; var bottomWater = new double[nc]; var bottomSalt = new double[nc]; var claim = new double[nc];

            var run = new SalinityRun { WettedFraction = Fw, Method = method?.Key };
            // Source notes are appended only for components that take part in this run, so the
            // list reflects the options actually used.
            run.Sources.Add(d.TdsToEc.Source);
            run.Sources.Add(d.RootDistribution.Source);
            if (method != null) run.Sources.Add($"Irrigation method '{method.Key}' (fw {Fw:0.##})"
                + (d.MethodsRaw != null && d.MethodsRaw.TryGetValue("_source", out var ms) ? ": " + ms.GetString() : ""));
            if (irr.Mode == IrrigationMode.RuleBased && ruleShare > 0) run.Sources.Add(d.MinimumWateringRule.Source);
            if (hasCap) run.Sources.Add(d.Capillary.Source);
            if (leach != null) run.Sources.Add(d.Leaching.Source);
            run.Sources.Add(d.Infiltration.Source);
            if (sodic) run.Sources.Add(sd.Source);
            if (clPerEc != null || naPerEc != null || boronPerEc != null) run.Sources.Add(tox.Source);
            if (input.Gypsum != null && input.Gypsum.Count > 0) run.Sources.Add(gy.Source);
            if (!string.IsNullOrEmpty(resp.Source)) run.Sources.Add(resp.Source);
            // The water-quality assessment's note is added only when an assessment was produced.
            run.WaterQuality = WaterQualityAssessment.Assess(water, d);
            if (run.WaterQuality != null) run.Sources.Add(run.WaterQuality.Source);
            // An irrigation interval is passed only for the calendar and deficit modes, which have
            // a fixed interval; other modes pass null.
            run.Foliar = FoliarRisk.Assess(water, method, resp, input.Foliar,
                irr.Mode == IrrigationMode.FixedCalendar || irr.Mode == IrrigationMode.Deficit ? (int?)irr.IntervalDays : null, d);
            if (method?.FoliarUptake == true) run.Sources.Add(d.Foliar.Source);
            // The foliar ratio's excess over 1 is added to the ion toxicity index each year. For
            // example, a ratio of 1.3 adds 0.3.
            double foliarPenalty = Math.Max(0, run.Foliar.Ratio - 1.0);

            // --- crop growth: rooting depth and canopy cover follow the physiological age, and the
            //     vegetative stage has its own salinity tolerance.
            double ec0 = Enumerable.Average(layers, L => L.InitialEce);
            var growth = input.Growth;
            // Physiological age advances each year by the growth factor (0 to 1) rather than by
            // one, so stressed years slow the growth curve.
            double physAge = growth?.StartAge ?? 0;
            // The vegetative response uses the vegetative threshold and slope where given,
            // otherwise the yield ones; it only drives the growth factor.
            var vegResponse = new SalinityResponse {
                EceThreshold = resp.EceVegThreshold ?? resp.EceThreshold,
                SlopePercent = resp.SlopeVegPercent ?? resp.SlopePercent
            };
            // Root-zone ECe above which a daily mortality dose accrues; a value of zero or less
            // disables the dose.
            double mortEce = resp.MortalityEce ?? resp.EceFullStress;
            var death = d.Death;
            // Cumulative probability of having survived all years so far, multiplied by each
            // year's survival.
            double survival = 1.0;
            var measurements = (input.Measurements ?? new List<FieldMeasurement>()).ToList();
            if (growth != null) run.Sources.Add(d.Growth.Source);
            run.Sources.Add(death.Source);
            // These counters are declared outside the year loop, so deficit and rule-based needs
            // carry over from one year into the next.
            double deficitAccum = 0, ruleNeed = 0; int ruleDays = 0;
            int years = input.Years;
            // Number of consecutive years in which chloride or sodium exceeded its limit; any year
            // below the limits resets it.
            int consecutive = 0;
            for (int y = 0; y < years; y++) {
                // With a growth model, the crop follows physiological age; otherwise the input
                // supplies a crop for each year index.
                CropYear crop = growth != null ? growth.At(physAge, d) : input.CropFor(y);
                // Calendar age at the end of the year: StartAge plus the years elapsed including
                // this one. The young stage applies while it is at most 1.
                double age = (growth?.StartAge ?? 0) + y + 1;
                var resy = YearResponse(resp, input.GypsiferousSoil, youngStage: age <= 1);
                double maxRootEce = 0, ksSaltVegT = 0, mortalityDose = 0;
                var meas = measurements.Where(m => m.Year == y + 1).ToList();
                // Recomputed yearly because rooting depth can change with crop age.
                RootShares(crop.RootDepthM, d.RootDistribution.Quarters, layerTop, layerThickness, rootFrac, inside);
                // A non-positive depletion fraction falls back to the default p used by KsWater
                // and by the rule trigger.
                double dPlant = crop.DepletionFraction > 0 ? crop.DepletionFraction : d.PlantTranspiration.DepletionFractionP;
                double cov = Clamp(crop.CanopyCover, 0, 1);

                // Start-of-year area-weighted water and salt, used for the balance residuals after
                // the last day.
                double soilStorage0 = Storage(state, area), soilSalt0 = Storage(salt, area);
                // eceSum accumulates daily ECe per layer for the annual means, so it must start at
                // zero each year.
                for (int c = 0; c < nc; c++) Array.Clear(eceSum[c], 0, n);
                double irrTotal = 0, pumpedTotal = 0, rainTotal = 0, runoffTotal = 0, evapTotal = 0;
                double tActTotal = 0, tpY = 0, tcKwTotal = 0, deepTotal = 0, saltAdded = 0, saltLeached = 0;
                double ecT = 0, ksSaltT = 0, ksWaterT = 0, leachTotal = 0, gypsumAdded = 0;
                double infWeighted = 0, infRain = 0, sarT = 0;
                double clT = 0, naT = 0, boronT = 0, clStressT = 0, naStressT = 0, boronStressT = 0;
                // Only positive applications dated in this year are considered; each one is spread
                // on its month's first day.
                var gypsum = (input.Gypsum ?? Enumerable.Empty<GypsumApplication>()).Where(a => a.Year == y + 1 && a.TonsPerHa > 0).ToList();

                for (int day = 0; day < 365; day++) {
                    // di indexes the multi-year weather series and also drives the interval
                    // moduli, so intervals count from the simulation start rather than the year
                    // start.
                    int di = y * 365 + day, month = DailyWeather.MonthOf(day);
                    double et0 = input.Weather.Et0[di], rain = input.Weather.Rain[di];

                    // Only the root-zone part of each layer counts, via inside. For example, a
                    // layer with 100 mm at FC and 40 mm at WP that is half inside adds 30 mm to
                    // TAW.
                    for (int c = 0; c < nc; c++) {   // total and depleted available water of the root zone
                        taw[c] = 0; dep[c] = 0;
                        for (int i = 0; i < n; i++) {
                            if (inside[i] <= 0) continue;
                            taw[c] += (wFc[i] - wWp[i]) * inside[i];
                            dep[c] += Math.Max(0, wFc[i] - state[c][i]) * inside[i];
                        }
                    }

                    // ---------- irrigation ----------
                    double irr1 = 0; bool active = irr.Active(month);
                    switch (irr.Mode) {
                        case IrrigationMode.FixedCalendar:
                            // The field-average depth is applied on every interval-th day of the
                            // whole run while the month is active.
                            if (active && irr.IntervalDays > 0 && di % irr.IntervalDays == 0) irr1 = irr.DepthMm;
                            break;
                        case IrrigationMode.RuleBased: {
                            // Outside the active season the accumulated need is dropped, so a new
                            // season starts from zero.
                            if (!active) { ruleDays = 0; ruleNeed = 0; break; }
                            // accumulate the crop need since the last application
                            ruleNeed += crop.Kcb * et0; ruleDays++;
                            // Gross-up so that the target share of applied water can drain. For
                            // example, LF 0.2 gives dn 0.8.
                            double dn = 1.0 - Clamp(irr.TargetLeachingFraction, 0, 0.9);
                            // Refills the wetted strip's depletion once it passes p·TAW;
                            // multiplying by area[0] makes irr1 a field-average depth. For
                            // example, 40 mm depletion at area 0.4 and dn 0.8 gives 20 mm.
                            if (dep[0] > dPlant * taw[0]) irr1 = dep[0] * area[0] / dn;
                            else if (ruleShare > 0 && ruleDays >= ruleInterval)
                                irr1 = Math.Max(dep[0] * area[0], ruleShare * ruleNeed) / dn;
                            // Any application restarts the rule's need and interval count.
                            if (irr1 > 0) { ruleNeed = 0; ruleDays = 0; }
                            break;
                        }
                        case IrrigationMode.Deficit:
                            // Need accumulates every day, active or not, and the chosen share of
                            // it is applied on interval days.
                            deficitAccum += crop.Kcb * et0;
                            if (active && irr.IntervalDays > 0 && di % irr.IntervalDays == 0) { irr1 = deficitAccum * irr.DeficitShare; deficitAccum = 0; }
                            break;
                        case IrrigationMode.DesignProgram:
                            // Program entries are per month at index month-1; a short array, a
                            // null entry or a missing interval means no irrigation.
                            var prog = irr.Program != null && irr.Program.Length >= month ? irr.Program[month - 1] : null;
                            // Program depths are taken as they stand and are not divided by
                            // application efficiency when pumped volume is computed.
                            if (prog != null && prog.IntervalDays > 0 && di % prog.IntervalDays.Value == 0) irr1 = prog.DepthMm;
                            break;
                    }

                    // field measurements reset the modelled salinity and sodicity
                    foreach (var mm in meas) {
                        // Measurements use the same day-of-year mapping as the leaching event.
                        if (day != MonthStartDay(mm.Month) + Math.Max(0, Math.Min(27, mm.DayOfMonth - 1))) continue;
                        // Ratio of measured to modelled root-zone ECe. For example, a measurement
                        // of 4 against a running estimate of 2 doubles every layer's salt; a
                        // near-zero estimate leaves salt unchanged.
                        double ratio = mm.RootZoneEce.HasValue && ec0 > 1e-6 ? mm.RootZoneEce.Value / ec0 : 1.0;
                        for (int c = 0; c < nc; c++) for (int i = 0; i < n; i++) {
                            // Layer values replace salt as ECe times wSat; layers past the end of
                            // the given array stay as they are. A measured ESP is set in every
                            // layer.
                            if (mm.LayerEce != null && i < mm.LayerEce.Length) salt[c][i] = Math.Max(0, mm.LayerEce[i]) * wSat[i];
                            else if (mm.LayerEce == null) salt[c][i] *= ratio;          // a root-zone ECe scales the whole column
                            if (mm.Esp.HasValue) esp[c][i] = Math.Max(0, mm.Esp.Value);
                        }
                        // ec0 is the running root-zone ECe estimate; it is reset to the
                        // measurement here and replaced by each day's ecRoot later.
                        if (mm.RootZoneEce.HasValue) ec0 = mm.RootZoneEce.Value;
                    }
                    // leaching event: the depth is fixed or computed from the salinity to be removed
                    if (day == leachDay) {
                        // Without its own target, leaching aims at the species yield threshold.
                        double targetEce = leach.TargetEce ?? resp.EceThreshold;
                        if (!leach.OnlyWhenAboveTarget || ec0 > targetEce) {
                            // Root depth is limited to the profile and converted to mm for the
                            // leaching-depth formula.
                            double rootDepthMm = Math.Min(crop.RootDepthM, zTop) * 1000.0;
                            // A fixed depth wins. Otherwise current depletion plus the computed
                            // leaching depth is used, capped at the maximum event depth, with the
                            // equilibrium ECe taken as a factor times the leaching water's EC.
                            leachPending = leach.DepthMm ?? Math.Min(d.Leaching.MaxDepthMm,
                                dep[0] + SalinityChecks.LeachingDepthMm(k, rootDepthMm, ec0, targetEce, d.Leaching.EquilibriumEcePerEcw * leachEcw));
                        }
                    }
                    // For example, 120 mm pending with a 50 mm cap applies 50, 50 and 20 on three
                    // days.
                    double irr2 = Math.Min(leachCap, leachPending);   // the daily cap spreads an event over consecutive days
                    leachPending -= irr2;
                    // Leaching water goes only to the wetted strip; irr2Vol is the same depth
                    // expressed as a field average.
                    double irr2Vol = irr2 * area[0];

                    foreach (var gp in gypsum) {
                        if (day != MonthStartDay(gp.Month)) continue;
                        // Both strips receive the same kg/ha spread; each dissolves only with its
                        // own inflow.
                        for (int c = 0; c < nc; c++) gypsumSpread[c] += gp.TonsPerHa * 1000.0;   // t/ha -> kg/ha solid gypsum
                    }

                    // ---------- rain: infiltration ----------
                    rainTotal += rain;
                    for (int c = 0; c < nc; c++) {
                        double infEc = 1.0;
                        if (rain > 0) {
                            // The salinity of the infiltrating water is taken as top-layer salt
                            // diluted by the rain, but never below rain EC.
                            double sw = Math.Max(rainEc, salt[c][0] / (state[c][0] + rain));
                            // The infiltration factor depends on SAR derived from top-layer ESP
                            // and on that salinity, and scales the daily intake capacity.
                            infEc = d.Infiltration.Factor(sd.SarFromEsp(esp[c][0]), sw);
                            infWeighted += area[c] * rain * infEc; infRain += area[c] * rain;
                        }
                        // Rain beyond the scaled intake becomes runoff.
                        infil[c] = Math.Min(rain, rainIntake * infEc);   // rate-limited
                        runoffTotal += area[c] * (rain - infil[c]);
                        // Salt totals stay in EC·mm field-average units until conversion to kg/ha
                        // at year end.
                        saltAdded += area[c] * infil[c] * rainEc;
                    }

                    // ---------- irrigation application ----------
                    irrTotal += irr1 + irr2Vol; leachTotal += irr2Vol;
                    // Pumped depth grosses up applied depth by application efficiency, except for
                    // program depths.
                    pumpedTotal += (irr.Mode == IrrigationMode.DesignProgram ? irr1 : irr1 / appEff) + irr2Vol / appEff;
                    // irr1 is already a field average, so it needs no area factor here.
                    saltAdded += irr1 * ecw + irr2Vol * leachEcw;

                    for (int c = 0; c < nc; c++) {
                        Array.Clear(inWater[c], 0, n); Array.Clear(inSalt[c], 0, n); Array.Clear(caIn[c], 0, n);
                        // Rain enters the top layer of every strip at rain EC.
                        inWater[c][0] = infil[c];
                        inSalt[c][0] = infil[c] * rainEc;
                    }
                    // All irrigation enters the wetted strip's injection layer. Dividing by
                    // area[0] turns the field average into strip depth; for example, 20 mm at area
                    // 0.4 is 50 mm. With one compartment, area[0] is 1.
                    inWater[0][injLayer] += irr1 / area[0] + irr2;
                    inSalt[0][injLayer] += irr1 / area[0] * ecw + irr2 * leachEcw;

                    for (int c = 0; c < nc; c++) {
                        // Gypsum dissolves only while water enters the top layer.
                        if (gypsumSpread[c] <= 0 || inWater[c][0] <= 0) continue;
                        // Dissolved mass is limited by what that water can carry, KgPerHaPerMm per
                        // mm, and by the gypsum left.
                        double gypsumAmount = Math.Min(gypsumSpread[c], inWater[c][0] * gy.KgPerHaPerMm);
                        gypsumSpread[c] -= gypsumAmount;
                        // Equivalent mm of saturated gypsum solution, which adds its EC and
                        // calcium to the top-layer inputs.
                        double gypsumWater = gypsumAmount / gy.KgPerHaPerMm;
                        inSalt[c][0] += gypsumWater * gy.SolutionEcDsPerM;
                        caIn[c][0] += gypsumWater * gy.SolutionCaMeqPerL;
                        saltAdded += area[c] * gypsumWater * gy.SolutionEcDsPerM;
                        gypsumAdded += area[c] * gypsumAmount;
                    }
                    // These alias strip 1's input arrays, so drainage moved sideways during strip
                    // 0's pass becomes input before strip 1 is processed; the strip loop must
                    // therefore run 0 before 1.
                    var latWater = lateralShare > 0 ? inWater[1] : null;
                    var latSalt = lateralShare > 0 ? inSalt[1] : null;
                    var latCa = lateralShare > 0 ? caIn[1] : null;
                    // Converts a depth in strip 0 into the equal volume as depth in strip 1. For
                    // example, 0.4/0.6 turns 3 mm into 2 mm.
                    double areaRatio = nc == 2 ? area[0] / area[1] : 0;

                    // ---------- downward flow, with partial mixing of the incoming water ----------
                    for (int c = 0; c < nc; c++) {
                        // What drains from layer i becomes inflow to layer i+1 in the next
                        // iteration; after the last layer it is deep percolation.
                        double carryWater = 0, carrySalt = 0, carryCa = 0;
                        for (int i = 0; i < n; i++) {
                            double fIn = carryWater + inWater[c][i], sIn = carrySalt + inSalt[c][i];
                            double inConc = fIn > 0 ? sIn / fIn : 0;
                            state[c][i] += fIn; salt[c][i] += sIn; caStore[c][i] += carryCa + caIn[c][i];
                            // Drainage is fm times the water above field capacity. The next line
                            // forces enough extra drainage to leave no more than saturation. For
                            // example, 180 mm with FC 150 and fm 0.5 drains 15, but with wSat 160
                            // it drains 20.
                            double dr = state[c][i] > wFc[i] ? fm[i] * (state[c][i] - wFc[i]) : 0;
                            if (state[c][i] - dr > wSat[i]) dr = state[c][i] - wSat[i];
                            double exSalt = 0;
                            if (dr > 0) {
                                double soilConc = salt[c][i] / state[c][i];
                                // With mixing 1 the drainage carries soil-solution concentration;
                                // with 0 it carries the incoming water's concentration (bypass);
                                // no inflow means soil concentration.
                                double mixed = fIn > 0 ? mixing * soilConc + (1 - mixing) * inConc : soilConc;
                                // Removal never exceeds the salt present, so layer salt cannot
                                // turn negative.
                                exSalt = Math.Min(salt[c][i], dr * mixed);
                            }
                            // Calcium leaves in proportion to the fraction of the layer's water
                            // that drains.
                            double exCa = dr > 0 && caStore[c][i] > 0 ? caStore[c][i] * dr / state[c][i] : 0;
                            state[c][i] -= dr; salt[c][i] -= exSalt; caStore[c][i] -= exCa;
                            if (c == 0 && latWater != null && dr > 0) {
                                // part of the drainage of the wetted strip moves sideways into the dry strip
                                double tf = dr * lateralShare;
                                double ts = exSalt * lateralShare;
                                latWater[i] += tf * areaRatio; latSalt[i] += ts * areaRatio; latCa[i] += exCa * lateralShare * areaRatio;
                                exCa -= exCa * lateralShare;
                                dr -= tf; exSalt -= ts;
                            }
                            carryWater = dr; carrySalt = exSalt; carryCa = exCa;
                        }
                        // Whatever passes the last layer leaves the column.
                        bottomWater[c] = carryWater; bottomSalt[c] = carrySalt;
                    }
                    for (int c = 0; c < nc; c++) {
                        // Deep percolation and leached salt are accumulated as field averages.
                        deepTotal += area[c] * bottomWater[c];
                        saltLeached += area[c] * bottomSalt[c];
                    }
                    // along-row dispersion between the two strips (small coefficient)
                    if (kLat > 0) for (int i = 0; i < n; i++) {
                        // Salt moves from the strip with the higher soil-solution concentration.
                        // h1·h2/(h1+h2) weights by both water volumes. Dividing by each area keeps
                        // the area-weighted salt unchanged.
                        double h1 = area[0] * state[0][i], h2 = area[1] * state[1][i];
                        if (h1 <= 0 || h2 <= 0) continue;
                        double exch = kLat * h1 * h2 * (salt[0][i] / state[0][i] - salt[1][i] / state[1][i]) / (h1 + h2);
                        salt[0][i] -= exch / area[0]; salt[1][i] += exch / area[1];
                    }

                    // capillary rise between profile layers of the wetted strip: moves water and salt upwards
                    if (hasCap) {
                        // Aliases of the wetted strip's arrays, so the changes go straight into
                        // state[0] and salt[0]. The dry strip has no capillary rise.
                        var w0 = state[0]; var s0 = salt[0];
                        for (int i = 0; i < n - 1; i++) {
                            // Rise happens only when the deeper layer is relatively wetter.
                            double weDeep = Wetness(w0[i + 1], wWp[i + 1], wFc[i + 1]), weShal = Wetness(w0[i], wWp[i], wFc[i]);
                            if (weDeep <= weShal) continue;
                            // Limited by the rate times the wetness gap times the shallow layer's
                            // available range, by the deeper layer's water above WP and by the
                            // shallow layer's room below FC.
                            double cr = Math.Min(capRate * (weDeep - weShal) * (wFc[i] - wWp[i]), Math.Min(Math.Max(0, w0[i + 1] - wWp[i + 1]), Math.Max(0, wFc[i] - w0[i])));
                            if (cr <= 0) continue;
                            // Salt rises at the deeper layer's soil-solution concentration. Pairs
                            // are handled top-down, so water rises at most one layer per day.
                            double exSalt = cr * s0[i + 1] / w0[i + 1];
                            w0[i + 1] -= cr; s0[i + 1] -= exSalt;
                            w0[i] += cr; s0[i] += exSalt;
                        }
                    }

                    // ---------- surface soil evaporation ----------
                    for (int c = 0; c < nc; c++) {
                        // Relative top-layer wetness between air-dry (0) and field capacity (1).
                        double surf = Clamp((state[c][0] - airDry) / Math.Max(1e-9, wFc[0] - airDry), 0, 1);
                        // The method's surface factor applies only to the wetted strip.
                        double kesurf = c == 0 ? surfaceEvapFactor : 1.0;
                        // Evaporation is reduced by canopy cover and capped at the water above
                        // air-dry; salt stays behind and concentrates.
                        double ed = Math.Min(kcWetBare * (1.0 - cov) * surf * et0 * kesurf, Math.Max(0, state[c][0] - airDry));
                        state[c][0] -= ed; evapTotal += area[c] * ed;
                    }

                    // ---------- sodicity: SAR of the soil water and exchangeable sodium ----------
                    if (sodic) for (int c = 0; c < nc; c++) for (int i = 0; i < n; i++) {
                        if (state[c][i] <= 0) continue;
                        // Concentration factor of soil solution relative to the irrigation water;
                        // ecw is positive whenever sodic is set.
                        double cond = salt[c][i] / state[c][i] / ecw;                  // concentration relative to the irrigation water
                        // Gypsum-bearing layers hold a saturated-gypsum calcium level; other
                        // layers use stored calcium per mm of water.
                        double ca = hasGypsum[i] ? gy.SolutionCaMeqPerL : caStore[c][i] / state[c][i];
                        // SAR = Na/sqrt(divalent/2), with water Na and Ca+Mg scaled by the
                        // concentration factor plus layer calcium. Without layer calcium, the
                        // water SAR scales with the square root of concentration, so concentration
                        // 4 doubles it.
                        sarLayer[c][i] = ca > 0 ? ccNa * cond / Math.Sqrt(Math.Max(1e-9, (ccCa * cond + ca) / 2.0)) : sar.Value * Math.Sqrt(cond);
                        double espEq = sd.EspFromSar(sarLayer[c][i]);
                        // ESP falls by calcium exchange only in non-gypsum layers with stored
                        // calcium. Otherwise, including any rise, it relaxes at fEsp per day.
                        if (espEq < esp[c][i] && caStore[c][i] > 0 && !hasGypsum[i]) {
                            double desorb = (esp[c][i] - espEq) * sd.CaExchangeRatePerDay;  // capped by the calcium available
                            double needCa = desorb * exchangeCapacity[i];
                            // For example, desorb 0.5 with capacity 100 needs 50; a store of 20
                            // scales desorb down to 0.2.
                            if (needCa > caStore[c][i]) desorb *= caStore[c][i] / needCa;
                            caStore[c][i] = Math.Max(0, caStore[c][i] - desorb * exchangeCapacity[i]);
                            esp[c][i] -= desorb;
                        } else {
                            esp[c][i] += (espEq - esp[c][i]) * fEsp;
                        }
                    }

                    // ---------- root water uptake weights ----------
                    double totalClaim = 0;
                    for (int c = 0; c < nc; c++) {
                        // With one compartment, all uptake weight goes to it.
                        if (nc == 1) { claim[c] = 1.0; totalClaim = 1.0; break; }
                        double avg = 0;
                        // A strip's claim is its area times its root-weighted wetness, so the
                        // wetter strip supplies more transpiration.
                        for (int i = 0; i < n; i++) avg += rootFrac[i] * Wetness(state[c][i], wWp[i], wFc[i]);
                        claim[c] = area[c] * avg;
                        totalClaim += claim[c];
                    }
                    // If both strips are dry, claims fall back to area shares.
                    if (totalClaim <= 0) { for (int c = 0; c < nc; c++) claim[c] = area[c]; }

                    double sumWeight = 0, ecRoot = 0, sarRoot = 0;
                    for (int c = 0; c < nc; c++) for (int i = 0; i < n; i++) {
                        double ece = salt[c][i] / wSat[i];
                        eceSum[c][i] += ece;
                        // Layers without roots or at wilting point carry no weight, so they do not
                        // affect root-zone ECe or uptake.
                        weight[c][i] = rootFrac[i] > 0 && state[c][i] > wWp[i] ? claim[c] * rootFrac[i] : 0;
                        sumWeight += weight[c][i];
                        ecRoot += weight[c][i] * ece;
                        sarRoot += weight[c][i] * sarLayer[c][i];
                    }
                    if (sumWeight > 0) { ecRoot /= sumWeight; sarRoot /= sumWeight; }
                    else {   // no extractable water: EC is the root-weighted average over the column
                        double rootShare = 0;
                        for (int c = 0; c < nc; c++) for (int i = 0; i < n; i++) {
                            // With no extractable water anywhere, root-zone ECe is the area- and
                            // root-weighted column mean, and SAR stays zero.
                            ecRoot += area[c] * rootFrac[i] * salt[c][i] / wSat[i];
                            rootShare += area[c] * rootFrac[i];
                        }
                        ecRoot = rootShare > 0 ? ecRoot / rootShare : 0;
                    }

                    // kSalt is reported and averaged; kSaltVeg feeds only the growth factor.
                    double kSalt = SalinityChecks.KsSalt(ecRoot, resy);
                    double kSaltVeg = SalinityChecks.KsSalt(ecRoot, vegResponse);
                    // Daily dose is the relative excess over the mortality ECe. For example, 12
                    // against 8 adds 0.5.
                    if (mortEce > 0) mortalityDose += Math.Max(0, ecRoot / mortEce - 1.0);
                    // Yield decline converted into a transpiration factor by dividing by ky. For
                    // example, threshold 2, slope 10, ECe 6 and ky 1 give 0.6.
                    double kSoil = Clamp(1.0 - resy.SlopePercent * Math.Max(0, ecRoot - resy.EceThreshold) / (100.0 * ky), 0, 1);
                    double kWater;
                    if (nc == 1) kWater = KsWater(taw[0], dep[0], dPlant);
                    else {
                        double tew = 0, tel = 0;
                        for (int c = 0; c < nc; c++) {              // strips weighted by their remaining available water
                            double w = area[c] * Math.Max(0, taw[c] - dep[c]);
                            // Strips are weighted by area times their remaining available water,
                            // so a dry strip barely lowers kWater.
                            tew += w * KsWater(taw[c], dep[c], dPlant); tel += w;
                        }
                        kWater = tel > 0 ? tew / tel : 0;
                    }

                    double Tc = crop.Kcb * et0;
                    // The peak is tracked only on days with transpiration demand.
                    if (Tc > 0 && ecRoot > maxRootEce) maxRootEce = ecRoot;
                    double Tp = Tc * kWater * kSoil;

                    // ---------- transpiration, taken from the layers by their uptake weights ----------
                    double Tact = 0;
                    if (Tp > 0 && sumWeight > 0) {
                        // The second pass spreads demand that layers reaching wilting point could
                        // not supply over the layers that still can. take is a field-average
                        // depth, so it is divided by area to debit the strip.
                        for (int burst = 0; burst < 2 && Tp - Tact > 1e-12; burst++) {
                            double rest = Tp - Tact, denom = 0;
                            for (int c = 0; c < nc; c++) for (int i = 0; i < n; i++) if (weight[c][i] > 0 && state[c][i] > wWp[i]) denom += weight[c][i];
                            if (denom <= 0) break;
                            for (int c = 0; c < nc; c++) for (int i = 0; i < n; i++) {
                                if (weight[c][i] <= 0) continue;
                                if (state[c][i] <= wWp[i]) continue;
                                double take = Math.Min(rest * weight[c][i] / denom, (state[c][i] - wWp[i]) * area[c]);
                                state[c][i] -= take / area[c]; Tact += take;
                            }
                        }
                    }
                    // Tc serves as the weight of the annual means; tcKwTotal feeds the
                    // water-limited yield.
                    tActTotal += Tact; tpY += Tc; tcKwTotal += Tc * kWater; ecT += ecRoot * Tc;
                    ksSaltT += kSalt * Tc; ksWaterT += kWater * Tc;
                    ec0 = ecRoot;
                    ksSaltVegT += kSaltVeg * crop.Kcb * et0;
                    sarT += sarRoot * Tc;

                    if (clPerEc.HasValue) {
                        // Ion levels are assumed to follow root-zone ECe. The stress term is the
                        // relative excess over the threshold; for example, chloride 15 against 10
                        // adds 0.5 per unit of Tc.
                        double chloride = clPerEc.Value * ecRoot;
                        clT += chloride * Tc;
                        clStressT += Math.Max(0, chloride / clThreshold - 1.0) * Tc;
                    }
                    if (naPerEc.HasValue) {
                        double sodium = naPerEc.Value * ecRoot;
                        naT += sodium * Tc;
                        naStressT += Math.Max(0, sodium / naThreshold - 1.0) * Tc;
                    }
                    if (boronPerEc.HasValue) {
                        double boron = boronPerEc.Value * ecRoot;
                        boronT += boron * Tc;
                        boronStressT += Math.Max(0, boron / boronThreshold - 1.0) * Tc;
                    }
                    // Daily records are kept only on request, since they add one entry per
                    // simulated day.
                    if (input.RecordDaily) run.Days.Add(new SalinityDay {
                        Day = di,
                        EceRootZone = ecRoot,
                        KsSalt = kSalt,
                        KsWater = kWater,
                        Ece = Enumerable.Range(0, n).Select(i => ZoneEce(salt, area, i) / wSat[i]).ToArray(),   // area-weighted over the strips
                        EceWetted = nc == 2 ? Enumerable.Range(0, n).Select(i => salt[0][i] / wSat[i]).ToArray() : null,
                        EceDry = nc == 2 ? Enumerable.Range(0, n).Select(i => salt[1][i] / wSat[i]).ToArray() : null
                    });
                }

                // Tc-weighted annual mean; null when the ion was not given, zero when the year had
                // no demand.
                double? Mean(double sum, bool known) => known ? (tpY > 0 ? sum / tpY : 0) : (double?)null;

                double soilStorage1 = Storage(state, area), soilSalt1 = Storage(salt, area);
                // Inputs are irrigation plus infiltrated rain; runoff never enters the soil.
                double waterIn = irrTotal + (rainTotal - runoffTotal);
                // Area-weighted mean ECe per layer over the year's 365 days.
                var eceByLayer = Enumerable.Range(0, n).Select(i => Enumerable.Range(0, nc).Sum(c => area[c] * eceSum[c][i]) / 365.0).ToArray();
                // Transpiration-weighted root-zone ECe; with no demand, the plain mean of rooted
                // layers' annual values.
                double zoneEce = tpY > 0 ? ecT / tpY : Enumerable.Range(0, n).Where(i => rootFrac[i] > 0).Select(i => eceByLayer[i]).DefaultIfEmpty(0).Average();
                double relSalt;
                // The EC50 is shifted by the same amount YearResponse moved the threshold. The
                // sigmoid gives percent, hence the division by 100.
                if (input.YieldModel == SalinityYieldModel.Sigmoid && resy.Ec50 > 0 && resy.SigmoidP > 0)
                    relSalt = SalinityResponseFunctions.Sigmoid(zoneEce, resy.Ec50 + (resy.EceThreshold - resp.EceThreshold), resy.SigmoidP) / 100.0;
                else
                    relSalt = SalinityChecks.MaasHoffmanRelativeYield(zoneEce, resy);
                // Water-limited yield 1-ky·(1-mean kWater). For example, 0.8 with ky 1.2 gives
                // 0.76.
                double relWater = Clamp(1.0 - ky * (1.0 - (tpY > 0 ? tcKwTotal / tpY : 1)), 0, 1);
                double clIndex = tpY > 0 ? clStressT / tpY : 0;
                double naIndex = tpY > 0 ? naStressT / tpY : 0;
                double boronIndex = tpY > 0 ? boronStressT / tpY : 0;
                // The worst single ion stress plus the foliar excess.
                double ionIndex = Math.Max(clIndex, Math.Max(naIndex, boronIndex)) + foliarPenalty;
                double ionYield = Clamp(1.0 - tox.YieldPenaltyPerIndex * ionIndex, 0, 1);
                double meanKsSaltVeg = tpY > 0 ? ksSaltVegT / tpY : 1.0;
                // Product of the mean vegetative salt factor and the mean water factor; a
                // stress-free year advances physiological age by one.
                double growthFactor = Clamp(meanKsSaltVeg * (tpY > 0 ? ksWaterT / tpY : 1), 0, 1);
                physAge += growthFactor;

                // vegetation death from the season's salinity stress
                double mortality = 1.0 - Math.Exp(-death.DoseCoefficient * mortalityDose * (age <= death.YoungAgeYears ? death.YoungFactor : 1.0));
                survival *= 1.0 - mortality;

                // End-of-year ESP, area-weighted per layer, then root-weighted for the root zone.
                var espByLayer = Enumerable.Range(0, n).Select(i => Enumerable.Range(0, nc).Sum(c => area[c] * esp[c][i])).ToArray();
                double espRootZone = Enumerable.Range(0, n).Sum(i => rootFrac[i] * espByLayer[i]);
                double? clRootZone = Mean(clT, clPerEc.HasValue);
                double? naRootZone = Mean(naT, naPerEc.HasValue);
                // A null mean compares as false, so an unknown ion never counts as above the
                // limit.
                bool ionAbove = clRootZone > clThreshold || naRootZone > naThreshold;
                consecutive = ionAbove ? consecutive + 1 : 0;
                var annual = new SalinityYear {
                    Year = y + 1, EcePeakRootZone = maxRootEce, EceThresholdUsed = resy.EceThreshold, IonAboveLimit = ionAbove,
                    IonYearsInRow = consecutive, IonBuildUp = consecutive >= Math.Max(1, input.IonBuildUpYears),
                    LeachingIrrigationMm = leachTotal, GypsumDissolvedKgHa = gypsumAdded, EspByLayer = espByLayer, EspRootZone = espRootZone,
                    SarRootZone = Mean(sarT, sodic)
                };
                annual.InfiltrationFactor = infRain > 0 ? infWeighted / infRain : 1.0;
                annual.ClRootZoneMeqPerL = clRootZone;
                annual.NaRootZoneMeqPerL = naRootZone;
                annual.BoronRootZoneMgPerL = Mean(boronT, boronPerEc.HasValue);
                annual.ClIndex = clIndex;
                annual.NaIndex = naIndex;
                annual.BoronIndex = boronIndex;
                annual.IonToxicityIndex = ionIndex;
                annual.RelativeYieldIon = ionYield;
                annual.MeanKsSaltVeg = meanKsSaltVeg;
                annual.GrowthFactor = growthFactor;
                annual.PhysiologicalAge = growth != null ? physAge : (double?)null;
                // thermal time runs ahead of physiological age until the tree has made up its delay
                annual.AgeLagYears = growth != null ? Math.Max(0, Math.Min(age, Maturity(growth)) - Math.Min(physAge, Maturity(growth)))
                    : 0;
                annual.MortalityDose = mortalityDose;
                annual.MortalityProbability = mortality;
                annual.Survival = survival;
                annual.EceByLayer = eceByLayer;
                annual.EceByLayerWetted = nc == 2 ? eceSum[0].Select(s => s / 365.0).ToArray() : null;
                annual.EceByLayerDry = nc == 2 ? eceSum[1].Select(s => s / 365.0).ToArray() : null;
                annual.EceRootZone = zoneEce;
                annual.MeanKsSalt = tpY > 0 ? ksSaltT / tpY : 1;
                annual.MeanKsWater = tpY > 0 ? ksWaterT / tpY : 1;
                annual.EtaOverEtc = tpY > 0 ? tActTotal / tpY : 1;
                annual.IrrigationMm = irrTotal; annual.PumpedMm = pumpedTotal; annual.RainMm = rainTotal;
                annual.RunoffMm = runoffTotal; annual.EvaporationMm = evapTotal;
                annual.TranspirationMm = tActTotal; annual.PotentialTranspirationMm = tpY;
                annual.DeepPercolationMm = deepTotal;
                // Share of water entering the soil that left the column's bottom.
                annual.LeachingFraction = waterIn > 0 ? deepTotal / waterIn : 0;
                // Converts EC·mm to kg/ha with the configured factor.
                annual.SaltAddedKgHa = saltAdded * kgHaPerDsmm; annual.SaltLeachedKgHa = saltLeached * kgHaPerDsmm;
                annual.RelativeYieldSalt = relSalt; annual.RelativeYieldWater = relWater;
                // Salt, water and ion limits combine multiplicatively.
                annual.RelativeYield = Clamp(relSalt * relWater * ionYield, 0, 1);
                // Residual of inputs minus percolation, evaporation, transpiration and the change
                // in stored water.
                annual.WaterBalanceErrorMm = waterIn - deepTotal - evapTotal - tActTotal - (soilStorage1 - soilStorage0);
                // Salt residual, kept in EC·mm units.
                annual.SaltBalanceError = saltAdded - saltLeached - (soilSalt1 - soilSalt0);
                run.Years.Add(annual);
                // Each first-year marker is set once and never overwritten.
                if (run.FirstYearAboveThreshold == null && zoneEce > resy.EceThreshold) run.FirstYearAboveThreshold = annual.Year;
                if (run.FirstYearYieldBelow90 == null && annual.RelativeYield < 0.9) run.FirstYearYieldBelow90 = annual.Year;
                if (run.FirstYearEspAbove15 == null && espRootZone > 15.0) run.FirstYearEspAbove15 = annual.Year;
                if (run.FirstYearEspAboveTolerance == null && espTolerance.HasValue && espRootZone > espTolerance.Value) run.FirstYearEspAboveTolerance = annual.Year;
            }
            return run;
        }

        /// <summary>
        /// Returns the species response unchanged unless the soil is gypsiferous or a young-stage
        /// maximum lies below the threshold; then a shallow clone gets the adjusted threshold. A
        /// null young maximum compares as false.
        /// </summary>
        static SalinityResponse YearResponse(SalinityResponse r, bool gypsiferous, bool youngStage) {
            double? youngMax = youngStage ? r.YoungStageMaxEce : null;
            if (!gypsiferous && !(youngMax < r.EceThreshold)) return r;
            var adjusted = r.CloneShallow();
            adjusted.EceThreshold = SalinityResponseFunctions.AdjustedThreshold(r.EceThreshold, gypsiferous, youngMax);
            return adjusted;
        }

        /// <summary>
        /// Maturity defaults to 20 years when no positive species value is given.
        /// </summary>
        static double Maturity(CropGrowth growth) =>
            growth.Species == null || !(growth.Species.MaturityYears > 0) ? 20.0 : growth.Species.MaturityYears;

        /// <summary>
        /// Zero-based day-of-year of the month's first day, with the month clamped to 1–12; month 1
        /// gives 0.
        /// </summary>
        static int MonthStartDay(int month) {
            int sum = 0; for (int m = 1; m < Math.Max(1, Math.Min(12, month)); m++) sum += DailyWeather.MonthDays[m - 1];
            return sum;
        }

        /// <summary>
        /// Root-uptake shares by layer: each quarter of the root depth carries its share of the uptake, spread
        /// uniformly over that quarter; the layer shares are the overlaps with the profile layers.
        /// Also returns the fraction of each layer inside the root zone.
        /// </summary>
        public static void RootShares(double rootDepthM, double[] quarters, double[] top, double[] dz, double[] uptake, double[] inside) {
            int n = dz.Length;
            double profile = top[n - 1] + dz[n - 1];
            // For example, with a 1.0 m zone, four slices and shares {0.4, 0.3, 0.2, 0.1}, a 0–0.3
            // m layer gets 0.4 + 0.3·0.2 = 0.46 before normalization.
            double rootZone = Math.Max(0.05, Math.Min(rootDepthM, profile));   // the root zone always spans at least 5 cm
            int nq = quarters.Length;
            double sum = 0;
            for (int i = 0; i < n; i++) {
                double u = 0;
                for (int q = 0; q < nq; q++) {
                    double q0 = rootZone * q / nq, q1 = rootZone * (q + 1) / nq;
                    double overlap = Math.Max(0, Math.Min(q1, top[i] + dz[i]) - Math.Max(q0, top[i]));
                    // The slice share is weighted by the fraction of the slice that overlaps this
                    // layer.
                    u += quarters[q] * overlap / (rootZone / nq);
                }
                uptake[i] = u; sum += u;
                inside[i] = Math.Max(0, Math.Min(rootZone, top[i] + dz[i]) - top[i]) / dz[i];   // fraction of the layer inside the root zone
            }
            // Normalization makes the shares sum to one even if the given shares do not; a zero
            // sum leaves all zeros.
            if (sum > 0) for (int i = 0; i < n; i++) uptake[i] /= sum;
        }

        /// <summary>
        /// Full uptake until depletion exceeds p·TAW, then a linear decline. For example, TAW 100,
        /// p 0.5 and depletion 75 give 0.5; no available water gives 0.
        /// </summary>
        static double KsWater(double taw, double dr, double p) {
            if (taw <= 0) return 0;
            // beyond the readily available water the transpiration is reduced linearly to zero
            return dr <= p * taw ? 1.0 : Clamp((taw - dr) / Math.Max(1e-9, (1.0 - p) * taw), 0, 1);
        }

        /// <summary>
        /// Relative wetness: 0 at wilting point, 1 at field capacity and above.
        /// </summary>
        static double Wetness(double w, double wp, double fc) => Clamp((w - wp) / Math.Max(1e-9, fc - wp), 0, 1);
        /// <summary>
        /// Area-weighted total over strips and layers, in the units of the array passed in.
        /// </summary>
        static double Storage(double[][] state, double[] area) { double s = 0; for (int c = 0; c < state.Length; c++) for (int i = 0; i < state[c].Length; i++) s += area[c] * state[c][i]; return s; }
        /// <summary>
        /// Area-weighted salt of one layer; the caller divides by wSat to get ECe.
        /// </summary>
        static double ZoneEce(double[][] salt, double[] area, int i) { double s = 0; for (int c = 0; c < salt.Length; c++) s += area[c] * salt[c][i]; return s; }
        static double Clamp(double v, double lo, double hi) => v < lo ? lo : (v > hi ? hi : v);
    }
}
