/*
 * Groups irrigation plants into hydrozones and works out each zone's method and leaching
 * requirement. Build gives each plant a grouping key from ZoneKeyFor and collects same-key plants
 * into buckets, then turns each bucket into a Hydrozone by calling Fill, ChooseMethod and
 * ComputeLeaching in that order. The order matters: ChooseMethod reads the Kind that Fill sets,
 * and ComputeLeaching reads the EcwDsM and Method that ChooseMethod sets. Leaching.Compute gives
 * the leaching fraction, either from the steady-state formula or, when a method is named, through
 * SalinityLeaching with that method's frequency, and caps it at the given limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Salinity;

namespace RevitLandscapePlugin.Core.Irrigation
{
    /// <summary>The leaching requirement and how it was reached.</summary>
    public sealed class LeachingResult
    {
        public double? Lr { get; set; }
        public LeachingStatus Status { get; set; }
    }

    /// <summary>Leaching requirement, steady-state form: LR = ECw / (5·ECe − ECw)
    /// (FAO-29, Rhoades). A non-positive denominator means the water is too saline for the site
    /// at all — that is reported, never capped to look feasible.</summary>
    public static class Leaching
    {
        /// <summary>Per-method leaching frequency. An empty method keeps the steady-state
        /// formula; a known method delegates to SalinityLeaching. A result above the cap is
        /// capped and flagged.</summary>
        public static LeachingResult Compute(double ecwDsM, double eceThresholdDsM, double cap, string method)
        {
            // A null or empty method uses the steady-state overload, so Hydrozoning zones without
            // a method still get a figure.
            if (string.IsNullOrEmpty(method))
            {
                return Compute(ecwDsM, eceThresholdDsM, cap);
            }

            // The per-method value is computed first, but non-saline water still ends as NotNeeded
            // with Lr 0 whatever this value holds.
            SalinityValue raw = SalinityLeaching.LeachingRequirement(
                ecwDsM, eceThresholdDsM, SalinityLeaching.FrequencyOf(method));
            if (ecwDsM <= 0.0)
            {
                return new LeachingResult { Lr = 0.0, Status = LeachingStatus.NotNeeded };
            }

            // No value means the water is too saline for the site.
            if (raw.Value == null)
            {
                return new LeachingResult { Lr = null, Status = LeachingStatus.TooSaline };
            }

            // A value exactly at the cap counts as Ok, matching the steady-state overload, which
            // flags only values strictly above it.
            if (raw.Value.Value <= cap)
            {
                return new LeachingResult { Lr = raw.Value.Value, Status = LeachingStatus.Ok };
            }

            // Only values above the cap reach here; Lr is set to the cap itself, and the
            // CapReached status tells the caller it was limited.
            return new LeachingResult { Lr = cap, Status = LeachingStatus.CapReached };
        }

        public static LeachingResult Compute(double ecwDsM, double eceThresholdDsM, double cap)
        {
            // Zero or negative ECw needs no leaching, and returning here also keeps it out of the
            // formula below.
            if (ecwDsM <= 0.0)
            {
                return new LeachingResult { Lr = 0.0, Status = LeachingStatus.NotNeeded };
            }

            // Example: ECw 2 and threshold 2 give 10 − 2 = 8. ECw 10 with threshold 2 gives 0,
            // which is reported as TooSaline with no Lr.
            double denominator = 5.0 * eceThresholdDsM - ecwDsM;
            if (denominator <= 0.0)
            {
                return new LeachingResult { Lr = null, Status = LeachingStatus.TooSaline };
            }

            // Example: ECw 2 over 8 gives LR 0.25, which is Ok under a 0.4 cap. ECw 4 with
            // threshold 2 gives 4 / 6 ≈ 0.67, which becomes Lr 0.4 with CapReached.
            double lr = ecwDsM / denominator;
            if (lr > cap)
            {
                return new LeachingResult { Lr = cap, Status = LeachingStatus.CapReached };
            }

            return new LeachingResult { Lr = lr, Status = LeachingStatus.Ok };
        }
    }

    /// <summary>Hydrozones: the unit of design and schedule (2.2, 12.3).
    ///
    /// They are built by grouping plants on the irrigation-relevant combination — kind, need
    /// class, light band, root band, soil zone, covered-or-not, in turf or not — or on a manual
    /// assignment, and not by geometry. The name each zone is given says which combination
    /// it is.</summary>
    public static class Hydrozoning
    {
        /// <summary>Generic ECe threshold used for the leaching requirement when the zone has
        /// no most-sensitive value on record at all, and is named as assumed when it happens.</summary>
        public const double GenericEceThresholdDsM = 2.0;

        public static List<Hydrozone> Build(IReadOnlyList<IrrigationPlant> plants,
                                            IrrigationSettings? settings,
                                            IrrigationDefaults? defaults = null)
        {
            // Both arguments may be null; the defaults file and the default settings are loaded
            // only then.
            defaults ??= IrrigationDefaults.LoadDefault();
            settings ??= IrrigationSettings.CreateDefault();

            // Counts the distinct soil zones, by id or else by name; plants with neither together
            // count as one value. The count only decides whether the soil zone appears in zone
            // names.
            int multipleSoilZones = plants.Select(p => p.SoilZoneId ?? p.SoilZoneName).Distinct().Count();
            var buckets = new List<(string Key, string Name, bool Manual, bool InTurf, List<IrrigationPlant> Plants)>();
            // Plants are sorted by kind and then Id, so each bucket's members, and its first
            // plant, come out the same on every run.
            foreach (IrrigationPlant plant in plants.OrderBy(p => (int)p.Kind).ThenBy(p => p.Id))
            {
                string key = ZoneKeyFor(plant, out string name, out bool manual,
                                        out bool inTurf, settings, defaults, multipleSoilZones);
                // Finding a bucket is a linear search by key; the first plant with a new key opens
                // a bucket, so no bucket is ever empty.
                int at = buckets.FindIndex(b => b.Key == key);
                if (at < 0) buckets.Add((key, name, manual, inTurf, new List<IrrigationPlant> { plant }));
                else buckets[at].Plants.Add(plant);
            }

            var zones = new List<Hydrozone>();
            // Ids run HZ1, HZ2 and so on in the sorted bucket order, so a zone's id can change
            // when plants are added or removed.
            int n = 1;
            // Automatic groups before manual ones, then by kind and name.
            foreach ((string Key, string Name, bool Manual, bool InTurf, List<IrrigationPlant> Members) bucket
                in buckets.OrderBy(b => b.Manual).ThenBy(b => (int)b.Plants[0].Kind).ThenBy(b => b.Name, StringComparer.OrdinalIgnoreCase))
            {
                var zone = new Hydrozone
                {
                    Id = "HZ" + n++,
                    Name = bucket.Name,
                    Key = bucket.Key,
                    Manual = bucket.Manual,
                    InTurf = bucket.InTurf,
                };
                // Fill must run first: ChooseMethod uses zone.Kind and zone.Key, and
                // ComputeLeaching uses zone.EcwDsM and zone.Method.
                Fill(zone, bucket.Members, defaults);
                ChooseMethod(zone, bucket.Members, settings, defaults);
                ComputeLeaching(zone, bucket.Members, settings);
                zones.Add(zone);
            }
            return zones;
        }

        // ------------------------------------------------------------------
        // What the zone holds
        // ------------------------------------------------------------------

        private static void Fill(Hydrozone zone, List<IrrigationPlant> plants, IrrigationDefaults defaults)
        {
            // The first plant, lowest kind and then lowest Id, is the one whose soil texture, AWC
            // and infiltration stand for the whole zone.
            IrrigationPlant first = plants[0];
            zone.PlantIds = plants.Select(p => p.Id).ToList();
            // Mixed kinds become AreaFill when any member is area fill, and TreeShrub otherwise.
            zone.Kind = Uniform(plants, p => p.Kind) ? first.Kind
                      : plants.Any(p => p.Kind == PlantingKind.AreaFill) ? PlantingKind.AreaFill
                      : PlantingKind.TreeShrub;
            zone.NeedClass = Uniform(plants, p => defaults.WaterNeedClass(p.Kc))
                ? defaults.WaterNeedClass(first.Kc) : "mixed";
            // A plant with no light percent counts as 100 %, which puts it in the sun band.
            zone.Exposure = Uniform(plants, p => p.LightPercent.GetValueOrDefault(100) >= defaults.SunMinLightPercent)
                ? (first.LightPercent.GetValueOrDefault(100) >= defaults.SunMinLightPercent ? "sun" : "shade")
                : "mixed";
            zone.RootBand = Uniform(plants, p => defaults.RootDepthBand(p.RootDepthM))
                ? defaults.RootDepthBand(first.RootDepthM) : "mixed";
            // A null soil zone name is a value of its own, so a mix of named and unnamed plants
            // shows as "mixed".
            zone.SoilZone = Uniform(plants, p => p.SoilZoneName)
                ? (first.SoilZoneName ?? "no soil zone") : "mixed";
            // Covered is true only when every member is covered.
            zone.Covered = plants.All(p => p.Covered);
            // The zone area is the sum of the members' watered areas.
            zone.AreaM2 = plants.Sum(p => p.WateredAreaM2);
            zone.KcMin = plants.Min(p => p.Kc);
            zone.KcMax = plants.Max(p => p.Kc);
            // The zone uses the shallowest positive root depth. If no member has one, 0.30 m is
            // used; for example depths 0, 0.6 and 0.4 give 0.4.
            zone.ZrM = plants.Min(p => p.RootDepthM > 0 ? p.RootDepthM : double.MaxValue);
            if (zone.ZrM == double.MaxValue) zone.ZrM = 0.30;

            // Soil: measured beats the class default, and the class default is named as assumed.
            SoilTextureDefaults soil = defaults.Soil(first.SoilTexture, out string textureClass, out _);
            zone.SoilTexture = textureClass;
            // The estimated flags record when the soil-class default stood in for a missing
            // measured value.
            zone.AwcEstimated = first.AwcMmPerM == null;
            zone.AwcMmPerM = first.AwcMmPerM ?? soil.AwcMmPerM;
            zone.InfiltrationEstimated = first.InfiltrationMmPerH == null;
            zone.InfiltrationMmPerH = first.InfiltrationMmPerH ?? soil.InfiltrationMmPerH;
        }

        /// <summary>True when every plant gives the same value.</summary>
        private static bool Uniform<T>(List<IrrigationPlant> plants, Func<IrrigationPlant, T> selector)
            => plants.Select(selector).Distinct().Count() == 1;

        /// <summary>Estimated width of a planting boundary, in metres: 2·area / perimeter,
        /// which is close to the width of a long narrow band. A missing or degenerate boundary
        /// gives double.MaxValue.</summary>
        public static double EstimatedWidthM(IReadOnlyList<Geometry.PointXY>? boundary)
        {
            // Fewer than three points cannot enclose an area, so the width is treated as unbounded
            // and such a boundary never counts as narrow.
            if (boundary == null || boundary.Count < 3) return double.MaxValue;
            double perimeter = 0.0;
            for (int k = 0; k < boundary.Count; k++)
            {
                Geometry.PointXY a = boundary[k];
                // The modulo wraps the last vertex back to the first, so the closing edge is
                // included in the perimeter.
                Geometry.PointXY b = boundary[(k + 1) % boundary.Count];
                perimeter += Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
            }
            if (perimeter <= 0.0) return double.MaxValue;
            // Example: a 10 × 2 m rectangle has area 20 and perimeter 24, giving 40 / 24 ≈ 1.67 m.
            // The estimate gets closer to the true width as the band gets longer.
            return 2.0 * Geometry.PolygonGeometry.AbsoluteArea(boundary) / perimeter;
        }

        // ------------------------------------------------------------------
        // Method (2.3)
        // ------------------------------------------------------------------

        private static void ChooseMethod(Hydrozone zone, List<IrrigationPlant> plants,
                                         IrrigationSettings settings, IrrigationDefaults defaults)
        {
            string method;
            string reason;
            bool forced = false;

            string? chosen = null;
            // Per-zone overrides are looked up by the zone's grouping key, so they follow a
            // combination of plant traits, not a zone id.
            if (settings.ZoneMethodOverrides != null
                && settings.ZoneMethodOverrides.TryGetValue(zone.Key, out string? autoText))
            {
                chosen = IrrigationMethods.Normalize(autoText);
            }
            // Manual zones ignore the project's per-kind preference; only an explicit zone
            // override or the automatic rules apply to them.
            string preference = zone.Manual ? "auto" : settings.PreferenceFor(zone.Kind);

            // An override of "auto" falls through to the project preference or the automatic
            // choice.
            if (chosen != null && chosen != "auto")
            {
                method = chosen;
                reason = "chosen for this zone";
                forced = true;
            }
            else if (preference != "auto")
            {
                method = preference;
                reason = "project preference for " + PlantingKinds.Display(zone.Kind).ToLowerInvariant();
                forced = true;
            }
            else if (zone.Kind == PlantingKind.AreaFill)
            {
                // The narrowest member boundary decides. With no boundaries at all, the width is
                // double.MaxValue, which always gives rotor.
                double narrow = plants.Where(p => p.Boundary != null)
                                      .Select(p => EstimatedWidthM(p.Boundary!))
                                      .DefaultIfEmpty(double.MaxValue).Min();
                // Example: with the 4 m default, a width of 1.67 m gives spray and a width of 6 m
                // gives rotor.
                bool spray = narrow < defaults.Methods.SprayMaxWidthM;
                method = spray ? "spray" : "rotor";
                reason = spray
                    ? $"spray heads - the area is under {defaults.Methods.SprayMaxWidthM:0.#} m wide"
                    : "rotor heads - open turf area (subsurface drip is the alternative)";
            }
            else if (zone.Kind == PlantingKind.Tree)
            {
                method = "drip";
                reason = "drip ring of two or more drippers (bubblers only on flat ground with a basin)";
            }
            else
            {
                method = "drip";
                reason = "point drip";
            }

            // The zone is judged by its saltiest water. EcwDsM stays null when no member has a
            // value; maxEcw is then 0, which also turns leaching off later.
            double maxEcw = plants.Where(p => p.EcwDsM != null).Select(p => p.EcwDsM!.Value).DefaultIfEmpty(0.0).Max();
            zone.EcwDsM = plants.Any(p => p.EcwDsM != null) ? maxEcw : null;

            // Saline water above the warning level with a spray-sensitive member moves an
            // automatic choice to drip, or to subsurface drip for area fill. A forced choice is
            // kept and only warned about.
            if (IrrigationMethods.IsOverhead(method) && maxEcw > settings.OverheadWarnEcwDsM)
            {
                IrrigationPlant? sensitive = plants.FirstOrDefault(p => p.SaltSpraySensitive == true);
                if (sensitive != null && !forced)
                {
                    method = (zone.Kind == PlantingKind.AreaFill) ? "subsurface_drip" : "drip";
                    reason = $"no overhead watering: the water ({maxEcw:0.##} dS/m) is saline and {sensitive.SpeciesName} is sensitive to salt spray";
                    zone.Warnings.Add($"Overhead irrigation was not chosen: water of {maxEcw:0.##} dS/m burns the leaves of salt-spray-sensitive plants ({sensitive.SpeciesName}).");
                }
                else if (sensitive != null)
                {
                    zone.Warnings.Add($"{IrrigationMethods.Display(method)} was chosen by you, but water of {maxEcw:0.##} dS/m burns the leaves of salt-spray-sensitive plants ({sensitive.SpeciesName}).");
                }
            }
            // This checks the final method, after any switch away from overhead watering above.
            if (IrrigationMethods.IsOverhead(method) && maxEcw > settings.OverheadBurnEcwDsM)
            {
                zone.Warnings.Add($"Saline water on leaves causes leaf burn (water {maxEcw:0.##} dS/m, overhead method).");
            }

            // Bubblers are for trees; warn when the zone holds anything else.
            if (method == "bubbler" && plants.Any(p => p.Kind != PlantingKind.Tree))
            {
                zone.Warnings.Add("Bubblers are meant for trees on flat ground with a basin.");
            }

            zone.Method = method;
            zone.MethodReason = reason;
            zone.MethodForced = forced;
            // A method with no efficiency entry in the defaults gets 0.75.
            zone.Efficiency = defaults.Methods.Efficiency.TryGetValue(method, out double eff) ? eff : 0.75;
        }

        // ------------------------------------------------------------------
        // Leaching — from the MOST SENSITIVE species, never the first one found
        // ------------------------------------------------------------------

        private static void ComputeLeaching(Hydrozone zone, List<IrrigationPlant> plants, IrrigationSettings settings)
        {
            // A zone with no water salinity on record, or with zero salinity, needs no leaching.
            double ecw = zone.EcwDsM ?? 0.0;
            if (ecw <= 0.0)
            {
                zone.LeachingRequirement = 0.0;
                zone.LeachingStatus = LeachingStatus.NotNeeded;
                return;
            }

            // The lowest ECe threshold is the most salt-sensitive species. Sorting is stable, so
            // on a tie the earlier plant in the bucket's kind-then-Id order is named.
            List<IrrigationPlant> withThreshold = plants.Where(p => p.EceThresholdDsM != null)
                                                        .OrderBy(p => p.EceThresholdDsM!.Value).ToList();
            double threshold;
            if (withThreshold.Count > 0)
            {
                threshold = withThreshold[0].EceThresholdDsM!.Value;
                zone.LimitingSpecies = withThreshold[0].SpeciesName;
            }
            else
            {
                threshold = GenericEceThresholdDsM;
                zone.LimitingSpecies = "(no species value: generic " + GenericEceThresholdDsM.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " dS/m assumed)";
                zone.Warnings.Add($"No soil-salinity threshold is on record for the species in this zone, so the generic {GenericEceThresholdDsM:0.#} dS/m was assumed for the leaching requirement (estimated).");
            }
            zone.LimitingEceDsM = threshold;

            // Passing the zone's method makes the result use that method's leaching frequency, not
            // the steady-state form.
            LeachingResult lr = Leaching.Compute(ecw, threshold, settings.LeachingCap, zone.Method);
            zone.LeachingStatus = lr.Status;
            // A TooSaline result has no Lr, so the cap is stored as the requirement while the
            // status still says TooSaline.
            zone.LeachingRequirement = lr.Lr ?? settings.LeachingCap;
            if (lr.Status == LeachingStatus.CapReached)
            {
                zone.Warnings.Add($"The leaching requirement was capped at {settings.LeachingCap * 100:0} % (water {ecw:0.##} dS/m, most sensitive plant threshold {threshold:0.##} dS/m).");
            }
        }

        // ------------------------------------------------------------------
        // The grouping key and the name it is shown under
        // ------------------------------------------------------------------

        /// <summary>The need group, the bucket it stands in, and the name the zone is shown
        /// under. Manual assignment is a group of its own (2.2): the designer asked for it
        /// explicitly, so it can differ from the plant's own classification.</summary>
        private static string ZoneKeyFor(IrrigationPlant plant, out string name, out bool manual,
                                         out bool inTurf, IrrigationSettings settings,
                                         IrrigationDefaults defaults, int multipleSoilZones)
        {
            // Only trees, shrubs and other non-area-fill plants can be in turf, and only when they
            // sit inside an area fill.
            inTurf = plant.Kind != PlantingKind.AreaFill && plant.InAreaFillId != null;
            // Blank labels are ignored. Labels are trimmed, so "A" and "A " end up in the same
            // manual zone.
            if (settings.ManualZoneByPlant != null
                && settings.ManualZoneByPlant.TryGetValue(plant.Id, out string label)
                && !string.IsNullOrWhiteSpace(label))
            {
                manual = true;
                name = label.Trim();
                // The prefix keeps manual keys apart from the pipe-joined automatic keys built
                // below.
                return "custom:" + label.Trim();
            }
            manual = false;

            string need = defaults.WaterNeedClass(plant.Kc);
            string light = plant.LightPercent.GetValueOrDefault(100) >= defaults.SunMinLightPercent ? "sun" : "shade";
            string roots = defaults.RootDepthBand(plant.RootDepthM);
            string soilZone = plant.SoilZoneName ?? "no soil zone";
            // Every field here must match for two plants to share a zone. Soil uses the name, not
            // the id, so two soil zones with the same name share one key.
            string key = string.Join("|", PlantingKinds.Key(plant.Kind), need, light, roots, soilZone,
                                     plant.Covered ? "covered" : "open", inTurf ? "in-turf" : "free");

            var parts = new List<string>
            {
                PlantingKinds.Display(plant.Kind) + (inTurf ? " in turf" : string.Empty),
                need + " water need",
                light,
                roots + " roots",
            };
            // The soil zone is shown in the name only when the project has more than one soil
            // zone; the key always holds it.
            if (multipleSoilZones > 1) parts.Add(soilZone);
            if (plant.Covered) parts.Add("covered");
            name = string.Join(", ", parts);
            return key;
        }
    }
}
