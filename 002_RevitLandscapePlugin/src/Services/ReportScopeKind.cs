namespace RevitLandscapePlugin.Services;

/// <summary>What in the project a report is about: the whole site, checked zones, a selection, or the view's crop.</summary>
public enum ReportScopeKind { WholeSite, Zones, Selection, ViewCrop }
