using System.Collections.Generic;
using RevitLandscapePlugin.Core.Light;

namespace RevitLandscapePlugin.Core.Solar
{
    public sealed class UnderShadedResult
    {
        public UnderShadedResult(
            int instanceId,
            double receivedSunHours,
            double requiredSunHours,
            double totalDaylightSamplesHours,
            List<int> shadedByInstanceIds,
            double receivedDliMolPerM2Day,
            double requiredDliMolPerM2Day,
            double maxSunHoursPerDay = 0,
            double dappledHours = 0,
            double pctSun = 0,
            double afternoonSunHours = 0,
            double paclPercent = 0,
            LightVerdict verdict = LightVerdict.NotApplicable,
            string verdictReason = "")
        {
            InstanceId = instanceId;
            ReceivedSunHours = receivedSunHours;
            RequiredSunHours = requiredSunHours;
            TotalDaylightSamplesHours = totalDaylightSamplesHours;
            // The list is kept as passed, not copied. When it comes from Analyze, its order comes
            // from a HashSet and means nothing.
            ShadedByInstanceIds = shadedByInstanceIds;
            ReceivedDliMolPerM2Day = receivedDliMolPerM2Day;
            RequiredDliMolPerM2Day = requiredDliMolPerM2Day;
            MaxSunHoursPerDay = maxSunHoursPerDay;
            DappledHours = dappledHours;
            PctSun = pctSun;
            AfternoonSunHours = afternoonSunHours;
            PaclPercent = paclPercent;
            Verdict = verdict;
            VerdictReason = verdictReason;
        }

        // Structured light-suitability metrics; all zero/NotApplicable when produced by
        // ShadowAnalyzer.Analyze.
        public double DappledHours { get; }
        public double PctSun { get; }
        public double AfternoonSunHours { get; }
        public double PaclPercent { get; }
        public LightVerdict Verdict { get; }
        public string VerdictReason { get; }

        public int InstanceId { get; }

        /// <summary>Estimated hours per day of direct sun this instance actually receives (base not in shadow).</summary>
        public double ReceivedSunHours { get; }

        /// <summary>Species target: minimum hours of direct sun per day for healthy growth.</summary>
        public double RequiredSunHours { get; }

        /// <summary>Species target cap: maximum hours of direct sun per day (0 = no cap).</summary>
        public double MaxSunHoursPerDay { get; }

        /// <summary>True if this instance is estimated to receive MORE than its cap.</summary>
        public bool IsOverExposed => MaxSunHoursPerDay > 0 && ReceivedSunHours > MaxSunHoursPerDay;

        /// <summary>Total usable-daylight sample time for the analysed day (denominator for ratios).</summary>
        public double TotalDaylightSamplesHours { get; }

        /// <summary>IDs of other instances whose foliage shadow fell on this one during at least one sampled step.</summary>
        public List<int> ShadedByInstanceIds { get; }

        /// <summary>Estimated daily light integral (mol/m²/day) received at the instance's base, integrated over the sampled steps.</summary>
        public double ReceivedDliMolPerM2Day { get; }

        /// <summary>Minimum daily light integral for the instance's light requirement.</summary>
        public double RequiredDliMolPerM2Day { get; }

        /// <summary>
        /// Strict comparison: receiving exactly the required hours is not under-shaded, but 5.5 h
        /// against 6 h is.
        /// </summary>
        public bool IsUnderShaded => ReceivedSunHours < RequiredSunHours;

        /// <summary>
        /// True if the received daily light integral falls below the light-requirement threshold.
        /// </summary>
        public bool IsLightDeficientByDli => ReceivedDliMolPerM2Day < RequiredDliMolPerM2Day;

        /// <summary>
        /// Derived, not stored. For example, 8 h of samples with 5.5 h received gives 2.5 h shaded
        /// and a SunFraction of 0.6875.
        /// </summary>
        public double ShadedHours => TotalDaylightSamplesHours - ReceivedSunHours;
        /// <summary>
        /// With no usable samples (polar night, or a sun that never passes 10°) this reads 1.0
        /// instead of dividing by zero.
        /// </summary>
        public double SunFraction => TotalDaylightSamplesHours > 0 ? ReceivedSunHours / TotalDaylightSamplesHours : 1.0;

        /// <summary>
        /// The light problem in one word. With no usable daylight samples nothing can be judged
        /// (NoData). Over-exposure is checked before the three under-light signals.
        /// </summary>
        public UnderShadedIssue Issue =>
            TotalDaylightSamplesHours <= 0 ? UnderShadedIssue.NoData
            : IsOverExposed ? UnderShadedIssue.OverExposed
            : IsUnderShaded || IsLightDeficientByDli || Verdict == LightVerdict.Unsuitable ? UnderShadedIssue.UnderShaded
            : UnderShadedIssue.None;
    }

    /// <summary>What, if anything, is wrong with a plant's light.</summary>
    public enum UnderShadedIssue
    {
        NoData,
        None,
        UnderShaded,
        OverExposed,
    }
}
