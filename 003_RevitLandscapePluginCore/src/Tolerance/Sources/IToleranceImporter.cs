using System.Collections.Generic;

namespace RevitLandscapePlugin.Core.Tolerance.Sources
{
    /// <summary>Reads tolerance records of one registered source from a file.</summary>
    public interface IToleranceImporter
    {
        /// <summary>The source's key in the tolerance source registry.</summary>
        string SourceKey { get; }

        IEnumerable<SpeciesToleranceRecord> Import(string filePath);
    }
}
