namespace RevitLandscapePlugin.Core.Nutrient
{
    /// <summary>One nutrient's state: its status and the reason for it.</summary>
    public sealed class MineralAssessment
    {
        /// <summary>
        /// All three values are fixed at construction and are not checked, so null is stored as
        /// given.
        /// </summary>
        public MineralAssessment(string nutrient, MineralStatus status, string reason)
        {
            Nutrient = nutrient;
            Status = status;
            Reason = reason;
        }

        public string Nutrient { get; }
        public MineralStatus Status { get; }
        public string Reason { get; }
    }
}
