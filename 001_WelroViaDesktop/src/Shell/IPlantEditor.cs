/*
 * Declares plant editing actions: most take a list of plant ids, some act on one plant, and
 * History returns an element that shows one plant's history.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Shell;

/// <summary>Editing actions on plants, and the history shown for a plant.</summary>
public interface IPlantEditor
{
    void DeletePlants(IReadOnlyList<int> ids);
    void CopyPlants(IReadOnlyList<int> ids);
    void ChangeSpecies(IReadOnlyList<int> ids);
    void SetAge(IReadOnlyList<int> ids, double ageNow);
    void SetZone(IReadOnlyList<int> ids, string zoneId);
    void SelectSame(int id, string what);
    void EditOutline(int id);
    void EditLine(int id);
    void EditLinePath(int id);
    UIElement History(int id);
    void SetStatus(IReadOnlyList<int> ids, string status);
}
