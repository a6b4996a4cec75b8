using System;
using System.Linq;

namespace RevitLandscapePlugin.Core.Irrigation;

/// <summary>
/// Sizes an emitter system per lifecycle stage so each event wets the target share of the root
/// area, completes within the watering window and stays under the soil's infiltration rate.
/// Flows come from the standard list (smallest first); the wetted diameter of one emitter is a
/// soil property that grows with flow. Count = max(minimum, ceil(wetted target / pattern area));
/// run time = event volume / (count · flow). Emitters are then laid out on rings around the plant.
/// </summary>
public static class EmitterDesigner
{
    /// <summary>Design one stage. When no standard flow fits, the largest considered is returned with a warning.</summary>
    public static EmitterStage Design(IrrigationPlant plant, PlantStage stage, double eventVolumeLiters,
                                      double windowH, SoilTextureDefaults soil, double? infiltrationOverride,
                                      IrrigationDefaults defaults, out string? warning)
    {
        warning = null;
        var em = defaults.Emitters;
        double rootArea = Math.PI * stage.RootRadiusM * stage.RootRadiusM;
        // The per-kind fraction is always clamped into [Min, Max].
        double wettedFraction = Math.Max(em.WettedFraction.Min, Math.Min(em.WettedFraction.Max,
            plant.Kind == PlantingKind.Tree ? em.WettedFraction.Tree : em.WettedFraction.Shrub));
        double wettedTarget = wettedFraction * rootArea;
        int minEmitters = plant.Kind == PlantingKind.Tree ? em.MinEmitters.Tree : em.MinEmitters.Shrub;
        // The maximum is raised to the minimum so a min > max setting cannot reject every flow.
        int maxEmitters = Math.Max(minEmitters, plant.Kind == PlantingKind.Tree ? em.MaxEmitters.Tree : em.MaxEmitters.Shrub);
        // Ascending order means the smallest standard flow that satisfies both limits wins.
        var flows = defaults.EmitterFlowsLph.OrderBy(f => f).ToList();
        double infiltration = infiltrationOverride ?? soil.InfiltrationMmPerH;

        EmitterStage? best = null;
        foreach (double q in flows)
        {
            double wd = defaults.WettedDiameter(soil, q);
            double patternArea = Math.PI * (wd / 2.0) * (wd / 2.0);
            // The epsilon avoids an extra emitter on an exact ratio. A 1.0 m² target over 0.5 m²
            // patterns gives 2.
            int count = Math.Max(minEmitters, (int)Math.Ceiling(wettedTarget / patternArea - 1e-9));
            // Counts above the maximum are skipped except on the largest flow, so best is always
            // set when the list is non-empty.
            if (count > maxEmitters && q != flows[flows.Count - 1]) continue;          // try a larger standard flow
            // count·q is in L/h. Example: 20 L over 4 emitters at 4 L/h runs 1.25 h.
            double runHours = eventVolumeLiters / (count * q);
            double emissionRate = q / patternArea;                         // L/h/m² = mm/h
            // Every candidate overwrites best, so the fallback reports the last (largest) flow
            // tried.
            best = new EmitterStage
            {
                Stage = stage.Name, AgeYears = stage.AgeYears, Emitters = count, FlowLph = q,
                RootRadiusM = stage.RootRadiusM,
                WettedPercent = rootArea > 0 ? Math.Min(100.0, count * patternArea / rootArea * 100.0) : 0,
                PeakDayLiters = eventVolumeLiters, RunMinutes = runHours * 60.0
            };
            // Both limits must hold. A flow that fits the window but floods the soil keeps the
            // search going.
            if (runHours <= windowH && emissionRate <= infiltration)
            {
                return Finish(best, plant, stage, defaults);
            }
        }

        // Could not fit the window/infiltration within the standard flows — report the largest considered.
        warning = $"{plant.Label}: no standard emitter flow keeps the run time within the {windowH:0.#} h " +
                  $"window and the emission rate within the soil's {infiltration:0.#} mm/h infiltration " +
                  $"at {stage.Name.ToLowerInvariant()} - consider more emitters or a longer window.";
        return Finish(best!, plant, stage, defaults);
    }

    private static EmitterStage Finish(EmitterStage e, IrrigationPlant plant, PlantStage stage, IrrigationDefaults defaults)
    {
        var em = defaults.Emitters;
        // The ring is canopy-scaled and at least RingMinM, but the root cap is applied last, so
        // the cap wins over the minimum.
        double ringR = Math.Min(Math.Max(em.RingCanopyFactor * stage.CanopyRadiusM, em.RingMinM),
                                em.RingRootFactorMax * stage.RootRadiusM);
        e.RingRadiusM = Math.Max(0.05, ringR);
        double minSpacing = Math.Max(0.1, em.RingMinSpacingM);
        // Emitter layout: the centred ring first, then rings alternating outward and inward;
        // odd rings are rotated by half a step.
        double spacing = minSpacing;
        double maxCover = Math.Max(e.RingRadiusM, stage.RootRadiusM);
        int count = e.Emitters;
        int k = 0;
        while (count > 0)
        {
            int step = (k + 1) / 2;
            // Ring radii run ring, +1·spacing, −1·spacing, +2·spacing, … for k = 0, 1, 2, 3, ….
            double r = e.RingRadiusM + (k % 2 == 1 ? step : -step) * spacing;
            // The k = 0 ring is always used. Rings under 0.15 m or beyond maxCover are skipped.
            // From k = 40 any radius is accepted and takes all remaining emitters, so the loop
            // always ends.
            if (k <= 0 || ((r >= 0.15 && r <= maxCover) || k >= 40))
            {
                // Example: r 0.5 m at 0.3 m spacing fits floor(3.14 / 0.3) = 10 emitters, and at
                // least 1 always fits.
                int fit = Math.Max(1, (int)Math.Floor(2 * Math.PI * r / minSpacing));
                int str = k >= 40 ? count : Math.Min(count, fit);
                double off = (k % 2 == 1) ? Math.PI / str : 0.0;
                e.RingRadii.Add(r);
                for (int i = 0; i < str; i++)
                {
                    // Angles start at π/2, so the first emitter of an unrotated ring sits on the
                    // +Y side of the plant.
                    double ang = Math.PI / 2 + off + 2 * Math.PI * i / str;
                    e.Positions.Add((plant.X + r * Math.Cos(ang), plant.Y + r * Math.Sin(ang)));
                }
                count -= str;
            }
            k += 1;
        }
        return e;
    }
}
