namespace RevitLandscapePlugin.Core.Light
{
    /// <summary>
    /// A planting bed/tree surface to assess, already lowered onto the ground (x east, y north, metres).
    /// RadiusMeters = 0 samples only the centre point.
    /// </summary>
    public sealed class LightReceiver
    {
        public LightReceiver(int instanceId, double xMeters, double yMeters, double zMeters,
            double radiusMeters, int ownInstanceId)
        {
            InstanceId = instanceId;
            XMeters = xMeters;
            YMeters = yMeters;
            ZMeters = zMeters;
            // Sample points sit at 0.6 times this radius around the centre.
            RadiusMeters = radiusMeters;
            // Crown excluded from shading this receiver, so its own canopy doesn't shade it.
            // InstanceId is the key for the light need.
            OwnInstanceId = ownInstanceId;
        }

        public int InstanceId { get; }
        public double XMeters { get; }
        public double YMeters { get; }
        public double ZMeters { get; }
        public double RadiusMeters { get; }
        public int OwnInstanceId { get; }
    }
}
