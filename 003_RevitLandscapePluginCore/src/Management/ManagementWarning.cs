/*
 * Carries one cockpit hint as a numeric severity and a text, which ToString returns unchanged.
 */
namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>Cockpit-Hinweis. <see cref="Severity"/>: 0 = Info (⚑), 1 = Warnung (‼).</summary>
    public sealed class ManagementWarning
    {
        public int Severity { get; set; }
        public string Text { get; set; }

        public override string ToString() => Text;
    }
}
