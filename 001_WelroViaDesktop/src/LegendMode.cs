using System.Text.Json;
using SysPath = System.IO.Path;
using WelroVia.Desktop.Cloud;
using RevitLandscapePlugin.Core;

namespace WelroVia.Desktop;

/// <summary>
/// How a polygon's colour is explained in the legend: by what category it is, by its
/// assigned class, or by a 1-to-10 scale key.
/// </summary>
public enum LegendMode { Categories, Classes, Scale }
