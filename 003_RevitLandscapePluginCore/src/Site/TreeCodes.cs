/*
 * Holds a tree's label and one block of rows, deriving short codes from row and tree numbers, and
 * a block's area and compass direction from its spacings and bearing.
 */
using System;
using System.Collections.Generic;

namespace RevitLandscapePlugin.Core.Site
{
    public sealed class TreeCode
    {
        public int Id { get; set; }
        public int Block { get; set; }
        public string BlockName { get; set; }
        public int Row { get; set; }
        public int Tree { get; set; }
        /// <summary>
        /// Row 3, tree 12 gives R03-T12.
        /// </summary>
        public string Code => "R" + Row.ToString("00") + "-T" + Tree.ToString("00");
        public string Full => "S" + Block + " · " + Code;
    }

    public sealed class RowBlock
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public double RowBearingDeg { get; set; }
        public double InRowSpacingM { get; set; }
        public double RowSpacingM { get; set; }
        public int Rows { get; set; }
        public List<int> Ids { get; } = new List<int>();
        public double AreaM2 => Ids.Count * InRowSpacingM * Math.Max(RowSpacingM, InRowSpacingM);
        public string RowDirection
        {
            get
            {
                // Folds any bearing into [0, 180), so 200 and 20 both read N-S and -30 reads
                // NW-SE.
                double d = (RowBearingDeg % 180 + 180) % 180;
                return d < 22.5 || d >= 157.5 ? "N-S" : d < 67.5 ? "NE-SW" : d < 112.5 ? "E-W" : "NW-SE";
            }
        }
    }
}
