namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>Eine Lohnzeile aus den Listen des Leistungslohns (Stunden / Stückkg).</summary>
    public sealed class PayLine
    {
        public string Date { get; set; }
        public double Hours { get; set; }          // Stundenlohn-Zeit
        public double Kg { get; set; }             // erkannte Stückkg
        public double PieceAmount { get; set; }    // € aus Stückkg × Preis (Stunden bleiben 0)
        public double DailyAmount { get; set; }    // Tageszuschuß-Anteil
        public double TopUp { get; set; }
        /// <summary>
        /// Hours and Kg are not added; e.g. 40 piece + 5 daily + 2.5 top-up = 47.5.
        /// </summary>
        public double Total => PieceAmount + DailyAmount + TopUp;
    }
}
