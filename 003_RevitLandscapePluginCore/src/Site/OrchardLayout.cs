/*
 * Plain settable data holder with one angle, two spacings and four integer counts; it has no logic
 * or validation.
 */
namespace RevitLandscapePlugin.Core.Site
{
    public sealed class OrchardLayout
    {
        public double AngleDeg { get; set; }
        public double SpacingAlongM { get; set; }
        public double SpacingAcrossM { get; set; }
        public int OnGrid { get; set; }
        public int Filled { get; set; }
        public int OffGrid { get; set; }
        public int Missing { get; set; }
    }
}
