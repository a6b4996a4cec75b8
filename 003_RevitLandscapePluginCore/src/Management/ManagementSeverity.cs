namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>
    /// The values <see cref="ManagementWarning.Severity"/> and the today items carry: the windows
    /// show 3 and above as a danger, 2 as a warning and below that as a note.
    /// </summary>
    public static class ManagementSeverity
    {
        public const int Info = 1;
        public const int Watch = 2;
        public const int Risk = 3;
    }
}
