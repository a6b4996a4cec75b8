namespace WelroVia.Desktop;

/// <summary>The state a crop field is drawn in on the map page (cz.crops reads it).</summary>
public static class StateKeys
{
    /// <summary>The crop is in the ground.</summary>
    public const string Growing = "growing";

    /// <summary>The crop is gone from the field.</summary>
    public const string Destroyed = "destroyed";
}
