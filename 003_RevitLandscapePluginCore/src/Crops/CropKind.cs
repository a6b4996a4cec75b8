namespace RevitLandscapePlugin.Core.Crops
{
    /// <summary>
    /// How a crop lives. This drives how its planting area becomes square metres:
    /// a field crop is sown in solid, a row crop is planted along lines, a perennial stays in the ground.
    /// Field is 0, the default of an unset value.
    /// </summary>
    public enum CropKind { Field, Row, Perennial }
}
