namespace RevitLandscapePlugin.Core.Models
{
    /// <summary>
    /// A machine-readable AI answer payload: a value plus the path, source and confidence it
    /// cites, so a UI can render a refusal, an empty answer, or a low-confidence answer
    /// distinctly.
    /// </summary>
    public sealed class AiAnswerField
    {
        public string Path { get; set; }
        public string Value { get; set; }
        public string Source { get; set; }
        public string Cited { get; set; }
        public string Confidence { get; set; }
        /// <summary>
        /// A problem registry key plus positional arguments for formatting it, rather than
        /// prose assembled here.
        /// </summary>
        public string Problem { get; set; }
        /// <summary>
        /// The arguments are positional, so their order must match the placeholders in the registry
        /// entry that Problem names.
        /// </summary>
        public object[] ProblemArgs { get; set; }
        public bool Refused { get; set; }
    }
}
