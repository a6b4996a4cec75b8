namespace RevitLandscapePlugin.Services
{
    // Mode switch: the windows call services the same way in both modes; the host decides where plants and the climate schedule come from.
    public sealed class HostPlant
    {
        public int Id { get; set; }
        public string Label { get; set; }
        public string SpeciesId { get; set; }
        public string ZoneId { get; set; }
        public string ZoneName { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        // Age in years now; AgeAt adds the analysis year offset.
        public double PlantedYearsAgo { get; set; }
        public bool IsArea { get; set; }

        /// <summary>
        /// For example, a plant put in 3 years ago at offset 5 is 8 years old.
        /// </summary>
        public double AgeAt(double yearOffset) => PlantedYearsAgo + yearOffset;
    }

    public static class WelroViaHost
    {
        /// <summary>
        /// Null until the host assigns it.
        /// </summary>
        public static IWelroViaHost Current { get; set; }
    }
}
