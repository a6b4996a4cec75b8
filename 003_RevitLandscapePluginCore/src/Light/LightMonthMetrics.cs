namespace RevitLandscapePlugin.Core.Light
{
    /// <summary>Light metrics for one point in one typical day of a month (per-day ~ monthly mean).</summary>
    public sealed class LightMonthMetrics
    {
        public double SunHours { get; set; }
        public double DappledHours { get; set; }
        /// <summary>
        /// Hours weighted by combined roof and crown transmittance, so partial shade counts
        /// fractionally.
        /// </summary>
        public double SunHoursWeighted { get; set; }
        public double PossibleHours { get; set; }
        public double PctSun { get; set; }
        public double AfternoonSunHours { get; set; }
        public double DliMolPerM2Day { get; set; }
        public double DliOpenMolPerM2Day { get; set; }
        /// <summary>
        /// Percent of open-sky PAR reaching the point; zero in a month with no qualifying daylight.
        /// </summary>
        public double PaclPercent { get; set; }
        /// <summary>Month-level diffuse-sky mean transmittance Ts (the DLI diffuse term uses Ts * Rd).</summary>
        public double SkyTransmittance { get; set; }
    }
}
