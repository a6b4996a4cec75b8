/*
 * Shadow-map choices: off, a single instant, or a whole day.
 */
namespace RevitLandscapePlugin.UI;

public enum ShadowMapMode
{
    None = 0,
    Instant = 1,
    FullDay = 2,
}
