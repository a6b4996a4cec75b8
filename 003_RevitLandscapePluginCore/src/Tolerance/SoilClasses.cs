/*
 * Defines the accepted soil class keys in table order and maps free-form input and keys onto them.
 * Normalize matches text to a key, and DisplayName turns a key into a label.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Tolerance
{
    public static class SoilClasses
    {
        public const string Sand = "sand";
        public const string LoamySand = "loamy_sand";
        public const string SandyLoam = "sandy_loam";
        public const string Loam = "loam";
        public const string SiltLoam = "silt_loam";
        public const string ClayLoam = "clay_loam";
        public const string Clay = "clay";
        public const string Rocky = "rocky";

        /// <summary>In table order.</summary>
        public static readonly IReadOnlyList<string> All = new[]
        { Sand, LoamySand, SandyLoam, Loam, SiltLoam, ClayLoam, Clay, Rocky };

        /// <summary>
        /// Underscores, spaces and hyphens are stripped and case is folded on both sides, so
        /// "Sandy-Loam" becomes sandyloam and matches sandy_loam. Blank or unmatched input gives
        /// null.
        /// </summary>
        public static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            var squashed = value.Replace("_", "").Replace(" ", "").Replace("-", "").ToLowerInvariant();
            return All.FirstOrDefault(k => k.Replace("_", "") == squashed);
        }

        /// <summary>
        /// The four two-word keys get fixed labels. Anything else has its first letter upper-cased,
        /// so clay gives Clay, and null or empty comes back unchanged.
        /// </summary>
        public static string DisplayName(string key) => key switch
        {
            LoamySand => "Loamy sand",
            SandyLoam => "Sandy loam",
            SiltLoam => "Silt loam",
            ClayLoam => "Clay loam",
            _ => string.IsNullOrEmpty(key) ? key : char.ToUpperInvariant(key[0]) + key.Substring(1),
        };
    }
}
