using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RevitLandscapePlugin.Core.Management
{
    // Green ramp of the crop-health map. A field with one service value must still read as a surface,
    // so the scale is stretched over the span the fields actually use, down to a minimum span.
    public static class CropHealthScale
    {
        public const double MinimumSpan = 0.2;

        /// <summary>
        /// Five steps from light to dark; Step returns 0..4.
        /// </summary>
        public static readonly IReadOnlyList<string> Ramp = new[] { "#eef5d6", "#c5e1a5", "#8bc34a", "#4c9a2a", "#1f6b2a" };

        /// Lowest and highest service value of the fields, stretched to the minimum span around their
        /// middle when they are closer together; null when there is nothing to colour.
        public static (double low, double high)? Range(IEnumerable<double> values)
        {
            // Listed once because Min and Max each enumerate it.
            var vs = values.ToList();
            if (vs.Count == 0) return null;
            double low = vs.Min(), high = vs.Max();
            // Values all at 0.5, or 0.45 and 0.55, both become 0.4..0.6.
            if (high - low < MinimumSpan)
            {
                double middle = (low + high) / 2;
                low = middle - MinimumSpan / 2;
                high = middle + MinimumSpan / 2;
            }
            // The span is always at least MinimumSpan, so Step never divides by zero.
            return (low, high);
        }

        /// Step of the ramp a value falls in.
        public static int Step(double value, (double low, double high) range) =>
            Math.Max(0, Math.Min(Ramp.Count - 1, (int)Math.Floor((value - range.low) / (range.high - range.low) * Ramp.Count)));

        public static string Format(double value)
        {
            string s = value.ToString("0.00", CultureInfo.InvariantCulture);
            // Small negatives such as -0.001 round to "-0.00" and are shown as "0.00".
            return s == "-0.00" ? "0.00" : s;
        }

        /// The "yyyy-MM" months of the treatment dates, sorted; rows without a usable date are left out.
        public static List<string> Months(IEnumerable<string?> dates) =>
            dates.Where(d => d != null && d.Length >= 7).Select(d => d.Substring(0, 7)).Distinct()
                .OrderBy(m => m, StringComparer.Ordinal).ToList();
    }
}
