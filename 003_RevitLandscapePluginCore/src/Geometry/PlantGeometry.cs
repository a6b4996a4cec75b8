using System;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Roots;

namespace RevitLandscapePlugin.Core.Geometry
{
    /// <summary>
    /// A plant instance's crown and root zone as cylinders at its position, from its growth state.
    /// </summary>
    public static class PlantGeometry
    {
        /// <summary>
        /// The crown: half the foliage width as radius. The trunk height is the plant's top and the
        /// crown hangs the foliage height below it; when the foliage is the taller, the crown runs
        /// from the ground to the foliage height. Elevations are raised by the instance's ground Z.
        /// </summary>
        public static CylinderVolume FoliageCylinder(PlantInstanceDefinition instance, GrowthState state)
        {
            double top = state.TrunkHeightM;
            double bottom = top - state.FoliageHeightM;
            if (bottom < 0) { bottom = 0; top = state.FoliageHeightM; }
            return new CylinderVolume(instance.XMeters, instance.YMeters, state.FoliageWidthM / 2.0,
                                      instance.ZMeters + bottom, instance.ZMeters + top);
        }

        /// <summary>
        /// The root radius and depth after the instance's rootable soil limit (when it has one)
        /// has cut the modelled depth.
        /// </summary>
        public static RootGeometryResult ResolveRoots(PlantInstanceDefinition instance, GrowthState state)
        {
            return RootSoil.Adjust(state.RootRadiusM, state.RootDepthM, instance.RootSoil);
        }

        /// <summary>The root zone: from the ground at the instance down to the resolved root depth.</summary>
        public static CylinderVolume RootCylinder(PlantInstanceDefinition instance, GrowthState state)
        {
            var roots = ResolveRoots(instance, state);
            return new CylinderVolume(instance.XMeters, instance.YMeters, Math.Max(0, roots.RadiusM),
                                      instance.ZMeters - Math.Max(0, roots.DepthM), instance.ZMeters);
        }
    }
}
