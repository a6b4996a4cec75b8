/*
 * Data holders for one tolerance analysis. A run keeps the per-plant rows, the factor suite used,
 * notes, library problems, the analysis year, and an input fingerprint that is later compared with
 * the current scene to detect changes. Each row pairs one plant's identity and position with its
 * resolved site conditions and its evaluation result.
 */
using System;
using System.Collections.Generic;
using RevitLandscapePlugin.Core.Tolerance;

namespace RevitLandscapePlugin.Services;

public sealed class ToleranceRun
{
    public List<ToleranceRow> Rows { get; set; } = new List<ToleranceRow>();
    public IReadOnlyList<IToleranceFactor> Factors { get; set; }
    /// <summary>
    /// Hex fingerprint from ToleranceAnalysisService.ComputeInputSignature, taken when the run
    /// starts.
    /// </summary>
    public string InputSignature { get; set; }
    public DateTime RunAt { get; set; }
    public bool IncludedTreeShade { get; set; }
    public List<string> Notes { get; set; } = new List<string>();
    public double AnalysisYearOffset { get; set; }
    public List<string> LibraryProblems { get; set; } = new List<string>();
}

public sealed class ToleranceRow
{
    public int InstanceId { get; set; }
    public string Label { get; set; }
    public string SpeciesId { get; set; }
    public string SpeciesName { get; set; }
    public double XMeters { get; set; }
    public double YMeters { get; set; }
    public SiteConditions Site { get; set; }
    public ToleranceResult Result { get; set; }
}
