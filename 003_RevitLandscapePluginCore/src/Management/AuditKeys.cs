namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>
    /// The records a farm can choose to keep for its audits, by stable key. These strings are
    /// saved in ManagementSettings.Audits, so renaming one orphans every saved choice.
    /// </summary>
    public static class AuditKeys
    {
        public const string QRCode = "qr_code";
        public const string NewObservation = "new_observation";
        public const string NewInput = "new_input";
        public const string NewLandClearing = "new_land_clearing";
        public const string NewIrrigationInspection = "new_irrigation_inspection";
        public const string NewWaterTest = "new_water_test";
        public const string NewSoilTest = "new_soil_test";
        public const string NewJournalEntry = "new_journal_entry";
        public const string NewHarvest = "new_harvest";
        public const string NewHarvestLot = "new_harvest_lot";
        public const string NewPalletLoading = "new_pallet_loading";
        public const string NewPalletTest = "new_pallet_test";
        public const string NewShipment = "new_shipment";
    }
}
