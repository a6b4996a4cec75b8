using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace RevitLandscapePlugin.Core.Production
{
    /// <summary>
    /// Which end of each range a scenario chooses. The scenario is worker-owned:
    /// it picks values from the ranges, it does not rewrite the library.
    /// </summary>
    public sealed class ProductionScenario
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Uses the typical end of each range unless set; Defaults sets Min, Typ and Max
        /// explicitly.
        /// </summary>
        public RangePick Pick { get; set; } = RangePick.Typ;

        /// <summary>
        /// Override the management system for every plant this scenario covers.
        /// null keeps each plant's own system.
        /// </summary>
        public string SystemOverride { get; set; }

        /// <summary>
        /// Manage every plant to this level. null leaves each plant's own
        /// system untouched.
        /// </summary>
        public string ManagementLevel { get; set; }

        /// <summary>
        /// Regular irrigation deficit applied every year, 0-1.
        /// </summary>
        public double IrrigationDeficit { get; set; }

        /// <summary>0 = no forced dry years; 1 = every year; 5 = one year in five.</summary>
        public int DryYearEvery { get; set; }

        /// <summary>
        /// Whether high bearing amplitude is applied at all. Turn it off to ask
        /// "what would this look like without the alternate-bearing swing".
        /// </summary>
        public bool AlternateBearing { get; set; } = true;

        /// <summary>Supply factor applied in a forced dry year.</summary>
        public double DryYearSupplyFactor { get; set; } = 0.6;

        /// <summary>instance id -> cultivar to substitute for this scenario.</summary>
        public Dictionary<string, string> CultivarSwap { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// product id -> price for this scenario, overriding the worker's
        /// record.
        /// </summary>
        public List<ProductPrice> Prices { get; set; } = new List<ProductPrice>();

        /// <summary>
        /// Builds new objects on every call, so edits to one project's scenarios never reach
        /// another's. Ids "pessimistic", "typical" and "optimistic" take the Min, Typ and Max ends,
        /// and everything else keeps the property defaults.
        /// </summary>
        public static List<ProductionScenario> Defaults()
        {
            return new List<ProductionScenario>
            {
                new ProductionScenario { Id = "pessimistic", Name = "Pessimistic",
                    Pick = RangePick.Min },
                new ProductionScenario { Id = "typical", Name = "Typical",
                    Pick = RangePick.Typ },
                new ProductionScenario { Id = "optimistic", Name = "Optimistic",
                    Pick = RangePick.Max },
            };
        }
    }

    /// <summary>The worker's own price for a product, valid from a date.</summary>
    public sealed class ProductPrice
    {
        public string ProductId { get; set; }
        /// <summary>
        /// Null means no price is set, which is distinct from a price of zero.
        /// </summary>
        public double? PricePerUnit { get; set; }
        /// <summary>
        /// Yearly change applied from the forecast start onwards, in percent —
        /// 0 holds the price flat, 3 grows it 3% a year, -5 erodes it.
        /// </summary>
        public double YearlyChangePct { get; set; }
        /// <summary>
        /// Free text; this class neither parses nor validates it.
        /// </summary>
        public string Date { get; set; }
        public string Note { get; set; }
    }

    /// <summary>
    /// A saved forecast run.
    /// </summary>
    public sealed class ForecastRecord
    {
        /// <summary>
        /// A fresh 32-hex-digit id per construction, replaced by the stored one on load when
        /// present. CreatedAt is kept as text and not parsed here.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string CreatedAt { get; set; }
        public string ScenarioId { get; set; }
        public int StartYear { get; set; }
        /// <summary>The site's kg year by year, so the page reads it back.</summary>
        public List<double> SiteKgByYear { get; set; } = new List<double>();

        /// <summary>
        /// Everything the run depended on, serialised so two forecasts can be
        /// compared input by input.
        /// </summary>
        public string InputsJson { get; set; }
        /// <summary>Hash of InputsJson, for a cheap "did it change" check.</summary>
        public string InputsHash { get; set; }
    }
}
