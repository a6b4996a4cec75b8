namespace RevitLandscapePlugin.Core.Pollination
{
    /// <summary>What a plant does in the wind-pollination run.</summary>
    public enum PollinationRole
    {
        /// <summary>Sheds pollen only (a male of a dioecious species).</summary>
        Source,
        /// <summary>Needs pollen only (a female of a dioecious species).</summary>
        Receiver,
        /// <summary>Sheds and receives (a pollinizer cultivar of a self-incompatible species).</summary>
        Both,
        /// <summary>Not rated: no data, insect- or hand-pollinated, or needs no pollinizer.</summary>
        Skipped,
    }

    /// <summary>
    /// Coverage of a receiver by compatible pollen (labels and colours in
    /// <see cref="CoverageClasses"/>).
    /// </summary>
    public enum CoverageClass
    {
        Green,
        Yellow,
        Orange,
        Red,
        NotRated,
    }

    /// <summary>Pollinizer arrangements compared by <see cref="PollinizerPatterns"/>.</summary>
    public enum PollinizerPreset
    {
        /// <summary>The pollinizers as they stand now.</summary>
        Custom,
        /// <summary>Calculated: the upwind edge plus the best fill.</summary>
        UpwindBorder,
        /// <summary>Calculated: keep the current pollinizers and add the missing ones.</summary>
        AddToCurrent,
        /// <summary>Every n-th tree in every m-th row.</summary>
        NthInMthRow,
        /// <summary>One in a period, shifted along each row.</summary>
        Diagonal,
    }
}
