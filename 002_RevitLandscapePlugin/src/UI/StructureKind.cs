/*
 * The two structure kinds, greenhouse and shade structure, numbered from zero.
 */
namespace RevitLandscapePlugin.UI;

public enum StructureKind
{
    Greenhouse = 0,
    ShadeStructure = 1,
}
