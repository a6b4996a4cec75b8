using System;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>Ein Vorrats-Posten eines Artikels (Charge aus der Warenwirtschaft).</summary>
    public sealed class StockLot
    {
        public string LotNo { get; set; }
        public double Quantity { get; set; }     // verbleibender Bestand in der Grundeinheit
        /// <summary>
        /// Null when the lot has no recorded expiry date.
        /// </summary>
        public DateTime? Expiry { get; set; }
        public double? UnitCost { get; set; }    // EK/Einheit, falls aus dem Lieferanteneintrag bekannt
    }

    /// <summary>Eine Zeile im <b>Heute</b>-Panel: fällig, überfällig, unterschritten.</summary>
    public sealed class TodayItem
    {
        /// <summary>
        /// Free text rather than an enum, so a new kind needs no type change.
        /// </summary>
        public string Kind { get; set; }         // „Maßnahme überfällig" | „Arbeitstag unvollständig" | „Minimum unterschritten" | …
        public int Severity { get; set; }        // 0 = Info, 1 = Warnung
        public string Title { get; set; }
        public string Detail { get; set; }
        /// <summary>
        /// Which id this holds depends on Kind.
        /// </summary>
        public string RefId { get; set; }        // FieldId/ArticleId für die Aktion
    }
}
