/*
 * Two enums: collision kinds and a four-level root rating from Green to Red.
 */
namespace RevitLandscapePlugin.Core.Collision
{
    public enum CollisionType { Root, Foliage }
    public enum RootCollisionRating { Green, Yellow, Orange, Red }
}
