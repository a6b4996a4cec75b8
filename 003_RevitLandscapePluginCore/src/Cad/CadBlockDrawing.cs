/*
 * Two enums: CAD shape kinds and layer kinds, where None equals Unknown.
 */
namespace RevitLandscapePlugin.Core.Cad
{
    public enum CadShape { Block, Circle, Point, ClosedPolyline }
    public enum CadLayerKind { Unknown, Plant, Field, Zone, None = Unknown }
}
