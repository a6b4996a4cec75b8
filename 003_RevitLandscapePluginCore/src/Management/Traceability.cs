using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Production;
using RevitLandscapePlugin.Core.Project;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>One treatment that went on a lot before harvest, in plain words.</summary>
    public sealed class TraceTreatment
    {
        public string Date { get; set; }
        public string Product { get; set; }
        public string ActiveIngredient { get; set; }
        public int DaysBeforeHarvest { get; set; }
    }

    /// <summary>What one lot is: where, what, when, and what went on it before harvest.</summary>
    public sealed class TraceLot
    {
        public string Lot { get; set; }
        public string Farm { get; set; }
        public string Crop { get; set; }
        public string FirstHarvest { get; set; }
        public string LastHarvest { get; set; }
        public double QuantityKg { get; set; }
        public List<string> Zones { get; set; } = new List<string>();
        public List<TraceTreatment> Treatments { get; set; } = new List<TraceTreatment>();
    }

    /// <summary>Lot → plants → treatments in one query. Read-only; the history is never changed.</summary>
    public static class Traceability
    {
        private const int DaysBack = 365;

        /// <summary>
        /// Lot numbers with the newest harvest first, trimmed, each listed once whatever its case.
        /// Dates are compared as text, and harvests with a blank lot are skipped. A null input
        /// gives an empty list.
        /// </summary>
        public static List<string> Lots(IEnumerable<HarvestRecord> harvests)
        {
            return (harvests ?? Enumerable.Empty<HarvestRecord>())
                .Where(h => !string.IsNullOrWhiteSpace(h.LotNo))
                .OrderByDescending(h => h.Date, StringComparer.Ordinal)
                .Select(h => h.LotNo.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>The whole story of one lot, or null if the lot is unknown.</summary>
        public static TraceLot Build(WelroViaProject p, string lot, Func<string, PlantSpeciesData> species)
        {
            var management = p.Management ?? new ManagementData();
            // A harvest matches the lot after trimming and ignoring case. Harvests whose date does
            // not parse are dropped, so the result is sorted by real day.
            var harvests = (p.Production?.Harvests ?? new List<HarvestRecord>())
                .Where(h => string.Equals(h.LotNo?.Trim(), lot?.Trim(), StringComparison.OrdinalIgnoreCase))
                .Select(h => (Harvest: h, Day: ManagementDates.Parse(h.Date)))
                .Where(x => x.Day.HasValue)
                .OrderBy(x => x.Day.Value)
                .ToList();
            // Unknown lots and lots with only undated harvests both return null.
            if (harvests.Count == 0) return null;

            // Plant ids must be unique, or ToDictionary throws.
            var plantZone = p.Plants.ToDictionary(x => x.Id, x => MeasuredData.ZoneOf(x, p.Zones));
            string ZoneOf(HarvestRecord h)
            {
                // A zone on the harvest itself wins over the zone of its plant.
                if (!string.IsNullOrEmpty(h.ZoneId)) return h.ZoneId;
                return h.InstanceId.HasValue && plantZone.TryGetValue(h.InstanceId.Value, out var z) ? z : null;
            }
            // An empty list means no zone is known. The crop and treatment filters below then
            // apply to every zone.
            var zoneIds = harvests.Select(x => ZoneOf(x.Harvest)).Where(z => z != null).Distinct().ToList();

            // Harvests are sorted by day, so the first and last entries bound the lot.
            var first = harvests[0].Day.Value;
            var last = harvests[harvests.Count - 1].Day.Value;
            // Only harvests in kg count toward the quantity, and a missing unit counts as kg.
            // Other units are left out, not converted. A zone id with no matching zone shows as
            // the id.
            var result = new TraceLot
            {
                Lot = lot.Trim(),
                Farm = p.Name,
                FirstHarvest = ManagementDates.Of(first),
                LastHarvest = ManagementDates.Of(last),
                QuantityKg = harvests.Where(x => string.Equals(x.Harvest.Unit ?? "kg", "kg", StringComparison.OrdinalIgnoreCase))
                                     .Sum(x => x.Harvest.Quantity),
                Zones = zoneIds.Select(id => p.Zones.FirstOrDefault(z => z.Id == id)?.Name ?? id).ToList()
            };

            // The crop: what is in those zones, by species (the part the owner reads).
            var speciesId = p.Plants.Where(x => x.Status != "remove"
                        && (zoneIds.Count == 0 || zoneIds.Contains(plantZone[x.Id])))
                .GroupBy(x => x.SpeciesId)
                .OrderByDescending(g => g.Count())
                .FirstOrDefault();
            // With no matching plants, the crop falls back to the product id of the earliest
            // harvest. When counts tie, the species met first wins, because the sort is stable.
            result.Crop = speciesId == null
                ? harvests[0].Harvest.ProductId
                : species(speciesId.Key)?.CommonName ?? speciesId.Key;

            // The treatments that could still be in the food: in the zone, in the year
            // before the FIRST harvest, protective, dated on or before the last harvest.
            foreach (var tr in management.Treatments)
            {
                var day = ManagementDates.Parse(tr.Date);
                // A treatment is kept if it falls on or before the last harvest and at most 365
                // days before the first. One applied 400 days before is dropped. One applied
                // between the first and last harvest is kept with a negative DaysBeforeHarvest.
                if (!day.HasValue || day.Value > last) continue;
                if ((first - day.Value).TotalDays > DaysBack) continue;
                // A treatment with no zones, or a lot with no known zones, matches everything.
                if (tr.ZoneIds.Count > 0 && zoneIds.Count > 0 && !tr.ZoneIds.Any(zoneIds.Contains)) continue;
                foreach (var line in tr.Products)
                {
                    var item = management.Item(line.ItemId);
                    // The category must be exactly "plant_protection". Unknown items are skipped.
                    if (item == null || item.Category != "plant_protection") continue; // nutrients aren't residues
                    result.Treatments.Add(new TraceTreatment
                    {
                        Date = ManagementDates.Of(day.Value),
                        Product = item.Name,
                        ActiveIngredient = item.ActiveIngredient,
                        DaysBeforeHarvest = (int)(first - day.Value).TotalDays
                    });
                }
            }
            // This sorts on the formatted date text, not on the day.
            result.Treatments = result.Treatments.OrderByDescending(t => t.Date, StringComparer.Ordinal).ToList();
            return result;
        }

        /// <summary>Treatments this lot would have needed to be clear of before harvest
        /// (PHI) — an observation on traceability, never a claim about any outcome.</summary>
        public static List<string> TooClose(WelroViaProject p, TraceLot lot)
        {
            var management = p.Management ?? new ManagementData();
            // Entries with negative days are skipped. The product is matched to the first
            // inventory item of the same exact name, and items without a PHI are never listed.
            // Example: PHI 14, applied 10 days before → "Name (date): 10".
            return lot.Treatments
                .Where(t => t.DaysBeforeHarvest >= 0
                    && management.Inventory.FirstOrDefault(i => i.Name == t.Product)?.PhiDays is int phi
                    && phi > t.DaysBeforeHarvest)
                .Select(t => $"{t.Product} ({t.Date}): {t.DaysBeforeHarvest}")
                .ToList();
        }

        /// <summary>Print-ready A4 QR labels for a lot — twelve per sheet, for the boxes or
        /// cartons. Each label shows the given QR image (PNG, base64), the farm, the crop,
        /// the lot and its first harvest date.</summary>
        public static string LabelsHtml(TraceLot lot, string url, string qrPngBase64,
            Func<string, string> t = null, bool rtl = false, string lang = "en")
        {
            // With no translator, the English labels are printed as they are.
            t = t ?? (x => x);
            string E(string s) => System.Net.WebUtility.HtmlEncode(s ?? string.Empty);
            var sb = new System.Text.StringBuilder(
                "<!doctype html><html lang=\"" + E(lang) + "\" dir=\"" + (rtl ? "rtl" : "ltr") +
                "\"><head><meta charset=\"utf-8\"><title>" + E(t("Lot")) + " " + E(lot.Lot) + "</title><style>");
            sb.Append("@page{size:A4;margin:8mm}body{margin:0;font:12px/1.35 'Segoe UI',Tahoma,Arial,sans-serif;color:#111}"
                    + ".grid{display:grid;grid-template-columns:repeat(3,1fr);gap:4mm}.label{border:1px dashed #999;padding:3mm;text-align:center;page-break-inside:avoid}"
                    + ".label img{width:42mm;height:42mm;display:block;margin:0 auto 2mm}b{font-size:13px}.muted{color:#444;font-size:10.5px}");
            sb.Append("</style></head><body><div class=\"grid\">");
            // Twelve labels in three grid columns make four rows.
            for (int i = 0; i < 12; i++)
            {
                sb.Append("<div class=\"label\"><img alt=\"QR\" src=\"data:image/png;base64," + qrPngBase64 + "\">"
                        + "<b>" + E(lot.Farm) + "</b>"
                        + "<div>" + E(lot.Crop) + "</div>"
                        + "<div>" + E(t("Lot")) + " <bdi dir=\"ltr\">" + E(lot.Lot) + "</bdi> · <bdi dir=\"ltr\">" + E(lot.FirstHarvest) + "</bdi></div>"
                        + "</div>");
            }
            sb.Append("</div></body></html>");
            return sb.ToString();
        }
    }
}
