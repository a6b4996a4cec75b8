namespace RevitLandscapePlugin.Core.Crops
{
    /// <summary>
    /// Field is 0, the default of an unset value.
    /// </summary>
    public enum CropKind { Field, Row, Perennial }
}
