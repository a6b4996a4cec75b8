using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Water;

namespace RevitLandscapePlugin.Core.Crops
{
    /// <summary>
    /// The FAO-33 water-use arithmetic, written so a person can follow it by hand in under a minute.
    ///
    ///   water needed   = crop coefficient (Kc) × reference evapotranspiration (Et0)  → crop ET
    ///   rain counted   = 0.6 × rain − 10 up to 75 mm, 0.8 × rain − 25 above          → effective rain
    ///   pumped         = (crop ET − effective rain) × area ÷ delivery share
    ///
    /// The rest are multipliers:
    ///   LeachingFraction  FAO-29. Extra water pumped to wash salt below the roots:
    ///                     ECw ÷ (5 × threshold ECe − ECw), capped at half the applied water.
    ///   SaltFactor        Maas and Hoffmann relative yield  Ys = 1 − b·(ECe − a)/100.
    ///   WaterFactor       rain-fed crop: the yield arrives in proportion to how much of the
    ///                     crop need the rain covers.
    ///   Efficiency        sprinkler 0.75, furrow 0.6, none 0, anything else 0.9.
    ///
    /// The estimate is enough to size the economics, not to certify a business plan.
    /// </summary>
    public static class CropModel
    {
        /// <summary>
        /// Share of applied water that the chosen method puts where the plant can use it.
        /// </summary>
        public static double Efficiency(string method)
        {
            // Any method not listed, including null or a different letter case, gets 0.9.
            switch (method)
            {
                case "sprinkler": return 0.75;
                case "furrow": return 0.6;
                case "none": return 0.0;
                default: return 0.9;
            }
        }

        /// <summary>
        /// Crop coefficient on the nth day the crop is in the field (0-based), from the FAO-33
        /// four-stage curve. Zero when the day is outside the season altogether.
        /// </summary>
        public static double KcOnDay(CropProfile c, int day)
        {
            var s = c.StageDays;
            if (s == null)
            {
                return c.KcMid;
            }

            // An annual's StageDays needs at least four entries: initial, development, mid-season
            // and late.
            int ini = s[0], dev = s[1], mid = s[2], late = s[3];

            // Past the last stage the Kc is zero, so a zero-length stage can never reach its
            // division below.
            if (day < 0 || day >= ini + dev + mid + late)
            {
                return 0;
            }

            if (day < ini)
            {
                return c.KcIni;
            }

            if (day < ini + dev)
            {
                // The +0.5 takes the middle of the day. With ini 10 and dev 20, day 10 sits 0.5/20
                // of the way from KcIni to KcMid.
                return c.KcIni + (c.KcMid - c.KcIni) * (day - ini + 0.5) / dev;
            }

            if (day < ini + dev + mid)
            {
                return c.KcMid;
            }

            // Falls from KcMid to KcEnd over the late stage, again at mid-day.
            return c.KcMid + (c.KcEnd - c.KcMid) * (day - ini - dev - mid + 0.5) / late;
        }

        /// <summary>
        /// Kc for a whole month of a perennial, shifting the Northern Hemisphere curve by six
        /// months for a site south of the equator.
        /// </summary>
        public static double PerennialKc(CropProfile c, int month, bool south)
        {
            // Month must be 1 to 12, and MonthlyKc needs twelve entries. South of the equator,
            // March (index 2) reads index 8, September's value.
            return c.MonthlyKc[((month - 1) + (south ? 6 : 0)) % 12];
        }

        /// <summary>
        /// Rain that counts towards the crop, in millimetres per month — the FAO-33 depth formula.
        /// </summary>
        public static double EffectiveRain(double rainMm)
        {
            // Both branches give 35 mm at 75 mm of rain, so the curve has no jump. Below about
            // 16.7 mm nothing counts.
            return rainMm <= 75 ? Math.Max(0, 0.6 * rainMm - 10) : 0.8 * rainMm - 25;
        }

        /// <summary>
        /// Extra water to pump to wash the salt below the roots, as a fraction of the applied water.
        /// </summary>
        public static double LeachingRequirement(double ecw, double threshold)
        {
            if (ecw <= 0 || threshold <= 0)
            {
                return 0;
            }

            double denom = 5 * threshold - ecw;
            // When ECw reaches five times the threshold the denominator is zero or negative, and
            // the full 0.5 cap applies. ECw 1.2 with threshold 2 gives 1.2 ÷ 8.8 ≈ 0.14.
            return denom <= 0 ? 0.5 : Math.Min(0.5, ecw / denom);
        }

        /// <summary>
        /// Yield factor for the root-zone salt, along the Maas and Hoffmann line.
        /// </summary>
        public static double SaltFactor(CropProfile c, double ece)
        {
            // Threshold 1.7, slope 12 and ECe 3.7 give 1 − 12 × 2 ÷ 100 = 0.76. The floor at zero
            // keeps very salty soil from giving a negative yield.
            return ece <= c.SaltThreshold ? 1 : Math.Max(0, 1 - c.SaltSlope * (ece - c.SaltThreshold) / 100.0);
        }

        /// <summary>
        /// One season sown in the given year. et0MmPerDay and rainMm are read by calendar month and
        /// need twelve entries each.
        /// </summary>
        public static CropSeasonResult Season(CropInput input, IReadOnlyList<double> et0MmPerDay, IReadOnlyList<double> rainMm, int year)
        {
            var set = input.Crop ?? throw new ArgumentException("No crop.");
            var s = new CropSeasonResult { Efficiency = Efficiency(input.Irrigation) };

            // Keyed by year and month because an annual's season can run past December into the
            // next year.
            var months = new Dictionary<(int, int), CropMonth>();
            CropMonth MonthOf(DateTime z)
            {
                if (!months.TryGetValue((z.Year, z.Month), out var m))
                {
                    m = new CropMonth { Year = z.Year, Month = z.Month };
                    months[(z.Year, z.Month)] = m;
                }

                return m;
            }

            DateTime start, end;
            if (set.Kind == CropKind.Perennial)
            {
                // A perennial is in the field the whole calendar year.
                start = new DateTime(year, 1, 1);
                end = new DateTime(year, 12, 31);
            }
            else
            {
                // A sowing month of zero or less falls back to the crop's default. Either value is
                // then clamped to 1 to 12.
                int month = Math.Max(1, Math.Min(12, input.SowingMonth > 0 ? input.SowingMonth : set.SowingMonth));
                // A day of 0 becomes the 1st, and the 31st in February becomes the month's last
                // day.
                int day = Math.Max(1, Math.Min(DateTime.DaysInMonth(year, month), input.SowingDay));
                start = new DateTime(year, month, day);
                // SeasonDays counts the sowing day, so 120 days end on start + 119. Zero or less
                // gives a season with no months.
                end = start.AddDays(set.SeasonDays - 1);
            }

            s.Sowing = start;
            s.Harvest = end;

            for (var d = start; d <= end; d = d.AddDays(1))
            {
                double kc = set.Kind == CropKind.Perennial
                    ? PerennialKc(set, d.Month, input.SouthernHemisphere)
                    : KcOnDay(set, (d - start).Days);

                double et0 = et0MmPerDay[d.Month - 1];
                var mm = MonthOf(d);
                mm.Days++;
                // Daily Kc is summed here and turned into the month's average below, so Kc × Days
                // gives back the sum.
                mm.Kc += kc;
                mm.Et0Mm += et0;
                mm.EtcMm += kc * et0;
            }

            // Rain, prorated by the days of each month that fall inside the season.
            foreach (var mm in months.Values.OrderBy(x => x.Year).ThenBy(x => x.Month))
            {
                double share = mm.Days / (double)DateTime.DaysInMonth(mm.Year, mm.Month);
                mm.Kc /= Math.Max(1, mm.Days);
                mm.RainMm = rainMm[mm.Month - 1] * share;
                // The FAO formula is applied to the whole month's rain before prorating, because
                // its −10 and −25 offsets are not proportional. The cap at EtcMm keeps counted
                // rain from exceeding the crop's use.
                mm.EffectiveRainMm = Math.Min(mm.EtcMm, EffectiveRain(rainMm[mm.Month - 1]) * share);
                mm.NetIrrigationMm = Math.Max(0, mm.EtcMm - mm.EffectiveRainMm);
                s.Months.Add(mm);
            }

            double ece = input.WaterEc ?? 0;

            // Irrigated with salty water, the root zone reaches 1.5 times the water's EC.
            s.RootZoneEce = Math.Max(input.SoilEce ?? 0, s.Efficiency > 0 && ece > 0 ? 1.5 * ece : 0);
            s.SaltFactor = SaltFactor(set, s.RootZoneEce);

            // Without irrigation no water is pumped. GrossM3 and LeachingFraction stay unset and
            // only WaterFactor is worked out.
            if (s.Efficiency > 0)
            {
                s.LeachingFraction = LeachingRequirement(ece, set.SaltThreshold);
                // mm × m² ÷ 1000 gives m³: 10 mm on 2000 m² is 20 m³.
                double liters = input.AreaM2 / 1000.0;
                foreach (var mm in s.Months)
                {
                    mm.GrossM3 = (mm.NetIrrigationMm / WaterNeedAnalyzer.DeliveryShare(s.Efficiency, s.LeachingFraction)) * liters;
                }

                double extra = s.Efficiency / WaterNeedAnalyzer.DeliveryShare(s.Efficiency, s.LeachingFraction) - 1;
                // Extra water under 5 percent gets no note.
                if (extra > 0.05)
                {
                    s.Notes.Add($"Salty water ({ece:0.#} dS/m): {extra:P0} extra water to wash the salt below the roots.");
                }
            }
            else
            {
                // With no crop water use, rain counts as full cover. Otherwise the factor stays
                // within 0 to 1.
                s.WaterFactor = s.EtcMm <= 0 ? 1 : Math.Max(0, Math.Min(1, s.EffectiveRainMm / s.EtcMm));
                s.Notes.Add($"Rain-fed: the rain covers {s.WaterFactor:P0} of the crop's water use this season.");
            }

            // The 0.999 margin keeps rounding-level losses out of the notes.
            if (s.SaltFactor < 0.999)
            {
                s.Notes.Add($"Root-zone salinity {s.RootZoneEce:0.#} dS/m is above the crop's tolerance ({set.SaltThreshold:0.#}): {1 - s.SaltFactor:P0} of the yield lost.");
            }

            if (set.SaltEstimated)
            {
                s.Notes.Add("This crop's salt tolerance is an estimate (not in the FAO-29 table).");
            }

            double ha = input.AreaM2 / 10000.0;
            // 8 t/ha on 0.5 ha with a salt factor of 0.76 gives 3.04 t before the water factor.
            s.YieldT = (input.YieldTPerHa ?? set.YieldTPerHa) * ha * s.SaltFactor * s.WaterFactor;
            s.NitrogenKg = s.YieldT * set.NPerT;
            s.PhosphateKg = s.YieldT * set.P2O5PerT;
            s.PotashKg = s.YieldT * set.K2OPerT;

            double rows = input.RowSpacingM > 0 ? input.RowSpacingM : set.RowSpacingM;
            double line = input.InRowSpacingM > 0 ? input.InRowSpacingM : set.InRowSpacingM;
            // Only row crops get a plant count. Rows 0.75 m apart with 0.25 m in the row on 1000
            // m² give about 5333 plants.
            s.Plants = set.Kind == CropKind.Row && rows > 0 && line > 0 ? input.AreaM2 / (rows * line) : 0;
            return s;
        }

        /// <summary>
        /// The growth stage a given date falls in — for the ribbon and the crop schedule.
        /// </summary>
        public static string StageOn(CropProfile c, DateTime sowing, DateTime date)
        {
            if (c.Kind == CropKind.Perennial)
            {
                return "Growing all year";
            }

            int day = (date - sowing).Days;
            var s = c.StageDays;
            if (day < 0)
            {
                return "Not sown yet";
            }

            // Unlike KcOnDay, this reads StageDays without a null check, so an annual needs stage
            // data here.
            if (day < s[0])
            {
                return "Initial";
            }

            if (day < s[0] + s[1])
            {
                return "Development";
            }

            if (day < s[0] + s[1] + s[2])
            {
                return "Mid-season";
            }

            if (day < c.SeasonDays)
            {
                return "Late season";
            }

            return "Harvested";
        }

        /// <summary>
        /// Height the crop has grown by a date. A straight climb through the development stage is
        /// enough to draw the vegetation in the model.
        /// </summary>
        public static double HeightOn(CropProfile c, DateTime sowing, DateTime date, bool south = false)
        {
            if (c.Kind == CropKind.Perennial)
            {
                // Height follows the month's Kc against KcMid. Kc 0.6 with KcMid 0.9 gives
                // two-thirds of MaxHeightM, and a month above KcMid draws taller than MaxHeightM.
                // The 0.01 floor prevents division by a zero KcMid.
                return c.MaxHeightM * PerennialKc(c, date.Month, south) / Math.Max(0.01, c.KcMid);
            }

            int day = (date - sowing).Days;
            var s = c.StageDays;
            if (day < 0 || day >= c.SeasonDays)
            {
                return 0;
            }

            if (day < s[0])
            {
                return c.MaxHeightM * 0.1;
            }

            if (day < s[0] + s[1])
            {
                // Climbs from 10 to 100 percent across development. With a zero-length development
                // stage this branch is never reached.
                return c.MaxHeightM * (0.1 + 0.9 * (day - s[0]) / s[1]);
            }

            return c.MaxHeightM;
        }
    }
}
