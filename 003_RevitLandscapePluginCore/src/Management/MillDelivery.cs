using System.Collections.Generic;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>
    /// One delivery of olives to the press. Kilograms in → oil out at a recorded yield
    /// and free acidity — the season's own yield/quality record.
    /// </summary>
    public sealed class MillDelivery
    {
        /// <summary>
        /// One record per delivery. Several harvest lots can go into a single pressing.
        /// </summary>
        public string Id { get; set; } = Worker.NewId();
        public string Date { get; set; }
        public string Mill { get; set; }
        public List<string> LotNos { get; set; } = new List<string>();
        /// <summary>
        /// The yield is OilKg divided by OliveKg: 90 kg of oil from 500 kg of olives is 18 %. It is
        /// undefined when OliveKg is zero.
        /// </summary>
        public double OliveKg { get; set; }
        public double? OilKg { get; set; }
        /// <summary>
        /// Mass and volume are recorded independently; neither is computed from the other here.
        /// </summary>
        public double? OilLitres { get; set; }

        /// <summary>Free acidity % — maps to extra-virgin / virgin grade.</summary>
        public double? AcidityPercent { get; set; }
        public double? PricePerKgOil { get; set; }
        public double? MillingFeePerKg { get; set; }
        public List<string> ZoneIds { get; set; } = new List<string>();
        public string Note { get; set; }
    }
}
