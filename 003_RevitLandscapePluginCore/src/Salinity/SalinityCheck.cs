using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Project;

namespace RevitLandscapePlugin.Core.Salinity
{
    /// <summary>
    /// One line of the predicted-versus-measured comparison. Negative verdict means the model
    /// over-predicted (measured below P10), positive under-predicted (measured above P90);
    /// zero is inside the band.
    /// </summary>
    public sealed class SalinityCheck
    {
        public int Verdict
        {
            get
            {
                // A measurement exactly on P10 or P90 counts as inside the band.
                if (Measured > P90)
                {
                    return 1;
                }

                return Measured < P10 ? -1 : 0;
            }
        }

        public ProjectZone? Zone { get; set; }
        public SalinityPrediction? Prediction { get; set; }
        public FarmMeasurement? Test { get; set; }
        public double YearsAfter { get; set; }
        public double Measured { get; set; }
        public double P10 { get; set; }
        public double P50 { get; set; }
        public double P90 { get; set; }
    }
}
